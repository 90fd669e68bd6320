/*
 * Pushes in-game achievement state to Steam stats and achievements. The constructor registers
 * Steam callbacks and requests the current stats. UpdateAchievements does nothing until
 * UserStatsReceived reports success for this app and user, which arrives during Steam callback
 * pumping. Each pass looks achievements up in the PlatformManager map, sets stats or unlocks, and
 * stores once if anything changed. Store failures come back through UserStatsStored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Plukit.Base;
using Dornenor.Achievements;
using Steamworks;

namespace Dornenor.Platform.Steam
{
    class SteamAchievements
    {
        private readonly SteamManager _manager;

        /// <summary>
        /// Held in fields so the callback registrations stay referenced for this object's lifetime.
        /// </summary>
        private Callback<UserStatsReceived_t> _cbUserStatsReceived;
        private Callback<UserStatsStored_t> _cbUserStatsStored;
        private Callback<UserAchievementStored_t> _cbUserAchievementsStored;

        /// <summary>
        /// Set only by a successful UserStatsReceived and never cleared here.
        /// </summary>
        private bool _userStatsReady;

        public SteamAchievements(SteamManager manager)
        {
            _manager = manager;

            _cbUserStatsReceived = new Callback<UserStatsReceived_t>(UserStatsReceived);
            _cbUserStatsStored = new Callback<UserStatsStored_t>(UserStatsStored);
            _cbUserAchievementsStored = new Callback<UserAchievementStored_t>(UserAchievementsStored);

            if (!SteamUserStats.RequestCurrentStats()) Logger.WriteLine("Not logged in to steam.");
        }

        /// <summary>
        /// An exception from one achievement is logged and does not stop the others. StoreStats
        /// runs at most once per pass, and only if something was set.
        /// </summary>
        public void UpdateAchievements(List<Achievement> achievements, bool creative)
        {
            if (!_userStatsReady) return;

            var needStore = false;
            foreach (var achievement in achievements)
            {
                try
                {
                    if (UpdateAchievement(achievement, creative)) needStore = true;
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                }
            }

            if (!needStore) return;
            if (!SteamUserStats.StoreStats()) Logger.WriteLine("Failed to store Steam stats.");
        }

        /// <summary>
        /// Returns true when a Steam value was set and needs storing. It skips unmapped codes,
        /// NoCreative achievements in creative mode or unlocked creatively, and achievements Steam
        /// already reports as achieved. With a debugger attached, a missing Steam id throws instead
        /// of being skipped.
        /// </summary>
        private static bool UpdateAchievement(Achievement achievement, bool creative)
        {
            var code = achievement.Config.Code;
            ClientAchievement clientAchievement;
            if (!PlatformManager.AchievementIdMap.TryGetValue(code, out clientAchievement)) return false;
            if (clientAchievement.NoCreative && (creative || achievement.CreativeUnlock)) return false;

            bool steamAchieved;
            if (!SteamUserStats.GetAchievement(clientAchievement.IdName, out steamAchieved))
            {
                if (Debugger.IsAttached) throw new Exception("Missing Steam achievement for " + code);
                return false;
            }

            if (steamAchieved) return false; // Already achieved on Steam

            var needStore = false;

            // NoStats is null, so this is a null check on Stats.
            if (clientAchievement.Stats != ClientAchievement.NoStats)
            {
                var dornenorAchieved = achievement.Unlocked;
                foreach (var stat  in clientAchievement.Stats)
                {
                    int dornenorProgress;
                    if (!achievement.TryGetComponentProgress(stat.Key, out dornenorProgress))
                    {
                        if(Debugger.IsAttached) Logger.LogException(new Exception("Steam achievement does not match given achievement for " + code));
                        continue;
                    }
                    // Negative in-game progress is treated as zero.
                    if (dornenorProgress < 0) dornenorProgress = 0;

                    // Example: MaxChange 100, MaxValue 100, Steam at 0 and in-game at 250. The
                    // change is capped to 0 + 100 = 100, then the minimum with 100 leaves 100.
                    var clientStat = stat.Value;
                    int steamProgress;
                    if (!SteamUserStats.GetStat(clientStat.StatIdName, out steamProgress))
                    {
                        if(Debugger.IsAttached) throw new Exception("Missing Steam stat achievement " + code + " for " + stat.Key);
                        continue;
                    }

                    if (dornenorAchieved) // Stat Achievement may have bonus requirements that need to be met to be completed
                    {
                        // Forces the stat to MaxValue regardless of reported progress or the
                        // MaxChange cap.
                        if (SteamUserStats.SetStat(clientStat.StatIdName, clientStat.MaxValue)) needStore = true;
                        else
                        {
                            if(Debugger.IsAttached) throw new Exception("Invalid Steam stat achievement progress for " + code + " " + stat.Key);
                        }
                        continue;
                    }

                    // Already has more progress, continue
                    if (dornenorProgress <= steamProgress) continue;

                    if (dornenorProgress - steamProgress > clientStat.MaxChange) dornenorProgress = steamProgress + clientStat.MaxChange; // Cap max change per unlock
                    var progress = Math.Min(dornenorProgress, clientStat.MaxValue); // Cap max amount of value
                    if (SteamUserStats.SetStat(clientStat.StatIdName, progress)) needStore = true;
                    else
                    {
                        if(Debugger.IsAttached) throw new Exception("Invalid Steam stat achievement progress for " + code + " " + stat.Key);
                    }

                }
                if (needStore) Logger.WriteLine("Updated Steam stats for " + code);
            }
            else if(achievement.Unlocked)
            {
                // Achievements without stats are unlocked directly, and only once they are
                // unlocked in game.
                if (SteamUserStats.SetAchievement(clientAchievement.IdName)) needStore = true;
                else
                {
                    if(Debugger.IsAttached) throw new Exception("Missing Steam achievement for " + code);
                }
            }

            return needStore;
        }

        /// <summary>
        /// Ignores results for other apps and all successes, so only failures for this app are
        /// logged.
        /// </summary>
        public void UserStatsStored(UserStatsStored_t stats)
        {
            if (stats.m_nGameID != _manager.AppId.m_AppId || stats.m_eResult == EResult.k_EResultOK) return;

            if (stats.m_eResult == EResult.k_EResultInvalidParam)
                Logger.WriteLine("Invalid param for Steam stats");
            else
                Logger.WriteLine("Failed to updated Steam stats: " + SteamManager.TranslateError(stats.m_eResult));
        }

        public void UserAchievementsStored(UserAchievementStored_t achiev)
        {
        }

        public void UserStatsReceived(UserStatsReceived_t stats)
        {
            // Ignores callbacks for other apps or users. On failure readiness stays false, and no
            // new request is made here.
            if (stats.m_nGameID != _manager.AppId.m_AppId || stats.m_steamIDUser != _manager.SteamUserId) return;

            if (stats.m_eResult != EResult.k_EResultOK)
            {
                Logger.WriteLine("Failed to retrieve Steam user statistics: " + SteamManager.TranslateError(stats.m_eResult));
                return;
            }
            _userStatsReady = true;
            Logger.WriteLine("Succeeded in retrieving Steam user statistics.");
        }
    }
}
