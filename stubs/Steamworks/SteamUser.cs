// Stand-in for Steamworks.NET's SteamUser (Steamworks namespace): the signed-in Steam user. No
// Steam client runs, so no user is signed in.
namespace Steamworks {
	public static class SteamUser {
		/// <summary>
		/// Nil: there is no signed-in user.
		/// </summary>
		public static CSteamID GetSteamID() {
			return CSteamID.Nil;
		}
	}
}
