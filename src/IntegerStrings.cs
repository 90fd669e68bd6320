using System.Globalization;

namespace Dornenor {
    /// <summary>
    /// Decimal strings for integers, used as the keys of list-like blobs ("0", "1", ...). The
    /// small values that such lists use are made once and shared, so building keys in loops
    /// allocates nothing.
    /// </summary>
    public static class IntegerStrings {
        private const int CachedCount = 4096;
        private static readonly string[] Cached = BuildCache();

        private static string[] BuildCache() {
            var result = new string[CachedCount];
            for (int i = 0; i < CachedCount; ++i)
                result[i] = i.ToString(CultureInfo.InvariantCulture);
            return result;
        }

        public static string ToString(long value) {
            if (value >= 0 && value < CachedCount)
                return Cached[value];
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
