// Stand-in for Steamworks.NET's SteamMatchmaking (Steamworks namespace): Steam lobbies. With no
// Steam client no lobby can be created, joined or read: asynchronous calls hand back an Invalid
// call, so their results never come.
namespace Steamworks {
	public static class SteamMatchmaking {
		public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) {
			return SteamAPICall_t.Invalid;
		}

		public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) {
			return SteamAPICall_t.Invalid;
		}

		public static void LeaveLobby(CSteamID steamIDLobby) {
		}

		/// <summary>
		/// Nil: there is no lobby, so no owner.
		/// </summary>
		public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) {
			return CSteamID.Nil;
		}

		public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) {
			return false;
		}

		/// <summary>
		/// The empty string, as Steam answers for a key it does not hold.
		/// </summary>
		public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) {
			return "";
		}
	}
}
