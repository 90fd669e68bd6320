namespace Dornenor.Core {
    /// <summary>
    /// Format strings of user-facing error messages; {0} is filled in by the caller.
    /// </summary>
    public static class Messages {
        public const string AssetNotFound = "Asset not found: '{0}'.";
        public const string InvalidCacheFound = "Invalid cache found for '{0}'.";
    }
}
