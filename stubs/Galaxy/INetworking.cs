// Stand-in for the GOG Galaxy SDK's INetworking (Galaxy.Api namespace) and its P2PSendType:
// peer-to-peer packets between Galaxy users. With no GOG Galaxy client no packet arrives and none
// can be sent; each call fails with an error for GetError.
namespace Galaxy.Api {
	public enum P2PSendType {
		P2P_SEND_UNRELIABLE,
		P2P_SEND_RELIABLE,
		P2P_SEND_UNRELIABLE_IMMEDIATE,
		P2P_SEND_RELIABLE_IMMEDIATE
	}

	public class INetworking {
		internal INetworking() {
		}

		public bool SendP2PPacket(GalaxyID galaxyID, byte[] data, uint dataSize, P2PSendType sendType) {
			GalaxyInstance.SetNotRunning();
			return false;
		}

		public bool IsP2PPacketAvailable(ref uint outMsgSize) {
			outMsgSize = 0;
			GalaxyInstance.SetNotRunning();
			return false;
		}

		/// <summary>
		/// Reads nothing: outMsgSize becomes 0 and outGalaxyID is left as it was.
		/// </summary>
		public bool ReadP2PPacket(byte[] dest, uint destSize, ref uint outMsgSize, ref GalaxyID outGalaxyID) {
			outMsgSize = 0;
			GalaxyInstance.SetNotRunning();
			return false;
		}
	}
}
