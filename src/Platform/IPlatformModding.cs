/*
 * Platform workshop access for mods: the user id, subscribed item paths, workshop item creation
 * and upload with progress callbacks, and bulk unsubscribe or forced download. It also reports
 * whether the service is available.
 */
using System;
using System.Collections.Generic;

namespace Dornenor.Platform {
	public interface IPlatformModding : IDisposable {
		bool Available { get; }
		bool TryGetUserId(out ulong userId);
		/// <summary>
		/// Results come back through the two caller-supplied lists, one for ready paths and one for
		/// items to uninstall.
		/// </summary>
		void GetSubscribedItemReadyPaths(List<string> result, List<string> needToUninstall);
		void SetupItemUpdateCallResult();
		bool CheckIfWorkshopItemExists(long fileId);
		void UploadWorkshopItem(long fileId, string title, string description, string metadata, string contentFolder, string previewImage, string[] tags, Action<int, object> report, string visibility);
		void CreateWorkshopItem(out long fileId, out bool userNeedsToAcceptWorkshopLegalAgreement);
		void UnsubscribeFromAllModdingItems();
		void UnsubscribeFromProblemModdingItems();
		void ForceDownloadAllModdingItems(Action<int, string> report);
	}
}
