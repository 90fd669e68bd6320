// Stand-in for Steamworks.NET's enums (Steamworks namespace) that the game reads: result codes,
// lobby entry responses, peer-to-peer send modes and errors, lobby types and the Workshop item
// enums. Values follow the Steam API, so names printed from raw values match what Steam reports.
using System;

namespace Steamworks {
	public enum EResult {
		k_EResultOK = 1,
		k_EResultFail = 2,
		k_EResultNoConnection = 3,
		k_EResultInvalidParam = 8,
		k_EResultLimitExceeded = 25,
		k_EResultDuplicateRequest = 29,
		k_EResultIOFailure = 37,
		k_EResultServiceReadOnly = 44,
	}

	public enum EChatRoomEnterResponse {
		k_EChatRoomEnterResponseSuccess = 1,
	}

	public enum EP2PSend {
		k_EP2PSendUnreliable = 0,
		k_EP2PSendUnreliableNoDelay = 1,
		k_EP2PSendReliable = 2,
		k_EP2PSendReliableWithBuffering = 3,
	}

	public enum EP2PSessionError {
		k_EP2PSessionErrorNone = 0,
		k_EP2PSessionErrorNotRunningApp = 1,
		k_EP2PSessionErrorNoRightsToApp = 2,
		k_EP2PSessionErrorDestinationNotLoggedIn = 3,
		k_EP2PSessionErrorTimeout = 4,
	}

	public enum ELobbyType {
		k_ELobbyTypeFriendsOnly = 1,
	}

	/// <summary>
	/// Parsed by name from the visibility text a mod upload gives, so every visibility is listed.
	/// </summary>
	public enum ERemoteStoragePublishedFileVisibility {
		k_ERemoteStoragePublishedFileVisibilityPublic = 0,
		k_ERemoteStoragePublishedFileVisibilityFriendsOnly = 1,
		k_ERemoteStoragePublishedFileVisibilityPrivate = 2,
		k_ERemoteStoragePublishedFileVisibilityUnlisted = 3,
	}

	[Flags]
	public enum EItemState {
		k_EItemStateNone = 0,
		k_EItemStateSubscribed = 1,
		k_EItemStateLegacyItem = 2,
		k_EItemStateInstalled = 4,
		k_EItemStateNeedsUpdate = 8,
		k_EItemStateDownloading = 16,
		k_EItemStateDownloadPending = 32,
	}

	public enum EItemUpdateStatus {
		k_EItemUpdateStatusInvalid = 0,
		k_EItemUpdateStatusPreparingConfig = 1,
		k_EItemUpdateStatusPreparingContent = 2,
		k_EItemUpdateStatusUploadingContent = 3,
		k_EItemUpdateStatusUploadingPreviewFile = 4,
		k_EItemUpdateStatusCommittingChanges = 5,
	}

	public enum EWorkshopFileType {
		k_EWorkshopFileTypeCommunity = 0,
	}
}
