// Stand-in for Steamworks.NET's SteamUGC (Steamworks namespace): Steam Workshop items (queries,
// subscriptions, downloads, uploads). With no Steam client and no signed-in user nothing is
// subscribed or installed, no query or upload can start (handles and calls come back Invalid) and
// no Workshop item can be created, changed or downloaded.
using System.Collections.Generic;

namespace Steamworks {
	public static class SteamUGC {
		/// <summary>
		/// Always 0 here; Steamworks.NET returns how many items the signed-in user is subscribed
		/// to.
		/// </summary>
		public static uint GetNumSubscribedItems() {
			return 0;
		}

		/// <summary>
		/// Fills in nothing and returns 0: the user is subscribed to no item.
		/// </summary>
		public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries) {
			return 0;
		}

		/// <summary>
		/// Always Invalid here; Steamworks.NET returns a new query handle.
		/// </summary>
		public static UGCQueryHandle_t CreateQueryUGCDetailsRequest(PublishedFileId_t[] pvecPublishedFileID, uint unNumPublishedFileIDs) {
			return UGCQueryHandle_t.Invalid;
		}

		public static bool SetReturnMetadata(UGCQueryHandle_t handle, bool bReturnMetadata) {
			return false;
		}

		public static bool SetAllowCachedResponse(UGCQueryHandle_t handle, uint unMaxAgeSeconds) {
			return false;
		}

		public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle) {
			return SteamAPICall_t.Invalid;
		}

		/// <summary>
		/// Always false with a k_EResultFail record; Steamworks.NET fills in the result at index of
		/// a finished query.
		/// </summary>
		public static bool GetQueryUGCResult(UGCQueryHandle_t handle, uint index, out SteamUGCDetails_t pDetails) {
			pDetails = new SteamUGCDetails_t {
				m_nPublishedFileId = PublishedFileId_t.Invalid,
				m_eResult = EResult.k_EResultFail,
				m_rgchTitle = "",
				m_rgchDescription = ""
			};
			return false;
		}

		public static bool GetQueryUGCMetadata(UGCQueryHandle_t handle, uint index, out string pchMetadata, uint cchMetadatasize) {
			pchMetadata = "";
			return false;
		}

		public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t handle) {
			return false;
		}

		/// <summary>
		/// No item is subscribed, installed or downloading: always k_EItemStateNone.
		/// </summary>
		public static uint GetItemState(PublishedFileId_t nPublishedFileID) {
			return (uint)EItemState.k_EItemStateNone;
		}

		public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp) {
			punSizeOnDisk = 0;
			pchFolder = "";
			punTimeStamp = 0;
			return false;
		}

		public static bool GetItemDownloadInfo(PublishedFileId_t nPublishedFileID, out ulong punBytesDownloaded, out ulong punBytesTotal) {
			punBytesDownloaded = 0;
			punBytesTotal = 0;
			return false;
		}

		public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority) {
			return false;
		}

		public static SteamAPICall_t UnsubscribeItem(PublishedFileId_t nPublishedFileID) {
			return SteamAPICall_t.Invalid;
		}

		/// <summary>
		/// Always Invalid here, so no result ever arrives; Steamworks.NET returns a call handle
		/// whose result comes later through a CallResult.
		/// </summary>
		public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType) {
			return SteamAPICall_t.Invalid;
		}

		public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID) {
			return UGCUpdateHandle_t.Invalid;
		}

		public static bool SetItemTitle(UGCUpdateHandle_t handle, string pchTitle) {
			return false;
		}

		public static bool SetItemDescription(UGCUpdateHandle_t handle, string pchDescription) {
			return false;
		}

		public static bool SetItemMetadata(UGCUpdateHandle_t handle, string pchMetaData) {
			return false;
		}

		public static bool SetItemVisibility(UGCUpdateHandle_t handle, ERemoteStoragePublishedFileVisibility eVisibility) {
			return false;
		}

		public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder) {
			return false;
		}

		public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile) {
			return false;
		}

		public static bool SetItemTags(UGCUpdateHandle_t updateHandle, IList<string> pTags) {
			return false;
		}

		public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote) {
			return SteamAPICall_t.Invalid;
		}

		public static EItemUpdateStatus GetItemUpdateProgress(UGCUpdateHandle_t handle, out ulong punBytesProcessed, out ulong punBytesTotal) {
			punBytesProcessed = 0;
			punBytesTotal = 0;
			return EItemUpdateStatus.k_EItemUpdateStatusInvalid;
		}
	}
}
