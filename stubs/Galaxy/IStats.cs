// Stand-in for the GOG Galaxy SDK's IStats (Galaxy.Api namespace): the user's Galaxy stats and
// achievements. With no GOG Galaxy client and no signed-in user nothing is read or written: each
// call fails with an error for GetError, no achievement reads as unlocked and stats read 0.
namespace Galaxy.Api {
	public class IStats {
		internal IStats() {
		}

		public void RequestUserStatsAndAchievements() {
			GalaxyInstance.SetNotRunning();
		}

		public void StoreStatsAndAchievements() {
			GalaxyInstance.SetNotRunning();
		}

		public void GetAchievement(string name, ref bool unlocked, ref uint unlockTime) {
			unlocked = false;
			unlockTime = 0;
			GalaxyInstance.SetNotRunning();
		}

		public void SetAchievement(string name) {
			GalaxyInstance.SetNotRunning();
		}

		public int GetStatInt(string name) {
			GalaxyInstance.SetNotRunning();
			return 0;
		}

		public void SetStatInt(string name, int value) {
			GalaxyInstance.SetNotRunning();
		}
	}
}
