// Stand-in for Steamworks.NET's SteamUserStats (Steamworks namespace): the user's Steam stats and
// achievements. With no Steam client and no signed-in user, nothing can be read or written: every
// call fails, no achievement reads as unlocked and nothing is stored.
namespace Steamworks {
	public static class SteamUserStats {
		/// <summary>
		/// False: no user is signed in, so no stats request goes out and UserStatsReceived_t never
		/// arrives.
		/// </summary>
		public static bool RequestCurrentStats() {
			return false;
		}

		public static bool StoreStats() {
			return false;
		}

		public static bool GetAchievement(string pchName, out bool pbAchieved) {
			pbAchieved = false;
			return false;
		}

		public static bool SetAchievement(string pchName) {
			return false;
		}

		public static bool GetStat(string pchName, out int pData) {
			pData = 0;
			return false;
		}

		public static bool SetStat(string pchName, int nData) {
			return false;
		}
	}
}
