// Stand-in for Steamworks.NET's SteamNetworking (Steamworks namespace): peer-to-peer packets
// between Steam users. With no Steam client no session opens, no packet arrives and no packet can
// be sent.
namespace Steamworks {
	public static class SteamNetworking {
		public static bool AllowP2PPacketRelay(bool bAllow) {
			return false;
		}

		public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote) {
			return false;
		}

		public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote) {
			return false;
		}

		public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0) {
			pcubMsgSize = 0;
			return false;
		}

		public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0) {
			pcubMsgSize = 0;
			psteamIDRemote = CSteamID.Nil;
			return false;
		}

		public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0) {
			return false;
		}
	}
}
