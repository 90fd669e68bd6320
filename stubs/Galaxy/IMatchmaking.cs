// Stand-in for the GOG Galaxy SDK's IMatchmaking (Galaxy.Api namespace) and the lobby enums it and
// the lobby listeners use. With no GOG Galaxy client no lobby is created or joined: each call
// fails with an error for GetError and no lobby listener is ever called.
namespace Galaxy.Api {
	public enum LobbyType {
		LOBBY_TYPE_FRIENDS_ONLY = 1
	}

	public enum LobbyTopologyType {
		LOBBY_TOPOLOGY_TYPE_STAR = 1
	}

	public enum LobbyCreateResult {
		LOBBY_CREATE_RESULT_SUCCESS,
		LOBBY_CREATE_RESULT_ERROR,
		LOBBY_CREATE_RESULT_CONNECTION_FAILURE
	}

	public enum LobbyEnterResult {
		LOBBY_ENTER_RESULT_SUCCESS,
		LOBBY_ENTER_RESULT_LOBBY_DOES_NOT_EXIST,
		LOBBY_ENTER_RESULT_LOBBY_IS_FULL,
		LOBBY_ENTER_RESULT_ERROR,
		LOBBY_ENTER_RESULT_CONNECTION_FAILURE
	}

	public enum LobbyMemberStateChange {
		LOBBY_MEMBER_STATE_CHANGED_ENTERED = 1,
		LOBBY_MEMBER_STATE_CHANGED_LEFT = 2,
		LOBBY_MEMBER_STATE_CHANGED_DISCONNECTED = 4,
		LOBBY_MEMBER_STATE_CHANGED_KICKED = 8,
		LOBBY_MEMBER_STATE_CHANGED_BANNED = 16
	}

	public class IMatchmaking {
		internal IMatchmaking() {
		}

		public void CreateLobby(LobbyType lobbyType, uint maxMembers, bool joinable, LobbyTopologyType lobbyTopologyType) {
			GalaxyInstance.SetNotRunning();
		}

		public void JoinLobby(GalaxyID lobbyID) {
			GalaxyInstance.SetNotRunning();
		}

		public void LeaveLobby(GalaxyID lobbyID) {
			GalaxyInstance.SetNotRunning();
		}

		/// <summary>
		/// No lobby exists, so its owner is unassigned.
		/// </summary>
		public GalaxyID GetLobbyOwner(GalaxyID lobbyID) {
			GalaxyInstance.SetNotRunning();
			return new GalaxyID(GalaxyID.UNASSIGNED_VALUE);
		}
	}
}
