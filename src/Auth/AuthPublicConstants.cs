namespace Dornenor.Auth {
	/// <summary>
	/// Public identifiers that the storefront clients are started with. The store listings are not
	/// part of this build, so the ids name no product: a store client asked about them reports
	/// nothing owned.
	/// </summary>
	public static class AuthPublicConstants {
		public const uint SteamAppId = 0;
		public const string GalaxyAppId = "";

		/// <summary>
		/// Seconds to wait for a storefront client's sign-in reply.
		/// </summary>
		public const int AppConnectionTimeout = 10;
	}
}
