// Stand-in for Steamworks.NET's SteamRemoteStorage (Steamworks namespace): the user's Steam Cloud.
// With no Steam client and no signed-in user there is no cloud: no quota, no files, cloud off.
namespace Steamworks {
	public static class SteamRemoteStorage {
		public static bool GetQuota(out ulong pnTotalBytes, out ulong puAvailableBytes) {
			pnTotalBytes = 0;
			puAvailableBytes = 0;
			return false;
		}

		public static bool IsCloudEnabledForAccount() {
			return false;
		}

		public static bool IsCloudEnabledForApp() {
			return false;
		}

		public static int GetFileCount() {
			return 0;
		}

		/// <summary>
		/// There are no files, so every index names none: the empty name and size 0.
		/// </summary>
		public static string GetFileNameAndSize(int iFile, out int pnFileSizeInBytes) {
			pnFileSizeInBytes = 0;
			return "";
		}
	}
}
