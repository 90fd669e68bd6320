/*
 * Connects the game's modding layer to the Steam Workshop through the Steamworks UGC and
 * remote-storage APIs: it lists and checks subscribed mods, creates and uploads items,
 * unsubscribes, and forces downloads. Each asynchronous Steam request follows one pattern. A Reset
 * helper gives a fresh holder to one of the CallResult objects built in SetupItemUpdateCallResult
 * and binds it to the call handle. The caller then sleeps in 10 ms steps and pumps
 * SteamAPI.RunCallbacks until the handler fills the holder. There is one holder per request kind,
 * so a new request of a kind replaces the previous one's holder. SetupItemUpdateCallResult must
 * run before any method that sends such a request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Plukit.Base;
using Dornenor.Checks;
using Dornenor.Core;
using Steamworks;

namespace Dornenor.Platform.Steam
{
    /// <summary>
    /// Public methods block the calling thread while they wait on Steam, so they should not be
    /// called from a thread that must stay responsive.
    /// </summary>
    public sealed class SteamWorkshop : IPlatformModding, IDisposable
    {
        /// <summary>
        /// True only when SteamApp.TryInitialise succeeded in the constructor.
        /// GetSubscribedItemReadyPaths and UploadWorkshopItem check it before calling Steam.
        /// </summary>
        public bool Available { get; private set; }

        private readonly SteamApp _steamApp;

        /// <summary>
        /// Each holder is replaced with an empty one before its request is sent, and filled by the
        /// matching CallResult handler. The wait loops poll its Value.HasValue.
        /// </summary>
        private Holder<Maybe<SubmitItemUpdateResult_t>> _submitItemUpdateResultHolder;
        private CallResult<SubmitItemUpdateResult_t> _submitItemUpdateResult;
        private Holder<Maybe<CreateItemResult_t>> _createItemResultHolder;
        private CallResult<CreateItemResult_t> _createItemResult;
        private Callback<DownloadItemResult_t> _downloadCallback;
        private Holder<Maybe<SteamUGCQueryCompleted_t>> _ugcQueryResultHolder;
        private CallResult<SteamUGCQueryCompleted_t> _ugcQueryResult;
        private Holder<Maybe<RemoteStorageUnsubscribePublishedFileResult_t>> _remoteStorageUnsubscribeHolder;
        private CallResult<RemoteStorageUnsubscribePublishedFileResult_t> _remoteStorageUnsubscribeResult;

        /// <summary>
        /// IDs whose downloads were requested by ForceDownloadAllModdingItems and have not yet been
        /// reported finished. DownloadedMod shrinks it.
        /// </summary>
        private List<PublishedFileId_t> _toBeDownloaded;

        /// <summary>
        /// Steam initialisation happens here. A failed initialise does not throw and only leaves
        /// Available false.
        /// </summary>
        public SteamWorkshop()
        {
            _steamApp = new SteamApp();
            Available = _steamApp.TryInitialise();
        }

        public void Dispose()
        {
            // The Steam app is disposed only when initialisation succeeded, so disposing an
            // unavailable instance does nothing.
            if (Available)
            {
                _steamApp.Dispose();
            }
        }

        public bool TryGetUserId(out ulong userId)
        {
            return _steamApp.TryGetUserId(out userId);
        }

        /// <summary>
        /// Fills result with the install folders of usable installed subscriptions and
        /// needToUninstall with the folders of rejected ones. When Steam is unavailable or nothing
        /// is subscribed, both lists are left untouched.
        /// </summary>
        public void GetSubscribedItemReadyPaths(List<string> result, List<string> needToUninstall)
        {
            if (!Available)
            {
                return;
            }

            var numSubscribedItems = SteamUGC.GetNumSubscribedItems();
            if (numSubscribedItems == 0)
            {
                return;
            }

            var fileIds = new PublishedFileId_t[numSubscribedItems];
            // A count mismatch between GetNumSubscribedItems and GetSubscribedItems means the
            // subscription list changed or was truncated, so the method stops rather than query a
            // partial array.
            if (SteamUGC.GetSubscribedItems(fileIds, (uint)fileIds.Length) != fileIds.Length)
            {
                throw new Exception("Got a different number of workshop items than expected.");
            }

            var handle = SteamUGC.CreateQueryUGCDetailsRequest(fileIds, (uint)fileIds.Length);
            if (handle == UGCQueryHandle_t.Invalid)
            {
                throw new Exception("Failed to query user's installed workshop items, request failed.");
            }

            // Metadata must be requested on the handle before sending, or GetQueryUGCMetadata
            // below has nothing to return.
            SteamUGC.SetReturnMetadata(handle, true);

            //This is the maximum age of cache response that we expect in seconds.
            SteamUGC.SetAllowCachedResponse(handle, 60);

            var call = SteamUGC.SendQueryUGCRequest(handle);
            if (call == SteamAPICall_t.Invalid)
            {
                throw new Exception("Failed to query user's installed workshop items, call failed.");
            }

            // Binds the query CallResult to this call and clears any earlier result, so the loop
            // below cannot see a previous query's answer.
            ResetUgcCallResultAndSetHandle(call);

            // Blocks until the query handler fires. RunCallbacks is what lets Steam invoke the
            // handler on this thread.
            while (!_ugcQueryResultHolder.Value.HasValue) {
                Thread.Sleep(10);
                SteamAPI.RunCallbacks();
            }

            var results = _ugcQueryResultHolder.Value.Value;
            if (results.m_eResult != EResult.k_EResultOK) {
                throw new Exception("Workshop query failed: " + SteamManager.TranslateError(_ugcQueryResultHolder.Value.Value.m_eResult));	
            }

            Console.WriteLine("Number of results: " + results.m_unNumResultsReturned);
            // Results are read by index from the query handle. The handle stays valid until
            // ReleaseQueryUGCRequest at the end of the method.
            for (uint i = 0; i < results.m_unNumResultsReturned; i += 1)
            {
                SteamUGCDetails_t item;
                SteamUGC.GetQueryUGCResult(handle, i, out item);

                string metadata;
                // 5000 is the largest metadata length in characters accepted into the string.
                SteamUGC.GetQueryUGCMetadata(handle, i, out metadata, 5000);

                // An item is rejected if it is banned, or if another user owns it and it is
                // friends-only. Its folder goes to needToUninstall and it is not logged or added
                // to result.
                if (item.m_bBanned || (item.m_ulSteamIDOwner != _steamApp.SteamUserId.m_SteamID
                    && item.m_eVisibility == ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityFriendsOnly))
                {
                    long size;
                    string folder;
                    DateTime timeStamp;

                    GetItemInstallInfo(item, out size, out folder, out timeStamp);
                    needToUninstall.Add(folder);
                    continue;
                }
                
                Console.WriteLine("{0}: Item file ID {1}: {2}", i, item.m_nPublishedFileId, item.m_rgchTitle.RemoveControlCharacters());
                Console.WriteLine("\t{0}", item.m_rgchDescription.RemoveControlCharacters());
                Console.WriteLine("\t{0}", metadata);
                var state = (EItemState)SteamUGC.GetItemState(item.m_nPublishedFileId);
                Console.WriteLine("\tState: {0}", state);

                // Only the installed bit decides inclusion. A downloading but not yet installed
                // item is logged below but not returned.
                if ((state & EItemState.k_EItemStateInstalled) != 0)
                {
                    long size;
                    string folder;
                    DateTime timeStamp;

                    GetItemInstallInfo(item, out size, out folder, out timeStamp);
                    Console.WriteLine("\tInstall info: Size: {0}, Path: {1}, Timestamp: {2}", size, folder, timeStamp);
                    result.Add(folder);
                }

                if ((state & EItemState.k_EItemStateDownloading) != 0)
                {
                    long progress;
                    long total;
                    GetItemDownloadInfo(item, out progress, out total);
                    Console.WriteLine("\tDownload info: {0}/{1} bytes downloaded", progress, total);
                }

                Console.WriteLine();
            }

            SteamUGC.ReleaseQueryUGCRequest(handle);
        }

        /// <summary>
        /// Returns whether Steam has install info for the item. On false, size is 0 and the
        /// timestamp is DateTime's default. The ID must be valid or an ArgumentException is thrown.
        /// </summary>
        private static bool GetItemInstallInfo(SteamUGCDetails_t item, out long sizeOnDisk, out string folder, out DateTime timeStamp)
        {
            if (item.m_nPublishedFileId == PublishedFileId_t.Invalid) throw new ArgumentException("Workshop item has no file ID.", "item");
            ulong size;
            uint punTimeStamp;
            // 1024 is the folder buffer size passed to Steam. On failure, folder is whatever Steam
            // wrote to the out parameter.
            var result = SteamUGC.GetItemInstallInfo(item.m_nPublishedFileId, out size, out folder, 1024, out punTimeStamp);
            if (result)
            {
                //Unsafe cast from ulong to Int64.
                sizeOnDisk = (long)size;
                // Steam reports Unix seconds. For example, 86400 becomes 1970-01-02 00:00 UTC.
                timeStamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(punTimeStamp);
            }
            else
            {
                sizeOnDisk = 0;
                timeStamp = new DateTime();
            }
            return result;
        }

        /// <summary>
        /// Converts Steam's unsigned byte counts for a downloading item and passes through Steam's
        /// success flag. GetItemDownloadInfo in the loop ignores that flag and only logs the
        /// numbers.
        /// </summary>
        private static bool GetItemDownloadInfo(SteamUGCDetails_t item, out long bytesDownloaded, out long bytesTotal)
        {
            if (item.m_nPublishedFileId == PublishedFileId_t.Invalid) throw new ArgumentException("Workshop item has no file ID.", "item");
            ulong progress, total;
            var result = SteamUGC.GetItemDownloadInfo(item.m_nPublishedFileId, out progress, out total);
            //Unsafe casts from ulong to Int64.
            bytesDownloaded = (long)progress;
            bytesTotal = (long)total;
            return result;
        }

        /// <summary>
        /// Maps upload phases to readable progress text. Any status not listed falls back to its
        /// enum name from Enum.GetName.
        /// </summary>
        private static string TranslateStatus(EItemUpdateStatus result)
        {
            switch (result) {
                case EItemUpdateStatus.k_EItemUpdateStatusCommittingChanges:
                    return "Committing changes.";
                case EItemUpdateStatus.k_EItemUpdateStatusInvalid:
                    return "Upload status is invalid.";
                case EItemUpdateStatus.k_EItemUpdateStatusPreparingConfig:
                    return "Preparing Config.";
                case EItemUpdateStatus.k_EItemUpdateStatusPreparingContent:
                    return "Preparing Content.";
                case EItemUpdateStatus.k_EItemUpdateStatusUploadingContent:
                    return "Uploading Content.";
                case EItemUpdateStatus.k_EItemUpdateStatusUploadingPreviewFile:
                    return "Uploading Preview File.";
                default:
                    return Enum.GetName(typeof(EItemUpdateStatus), result);
            }
        }

        /// <summary>
        /// Pushes every field of an existing item in one update and blocks until Steam confirms the
        /// submit. report receives a percentage and a status message. Failures throw, either while
        /// setting up the update or with the final Steam result.
        /// </summary>
        public void UploadWorkshopItem(
            long fileId,
            string title,
            string description,
            string metadata,
            string contentFolder,
            string previewImage,
            string[] tags,
            Action<int, object> report,
            string visibility)
        {
            if (!Available)
            {
                throw new Exception("Steam is not available");
            }

            // The signed ID from the caller is reinterpreted as Steam's unsigned published file
            // ID.
            var fileIdSteam = new PublishedFileId_t((ulong)fileId);
            report.Invoke(0, "Starting Upload");
            // An update handle collects all the Set* calls below. Nothing is sent until
            // SubmitItemUpdate.
            var updateHandle = SteamUGC.StartItemUpdate(SteamApp.AppId, fileIdSteam);
            if (updateHandle == UGCUpdateHandle_t.Invalid)
            {
                throw new Exception("Failed to create workshop item update handle.");
            }

            if (!SteamUGC.SetItemTitle(updateHandle, title)) { throw new Exception("Failed to set workshop item title"); }
            if (!SteamUGC.SetItemDescription(updateHandle, description)) { throw new Exception("Failed to set workshop item description"); }
            if (!SteamUGC.SetItemMetadata(updateHandle, metadata)) { throw new Exception("Failed to set workshop item metadata"); }
            ERemoteStoragePublishedFileVisibility visibilityEnum;
            // The caller passes only the suffix, matched without case. For example, "friendsonly"
            // parses to k_ERemoteStoragePublishedFileVisibilityFriendsOnly. A string that matches
            // no member, including null, gives Public.
            if (!Enum.TryParse("k_ERemoteStoragePublishedFileVisibility" + visibility, true, out visibilityEnum)) visibilityEnum = ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic;
            if (!SteamUGC.SetItemVisibility(updateHandle, visibilityEnum)) { throw new Exception("Failed to set workshop item visibility"); }
            if (!SteamUGC.SetItemContent(updateHandle, contentFolder)) { throw new Exception("Failed to set workshop item content"); }
            if (!SteamUGC.SetItemPreview(updateHandle, previewImage)) { throw new Exception("Failed to set workshop item preview image"); }
            if (!SteamUGC.SetItemTags(updateHandle, tags)) { throw new Exception("Failed to set workshop item tags"); }

            // The null argument submits without a change note.
            var call = SteamUGC.SubmitItemUpdate(updateHandle, null);
            if (call == SteamAPICall_t.Invalid)
            {
                throw new Exception("Failed to upload workshop item, call failed.");
            }

            // Must follow the submit, since the CallResult is bound to that call handle.
            ResetItemUpdateCallResultAndSetHandle(call);

            // Progress is reported on every pass before the completion check, so the last reading
            // is reported once more before the loop ends.
            while (true)
            {
                ulong punnBytesProcessed, punnBytesTotal;
                var status = SteamUGC.GetItemUpdateProgress(updateHandle, out punnBytesProcessed, out punnBytesTotal);
				// Guards against dividing by zero while Steam reports no total yet, in which case
				// 100 is reported. For example, 512 of 2048 bytes reports 25.
				if (punnBytesTotal != 0)
					report.Invoke((int)(punnBytesProcessed*100/punnBytesTotal), TranslateStatus(status));
				else
                	report.Invoke(100, TranslateStatus(status));
				
                Console.WriteLine("Upload: " + status + ":" + punnBytesProcessed + ":" + punnBytesTotal);

                if (_submitItemUpdateResultHolder.Value.HasValue)
                {
                    break;
                }
                Thread.Sleep(10);
                SteamAPI.RunCallbacks();
            }

            report.Invoke(100, "Finishing upload.");

            // The quota and remote-file listing below only log diagnostics and do not affect the
            // outcome.
            ulong totalBytes, availableBytes; 
            var quotaRequest = SteamRemoteStorage.GetQuota(out availableBytes, out totalBytes);

            Console.WriteLine("SteamUserId:" + SteamUser.GetSteamID());
            Console.WriteLine("Quota:" + quotaRequest + ":" + availableBytes + ":" + totalBytes + " IsCloudEnabledForAccount:" + SteamRemoteStorage.IsCloudEnabledForAccount() + " IsCloudEnabledForApp:" + SteamRemoteStorage.IsCloudEnabledForApp());

            int fileCount = SteamRemoteStorage.GetFileCount(); 
            Console.WriteLine("Remotely stored file: " + fileCount);
            for (int i = 0; i < fileCount; i++) { 
                int fileSize; 
                string fileName = SteamRemoteStorage.GetFileNameAndSize(i, out fileSize); 
                Logger.WriteLine("   " + fileName + ":" + fileSize); 
            }

            var result = _submitItemUpdateResultHolder.Value.Value;
            // LimitExceeded gets an expanded message listing the causes it can stand for. Any
            // other non-OK result gets the plain translated error.
            if (result.m_eResult == EResult.k_EResultLimitExceeded)
            {
                throw new Exception("Workshop upload failed: " + SteamManager.TranslateError(_submitItemUpdateResultHolder.Value.Value.m_eResult) +
                    " This error can occur because of several reasons;\n" +
                    "* The preview image uploaded was too large. (>1MB)\n" +
                    "* You have no more space on your Steam Cloud for Dornenor\n" +
                    "* You have uploaded the same image/package as your last upload.\n" +
                    "* Some other undocumented reason.\n" +
                    "Be sure to check all of these before reuploading.");
            }
            if (result.m_eResult != EResult.k_EResultOK)
            {
                throw new Exception("Workshop upload failed: " + SteamManager.TranslateError(_submitItemUpdateResultHolder.Value.Value.m_eResult));
            }
        }

        /// <summary>
        /// The holder is replaced before Set so the handler, which writes to the field, fills the
        /// new holder for this call.
        /// </summary>
        private void ResetItemUpdateCallResultAndSetHandle(SteamAPICall_t callHandle)
        {
            _submitItemUpdateResultHolder = new Holder<Maybe<SubmitItemUpdateResult_t>>(); 
            _submitItemUpdateResult.Set(callHandle);
        }

        private void ResetItemCreateCallResultAndSetHandle(SteamAPICall_t callHandle)
        {
            _createItemResultHolder = new Holder<Maybe<CreateItemResult_t>>();
            _createItemResult.Set(callHandle);
        }

        private void ResetUgcCallResultAndSetHandle(SteamAPICall_t callHandle)
        {
            _ugcQueryResultHolder = new Holder<Maybe<SteamUGCQueryCompleted_t>>();
            _ugcQueryResult.Set(callHandle);
        }

        private void ResetRemoteStorageUnsubscribeCallResultAndSetHandle(SteamAPICall_t callHandle)
        {
            _remoteStorageUnsubscribeHolder = new Holder<Maybe<RemoteStorageUnsubscribePublishedFileResult_t>>();
            _remoteStorageUnsubscribeResult.Set(callHandle);
        }

        /// <summary>
        /// Creates the four CallResult handlers that the Reset helpers bind and the wait loops
        /// depend on. Calling it again replaces the handlers.
        /// </summary>
        public void SetupItemUpdateCallResult()
        {
            _submitItemUpdateResult = CallResult<SubmitItemUpdateResult_t>.Create((param, ioFailure) =>
            {
                Console.WriteLine("Accessed submit item.");
                // Steam can flag an I/O failure while leaving the result OK. Rewriting it to
                // IOFailure means callers that only check m_eResult still see the failure.
                if (ioFailure && param.m_eResult == EResult.k_EResultOK)
                {
                    param.m_eResult = EResult.k_EResultIOFailure;
                }
                _submitItemUpdateResultHolder.Value =  new Maybe<SubmitItemUpdateResult_t>(param);
            });

            _createItemResult = CallResult<CreateItemResult_t>.Create((param, ioFailure) =>
            {
                Console.WriteLine("Accessed create item.");
                if (ioFailure && param.m_eResult == EResult.k_EResultOK)
                {
                    param.m_eResult = EResult.k_EResultIOFailure;
                }
                _createItemResultHolder.Value = new Maybe<CreateItemResult_t>(param);
            });

            _ugcQueryResult = CallResult<SteamUGCQueryCompleted_t>.Create((param, ioFailure) =>
            {
                Console.WriteLine("Accessed query result.");
                if (ioFailure && param.m_eResult == EResult.k_EResultOK)
                {
                    param.m_eResult = EResult.k_EResultIOFailure;
                }
                _ugcQueryResultHolder.Value = new Maybe<SteamUGCQueryCompleted_t>(param);
            });

            _remoteStorageUnsubscribeResult = CallResult<RemoteStorageUnsubscribePublishedFileResult_t>.Create((param, ioFailure) =>
            {
                Console.WriteLine("Accessed unsub result.");
                if (ioFailure && param.m_eResult == EResult.k_EResultOK)
                {
                    param.m_eResult = EResult.k_EResultIOFailure;
                }
                _remoteStorageUnsubscribeHolder.Value = new Maybe<RemoteStorageUnsubscribePublishedFileResult_t>(param);
            });

            //This small sleep is NEEDED otherwise Steam will be angry and not
            //return any ID for the workshop item that we create.
            Thread.Sleep(100);
        }

        /// <summary>
        /// Creates an empty community item for the app and blocks until Steam answers. It returns
        /// the new ID and whether the user still has to accept the Workshop legal agreement before
        /// the item is visible.
        /// </summary>
        public void CreateWorkshopItem(out long fileId, out bool userNeedsToAcceptWorkshopLegalAgreement)
        {
            var call = SteamUGC.CreateItem(SteamApp.AppId, EWorkshopFileType.k_EWorkshopFileTypeCommunity);
            if (call == SteamAPICall_t.Invalid)
            {
                throw new Exception("Failed to create workshop item, call failed.");
            }

            ResetItemCreateCallResultAndSetHandle(call);

            // Waits for the handler set up in SetupItemUpdateCallResult to store the create
            // result.
            while (!_createItemResultHolder.Value.HasValue) {
                Thread.Sleep(10);
                SteamAPI.RunCallbacks();
            }

            var result = _createItemResultHolder.Value.Value;
            if (result.m_eResult != EResult.k_EResultOK) {
				throw new Exception("Workshop create failed: " + SteamManager.TranslateError(_createItemResultHolder.Value.Value.m_eResult));
			}

            // Steam's unsigned ID is handed back as the signed long used by UploadWorkshopItem,
            // which reverses the cast.
            fileId = (long)result.m_nPublishedFileId.m_PublishedFileId;
            userNeedsToAcceptWorkshopLegalAgreement = result.m_bUserNeedsToAcceptWorkshopLegalAgreement;
        }

        /// <summary>
        /// Queries details for one ID. It returns false when nothing matches or the first result
        /// cannot be read, and otherwise true only if the item's own result is OK. A failed query
        /// throws.
        /// </summary>
        public bool CheckIfWorkshopItemExists(long fileId)
        {
            var fileIdSteam = new PublishedFileId_t((ulong)fileId);
          
            var handle = SteamUGC.CreateQueryUGCDetailsRequest(new[] { fileIdSteam }, 1);
            if (handle == UGCQueryHandle_t.Invalid)
            {
                throw new Exception("Failed to check for workshop item.");
            }

            var call = SteamUGC.SendQueryUGCRequest(handle);

            ResetUgcCallResultAndSetHandle(call);

            while (!_ugcQueryResultHolder.Value.HasValue) {
                Thread.Sleep(10);
                SteamAPI.RunCallbacks();
            }

            var results = _ugcQueryResultHolder.Value.Value;
            if (results.m_eResult != EResult.k_EResultOK) {
                throw new Exception("Workshop item search failed: " + SteamManager.TranslateError(results.m_eResult));
            }

            // Zero matching results means Steam knows no such item, so no details are read.
            if (results.m_unTotalMatchingResults == 0)
            {
                return false;
            }

            SteamUGCDetails_t item;
            if (!SteamUGC.GetQueryUGCResult(handle, 0, out item))
            {
                return false;
            }

            Console.WriteLine("Query Results.");
            Console.WriteLine(item.m_eResult);
            Console.WriteLine(item.m_eVisibility);
            Console.WriteLine(item.m_bAcceptedForUse);
            Console.WriteLine(item.m_bBanned);
            return (item.m_eResult == EResult.k_EResultOK);
        }

        /// <summary>
        /// Unsubscribes from each subscribed item in turn. Each request is awaited before the next
        /// because all of them share one holder. The first failure throws and leaves the remaining
        /// items subscribed.
        /// </summary>
        public void UnsubscribeFromAllModdingItems()
        {
            var numSubscribedItems = SteamUGC.GetNumSubscribedItems();
            var fileIds = new PublishedFileId_t[numSubscribedItems];

            if (SteamUGC.GetSubscribedItems(fileIds, (uint)fileIds.Length) != fileIds.Length)
            {
                throw new Exception("Got a different number of workshop items than expected.");
            }

            foreach (var fileId in fileIds)
            {
                var call = SteamUGC.UnsubscribeItem(fileId);
                if (call == SteamAPICall_t.Invalid)
                {
                    throw new Exception("Failed to unsubscribe from workshop item, call failed.");
                }

                ResetRemoteStorageUnsubscribeCallResultAndSetHandle(call);

                while (!_remoteStorageUnsubscribeHolder.Value.HasValue)
                {
                    Thread.Sleep(10);
                    SteamAPI.RunCallbacks();
                }

                if (_remoteStorageUnsubscribeHolder.Value.Value.m_eResult != EResult.k_EResultOK)
                {
                    throw new Exception("Workshop item unsub failed: " + SteamManager.TranslateError(_remoteStorageUnsubscribeHolder.Value.Value.m_eResult));
                }
            }
        }

		/// <summary>
		/// Runs the same details query and rejection rule as GetSubscribedItemReadyPaths, but
		/// unsubscribes from rejected items instead of returning their folders. Each unsubscribe is
		/// awaited before the loop continues.
		/// </summary>
		public void UnsubscribeFromProblemModdingItems()
		{
			var numSubscribedItems = SteamUGC.GetNumSubscribedItems();
			var fileIds = new PublishedFileId_t[numSubscribedItems];
			if (SteamUGC.GetSubscribedItems(fileIds, (uint)fileIds.Length) != fileIds.Length)
			{
				throw new Exception("Got a different number of workshop items than expected.");
			}

			var handle = SteamUGC.CreateQueryUGCDetailsRequest(fileIds, (uint)fileIds.Length);
			if (handle == UGCQueryHandle_t.Invalid)
			{
				throw new Exception("Failed to query user's installed workshop items, request failed.");
			}
			SteamUGC.SetReturnMetadata(handle, true);
			SteamUGC.SetAllowCachedResponse(handle, 60);

			var call = SteamUGC.SendQueryUGCRequest(handle);
			if (call == SteamAPICall_t.Invalid)
			{
				throw new Exception("Failed to query user's installed workshop items, call failed.");
			}

			ResetUgcCallResultAndSetHandle(call);

			while (!_ugcQueryResultHolder.Value.HasValue)
			{
				Thread.Sleep(10);
				SteamAPI.RunCallbacks();
			}

			var results = _ugcQueryResultHolder.Value.Value;
			if (results.m_eResult != EResult.k_EResultOK)
			{
				throw new Exception("Workshop query failed: " + SteamManager.TranslateError(_ugcQueryResultHolder.Value.Value.m_eResult));
			}

			Console.WriteLine("Number of results: " + results.m_unNumResultsReturned);
			for (uint i = 0; i < results.m_unNumResultsReturned; i += 1)
			{
				SteamUGCDetails_t item;
				SteamUGC.GetQueryUGCResult(handle, i, out item);

				string metadata;
				SteamUGC.GetQueryUGCMetadata(handle, i, out metadata, 5000);

				// Banned items, and friends-only items owned by another user, are the ones treated
				// as problems.
				if (item.m_bBanned || (item.m_ulSteamIDOwner != _steamApp.SteamUserId.m_SteamID
					&& item.m_eVisibility == ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityFriendsOnly))
				{
					Console.WriteLine("Unsubbing from " + item.m_nPublishedFileId);
					var callUnsub = SteamUGC.UnsubscribeItem(item.m_nPublishedFileId);
					if (callUnsub == SteamAPICall_t.Invalid)
					{
						throw new Exception("Failed to unsubscribe from workshop item, call failed.");
					}

					ResetRemoteStorageUnsubscribeCallResultAndSetHandle(callUnsub);

					while (!_remoteStorageUnsubscribeHolder.Value.HasValue)
					{
						Thread.Sleep(10);
						SteamAPI.RunCallbacks();
					}

					if (_remoteStorageUnsubscribeHolder.Value.Value.m_eResult != EResult.k_EResultOK)
					{
						throw new Exception("Workshop item unsub failed: " + SteamManager.TranslateError(_remoteStorageUnsubscribeHolder.Value.Value.m_eResult));
					}
				}
			}
		}

        /// <summary>
        /// Requests downloads for subscribed items that look broken or incomplete, then blocks
        /// until every requested download is reported. report receives a percentage and a count
        /// text.
        /// </summary>
        public void ForceDownloadAllModdingItems(Action<int, string> report)
		{
			var numSubscribedItems = SteamUGC.GetNumSubscribedItems();
            _toBeDownloaded = new List<PublishedFileId_t>();

            // Registered before any DownloadItem call so no completion is missed. It is
            // unregistered once the wait loop ends.
            _downloadCallback = Callback<DownloadItemResult_t>.Create(DownloadedMod);

            report.Invoke(0, "Checking Mods for downloading.");
			if (numSubscribedItems != 0)
			{
                Console.WriteLine("Getting list of mods, so checking can be done.");
                var fileIds = new PublishedFileId_t[numSubscribedItems];
                if (SteamUGC.GetSubscribedItems(fileIds, (uint)fileIds.Length) != fileIds.Length)
                {
                    throw new Exception("Got a different number of workshop items than expected.");
                }

                var handle = SteamUGC.CreateQueryUGCDetailsRequest(fileIds, (uint)fileIds.Length);
                if (handle == UGCQueryHandle_t.Invalid)
                {
                    throw new Exception("Failed to query user's installed workshop items, request failed.");
                }

                SteamUGC.SetReturnMetadata(handle, true);
                SteamUGC.SetAllowCachedResponse(handle, 60);

                var call = SteamUGC.SendQueryUGCRequest(handle);
                if (call == SteamAPICall_t.Invalid)
                {
                    throw new Exception("Failed to query user's installed workshop items, call failed.");
                }

                ResetUgcCallResultAndSetHandle(call);

                while (!_ugcQueryResultHolder.Value.HasValue)
                {
                    Thread.Sleep(10);
                    SteamAPI.RunCallbacks();
                }

                var results = _ugcQueryResultHolder.Value.Value;
                if (results.m_eResult != EResult.k_EResultOK)
                {
                    throw new Exception("Workshop query failed: " + SteamManager.TranslateError(_ugcQueryResultHolder.Value.Value.m_eResult));
                }

                Console.WriteLine("Number of results: " + results.m_unNumResultsReturned);
                for (uint i = 0; i < results.m_unNumResultsReturned; i++)
                {
                    SteamUGCDetails_t item;
                    SteamUGC.GetQueryUGCResult(handle, i, out item);

                    string metadata;
                    SteamUGC.GetQueryUGCMetadata(handle, i, out metadata, 5000);
                    // Banned items are skipped entirely and never queued for download.
                    if (item.m_bBanned)
                    {
                        continue;
                    }

                    var state = (EItemState)SteamUGC.GetItemState(item.m_nPublishedFileId);

                    long size;
                    string folder;
                    DateTime timeStamp;
                    // A subscribed item needs a download if Steam has no install info for it or
                    // its state shows a pending, running or needed update.
                    var needsFix = false;
                    if ((state & EItemState.k_EItemStateSubscribed) != 0)
                    {
                        if (!GetItemInstallInfo(item, out size, out folder, out timeStamp))
                            needsFix = true;
                        if ((state & EItemState.k_EItemStateNone) != 0)
                            needsFix = true;
                        if ((state & EItemState.k_EItemStateDownloadPending) != 0)
                            needsFix = true;
                        if ((state & EItemState.k_EItemStateDownloading) != 0)
                            needsFix = true;
                        if ((state & EItemState.k_EItemStateNeedsUpdate) != 0)
                            needsFix = true;

                        if (needsFix)
                        {
                            Console.WriteLine("Detected that mod: " + item.m_rgchTitle.RemoveControlCharacters() + " needed installing.");
                            // The true argument asks Steam for high-priority download. The ID is
                            // queued so the wait loop below can track its completion.
                            SteamUGC.DownloadItem(item.m_nPublishedFileId, true);
                            _toBeDownloaded.Add(item.m_nPublishedFileId);
                        }
                        else if (folder.IsNullOrEmpty() || !PathFacade.DirectoryExists(folder) || PathFacade.DirectoryGetFiles(folder, "*", SearchOption.TopDirectoryOnly).Length == 0)
                        {
                            Console.WriteLine("Detected that mod at path: " + folder + " passed checks but didn't exist. Needs reinstalling.");
                            SteamUGC.DownloadItem(item.m_nPublishedFileId, true);
                            _toBeDownloaded.Add(item.m_nPublishedFileId);
                        }

                    }
                }

                SteamUGC.ReleaseQueryUGCRequest(handle);
			}

            // When nothing was queued, total is 0 and the loop is skipped, so the percentage
            // division never runs with a zero total.
            var total = _toBeDownloaded.Count;
            // Starting at -1 forces a report on the first pass, and afterwards only count changes
            // are reported. For example, with 4 queued and 1 left, it reports 75 and "(3/4)".
            var lastReported = -1;
            while (_toBeDownloaded.Count > 0)
            {
                Thread.Sleep(10);
                SteamAPI.RunCallbacks();
                if (lastReported != _toBeDownloaded.Count)
                {
                    report.Invoke((int)((total - _toBeDownloaded.Count) * 100d / total),
                        ("Downloading Mods. (" + (total - _toBeDownloaded.Count) + "/" + total + ")"));
                    lastReported = _toBeDownloaded.Count;
                }
            }

            report.Invoke(100, "Finished downloaded Mods.");
            _downloadCallback.Unregister();
		}
        /// <summary>
        /// Handler for Steam's download-finished callback. It removes the finished ID from the
        /// pending list. IDs that were not queued are not in the list, so removing them changes
        /// nothing.
        /// </summary>
        public void DownloadedMod(DownloadItemResult_t result)
        {
            _toBeDownloaded.Remove(result.m_nPublishedFileId);
        }
    }
}
