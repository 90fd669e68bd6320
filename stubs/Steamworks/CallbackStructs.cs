// Stand-in for Steamworks.NET's callback and call-result structs (Steamworks namespace, the *_t
// types) that the game handles: overlay, user stats, peer-to-peer sessions, lobbies and the
// Workshop. Only the fields the game reads are present. No Steam client runs, so none of them is
// ever delivered.
namespace Steamworks {
	public struct GameOverlayActivated_t {
		public byte m_bActive;
	}

	public struct UserStatsReceived_t {
		public ulong m_nGameID;
		public EResult m_eResult;
		public CSteamID m_steamIDUser;
	}

	public struct UserStatsStored_t {
		public ulong m_nGameID;
		public EResult m_eResult;
	}

	/// <summary>
	/// The game registers for this callback but reads none of its fields.
	/// </summary>
	public struct UserAchievementStored_t {
	}

	public struct P2PSessionRequest_t {
		public CSteamID m_steamIDRemote;
	}

	public struct P2PSessionConnectFail_t {
		public CSteamID m_steamIDRemote;
		/// <summary>
		/// An EP2PSessionError value.
		/// </summary>
		public byte m_eP2PSessionError;
	}

	public struct LobbyChatUpdate_t {
		public ulong m_ulSteamIDLobby;
		public ulong m_ulSteamIDUserChanged;
		public ulong m_ulSteamIDMakingChange;
		public uint m_rgfChatMemberStateChange;
	}

	public struct GameLobbyJoinRequested_t {
		public CSteamID m_steamIDLobby;
		public CSteamID m_steamIDFriend;
	}

	public struct GameRichPresenceJoinRequested_t {
		public CSteamID m_steamIDFriend;
		public string m_rgchConnect;
	}

	public struct LobbyInvite_t {
		public ulong m_ulSteamIDUser;
		public ulong m_ulSteamIDLobby;
		public ulong m_ulGameID;
	}

	public struct GameServerChangeRequested_t {
		public string m_rgchServer;
	}

	public struct LobbyCreated_t {
		public EResult m_eResult;
		public ulong m_ulSteamIDLobby;
	}

	public struct LobbyEnter_t {
		public ulong m_ulSteamIDLobby;
		public uint m_rgfChatPermissions;
		public bool m_bLocked;
		public uint m_EChatRoomEnterResponse;
	}

	public struct SubmitItemUpdateResult_t {
		public EResult m_eResult;
	}

	public struct CreateItemResult_t {
		public EResult m_eResult;
		public PublishedFileId_t m_nPublishedFileId;
		public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
	}

	public struct DownloadItemResult_t {
		public PublishedFileId_t m_nPublishedFileId;
	}

	public struct SteamUGCQueryCompleted_t {
		public EResult m_eResult;
		public uint m_unNumResultsReturned;
		public uint m_unTotalMatchingResults;
	}

	public struct RemoteStorageUnsubscribePublishedFileResult_t {
		public EResult m_eResult;
	}

	/// <summary>
	/// Details of one Workshop item from a UGC query.
	/// </summary>
	public struct SteamUGCDetails_t {
		public PublishedFileId_t m_nPublishedFileId;
		public EResult m_eResult;
		public string m_rgchTitle;
		public string m_rgchDescription;
		public ulong m_ulSteamIDOwner;
		public ERemoteStoragePublishedFileVisibility m_eVisibility;
		public bool m_bBanned;
		public bool m_bAcceptedForUse;
	}
}
