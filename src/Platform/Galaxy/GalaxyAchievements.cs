/*
 * Mirrors the game's achievement progress into Galaxy user stats and achievements for the
 * signed-in user. The constructor registers a retrieve listener and a store listener, then
 * requests the user's stats. The retrieve listener sets `_userStatsReady` once that request
 * succeeds for the manager's own user, and until then `UpdateAchievements` does nothing. After
 * that, each `UpdateAchievements` call writes per-achievement changes locally through
 * `UpdateAchievement` and calls `StoreStatsAndAchievements` at most once, only when something
 * changed. `Dispose` unregisters both listeners.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Plukit.Base;
using Dornenor.Achievements;
using Dornenor.Platform.Galaxy;
using Galaxy.Api;

namespace Dornenor.Platform.Galaxy {
	internal class GalaxyAchievements : IDisposable {
		/// <summary>
		/// Its callback flips `_userStatsReady`, so it must stay registered until `Dispose`.
		/// </summary>
		private readonly UserStatsReceivedListener _statsReceivedListener;
		private readonly UserStatsStoredListener _userStatsStoredListener;
		private readonly GalaxyManager _manager;
		/// <summary>
		/// Written only by the listener callbacks; it goes back to false if a later retrieve for
		/// this user fails.
		/// </summary>
		private bool _userStatsReady;

		public GalaxyAchievements(GalaxyManager manager) {
			_manager = manager;

			_statsReceivedListener = new UserStatsReceivedListener(this);
			_userStatsStoredListener = new UserStatsStoredListener(this);

			// Registration comes before the request below so a listener is in place when the
			// result arrives. `RegisterListener` throws if Galaxy has no listener registrar.
			GalaxyManager.RegisterListener(UserStatsReceivedListener.ListenerType, _statsReceivedListener);
			GalaxyManager.RegisterListener(UserStatsStoredListener.ListenerType, _userStatsStoredListener);

			GalaxyInstance.Stats().RequestUserStatsAndAchievements();
		}

		public void UpdateAchievements(List<Achievement> achievements, bool creative) {
			if (!_userStatsReady) return;

			bool dirty = false;
			IError error;

			// One failing achievement is logged and skipped, so the rest of the list is still
			// processed.
			foreach (var achievement in achievements) {
				try {
					if (UpdateAchievement(achievement, creative)) {
						dirty = true;
					}
				} catch (Exception e) {
					Logger.LogException(e);
				}
			}

			// Avoids a store round trip when no stat or achievement was written.
			if (!dirty) return;

			GalaxyInstance.Stats().StoreStatsAndAchievements();
			error = GalaxyInstance.GetError();
			if (error != null) {
				Logger.WriteLine("Failed to store Galaxy user stats: " + GalaxyManager.GetErrorString(error));
			}
		}

		/// <summary>
		/// Returns true only if at least one stat or the achievement itself was written without a
		/// Galaxy error. It returns false with no write for an unmapped code, for a no-creative
		/// achievement earned in creative mode, when Galaxy reports an error reading the
		/// achievement, or when the achievement is already achieved. When a debugger is attached,
		/// Galaxy errors throw instead, and the caller logs them.
		/// </summary>
		private static bool UpdateAchievement(Achievement achievement, bool creative) {
			string code = achievement.Config.Code;

			ClientAchievement clientAchievement;
			if (!PlatformManager.AchievementIdMap.TryGetValue(code, out clientAchievement)) return false;

			if (clientAchievement.NoCreative && (creative || achievement.CreativeUnlock)) return false;

			bool alreadyAchieved = false;
			uint unlockTime = 0;
			GalaxyInstance.Stats().GetAchievement(clientAchievement.IdName, ref alreadyAchieved, ref unlockTime);
			IError error = GalaxyInstance.GetError();
			if (error != null) {
				if (Debugger.IsAttached) throw new Exception("Missing Galaxy achievement for " + code);
				return false;
			}

			if (alreadyAchieved) {
				return false;
			}

			bool updated = false;
			// `NoStats` is a shared sentinel compared by reference, meaning the achievement has no
			// progress stats.
			if (!ReferenceEquals(clientAchievement.Stats, ClientAchievement.NoStats)) {
				bool unlocked = achievement.Unlocked;
				foreach (var cStat in clientAchievement.Stats) {
					int progressVal;
					if (!achievement.TryGetComponentProgress(cStat.Key, out progressVal)) {
						if (Debugger.IsAttached) Logger.LogException(new Exception("Galaxy achievement does not match given achievement for " + code));
						continue;
					}

					// Negative progress is treated as 0, so it can never lower a stat.
					progressVal = Math.Max(0, progressVal);

					var stat = cStat.Value;

					int currentValue = GalaxyInstance.Stats().GetStatInt(stat.StatIdName);
					error = GalaxyInstance.GetError();
					if (error != null) {
						if (Debugger.IsAttached) throw new Exception("Missing Galaxy stat achievement " + code + " for " + cStat.Key);
						continue;
					}

					// For an unlocked achievement each stat is forced to its maximum, whatever the
					// current value.
					if (unlocked) {
						GalaxyInstance.Stats().SetStatInt(stat.StatIdName, stat.MaxValue);
						error = GalaxyInstance.GetError();
						if (error != null) {
							if (Debugger.IsAttached) throw new Exception("Invalid Galaxy stat achievement progress for " + code + " " + cStat.Key);
						} else updated = true;
					} else {
						// Progress only moves stats upward, and each call raises a stat by at most
						// `MaxChange`. For example, with current 10, progress 50, MaxChange 15 and
						// MaxValue 40, the value becomes 25 and then min(25, 40) = 25. With
						// current 38 it becomes 50 and is then capped to 40.
						if (progressVal <= currentValue) continue;

						if (progressVal - currentValue > stat.MaxChange) progressVal = currentValue + stat.MaxChange;

						var clamped = Math.Min(progressVal, stat.MaxValue);
						GalaxyInstance.Stats().SetStatInt(stat.StatIdName, clamped);
						error = GalaxyInstance.GetError();
						if (error != null) {
							if (Debugger.IsAttached) throw new Exception("Invalid Galaxy stat achievement progress for " + code + " " + cStat.Key);
						} else updated = true;
					}
				}

				if (updated) Logger.WriteLine("Updated Galaxy stats for " + code);
			}

			// The unlock is set after the stats so the stats reach their maximum in the same
			// store.
			if (achievement.Unlocked) {
				GalaxyInstance.Stats().SetAchievement(clientAchievement.IdName);
				error = GalaxyInstance.GetError();
				if (error != null) {
					if (Debugger.IsAttached) throw new Exception("Missing Galaxy achievement for " + code);
				} else updated = true;
			}

			return updated;
		}

		public void Dispose() {
			GalaxyManager.UnregisterListener(UserStatsReceivedListener.ListenerType, _statsReceivedListener);
			GalaxyManager.UnregisterListener(UserStatsStoredListener.ListenerType, _userStatsStoredListener);
		}

		private class UserStatsReceivedListener : IUserStatsAndAchievementsRetrieveListener {
			private readonly GalaxyAchievements _galaxyAchievements;
			public static readonly ListenerType ListenerType = GalaxyTypeAwareListenerUserStatsAndAchievementsRetrieve.GetListenerType();

			public UserStatsReceivedListener(GalaxyAchievements achievements) {
				_galaxyAchievements = achievements;
			}

			/// <summary>
			/// Callbacks for any other user id are ignored.
			/// </summary>
			public override void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userId) {
				if (!_galaxyAchievements._manager.UserId.Equals(userId)) return;
				_galaxyAchievements._userStatsReady = true;
			}

			public override void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userId, IUserStatsAndAchievementsRetrieveListener.FailureReason failureReason) {
				if (!_galaxyAchievements._manager.UserId.Equals(userId)) return;
				_galaxyAchievements._userStatsReady = false;
				Logger.WriteLine("Failed to retrieve Galaxy user statistics.");
			}
		}

		private class UserStatsStoredListener : IStatsAndAchievementsStoreListener {
			private readonly GalaxyAchievements _galaxyAchievements;
			public static readonly ListenerType ListenerType = GalaxyTypeAwareListenerStatsAndAchievementsStore.GetListenerType();

			public UserStatsStoredListener(GalaxyAchievements achievements) {
				_galaxyAchievements = achievements;
			}

			/// <summary>
			/// Nothing to do on success; the local writes are already in place.
			/// </summary>
			public override void OnUserStatsAndAchievementsStoreSuccess() {
			}

			public override void OnUserStatsAndAchievementsStoreFailure(IStatsAndAchievementsStoreListener.FailureReason failureReason) {
				Logger.WriteLine("Failed to update Galaxy user statistics.");
			}
		}
	}
}
