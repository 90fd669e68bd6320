/*
 * Picks the player platform once per process and builds the matching SDK objects. The static
 * constructor chooses Galaxy when a flag file is present and Steam otherwise, sets the feature
 * flags, and fills the table from in-game achievement codes to platform ids and stats. The static
 * factories and the instance constructor branch on that choice. An instance owns one app object, a
 * platform manager and a networking object. Callers drive them through PumpEventsAndUpdate and
 * tear them down with Dispose.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Platform.Galaxy;
using Dornenor.Platform.Steam;

namespace Dornenor.Platform
{
    public class PlatformManager: IDisposable
    {
        /// <summary>
        /// Only the presence of this file is checked; its content is never read here.
        /// </summary>
        private const string GogPlatformSwitchFlagFile = "gogplatform.txt";
        public enum PlatformClient
        {
            Galaxy,
            Steam,
            None
        }

        /// <summary>
        /// Set once in the static constructor and read by the factories, the instance constructor
        /// and PlatformNetworking to pick which SDK to call.
        /// </summary>
        public static readonly PlatformClient Client;
        public static readonly bool AreModsSupported;
        public static readonly bool AreAchievementsSupported;

        /// <summary>
        /// Keyed by in-game achievement code. SteamAchievements.UpdateAchievement skips any code
        /// missing from this map.
        /// </summary>
        internal static IDictionary<string, ClientAchievement> AchievementIdMap { get; private set; }

        static PlatformManager()
        {
            if (PathFacade.FileExists(GogPlatformSwitchFlagFile))
            {
                Client = PlatformClient.Galaxy;
                AreModsSupported = false;
                AreAchievementsSupported = true;
            }
            else
            {
                Client = PlatformClient.Steam;
                AreModsSupported = true;
                AreAchievementsSupported = true;
            }

            // Stat-backed entries all use the single key anyOfCategory, which SteamAchievements
            // passes to TryGetComponentProgress. In each of them MaxChange equals MaxValue, so one
            // update can move a stat from 0 to its cap, e.g. 0 to 100 for bug catching. No entry
            // passes noCreative, so every entry keeps the default of true.
            AchievementIdMap = new Dictionary<string, ClientAchievement>
            {
                {"dornenor.achievement.Catch100Bug", ClientAchievement.Create("CATCHBUGS100_1_0", new Dictionary<string, AchievementStat>
                    {{"anyOfCategory", AchievementStat.Create("ACH_CATCHBUGS100_1_0", 100, 100)}})
                }, {"dornenor.achievement.Catch100Fish", ClientAchievement.Create("CATCHFISH100_1_0", new Dictionary<string, AchievementStat>
                    {{"anyOfCategory", AchievementStat.Create("ACH_CATCHFISH100_1_0", 100, 100)}})
                }, {"dornenor.achievement.RawStone1000", ClientAchievement.Create("RAWSTONE1000_1_0", new Dictionary<string, AchievementStat>
                    {{"anyOfCategory", AchievementStat.Create("ACH_RAWSTONE1000_1_0", 1000, 1000)}})
                }, {"dornenor.achievement.RawWood1000", ClientAchievement.Create("RAWWOOD1000_1_0", new Dictionary<string, AchievementStat>
                    {{"anyOfCategory", AchievementStat.Create("ACH_RAWWOOD1000_1_0", 1000, 1000)}})
                }, {"dornenor.achievement.ThrowBall", ClientAchievement.Create("THROWBALL_1_0", ClientAchievement.NoStats)
                }, {"dornenor.achievement.Mixed100", ClientAchievement.Create("MIXEDSEEDS100_1_0", new Dictionary<string, AchievementStat>
                    {{"anyOfCategory", AchievementStat.Create("ACH_MIXEDSEEDS100_1_0", 100, 100)}})
                }, {"dornenor.achievement.DeliverLicense", ClientAchievement.Create("DELIVERLICENSE_1_0", ClientAchievement.NoStats)
                }, {"dornenor.achievement.ChangeClothing", ClientAchievement.Create("CHANGECLOTHING_1_0", ClientAchievement.NoStats)
                }, {"dornenor.achievement.Plant1000", ClientAchievement.Create("PLANTSEEDS1000_1_0", new Dictionary<string, AchievementStat>
                    {{"anyOfCategory", AchievementStat.Create("ACH_PLANTSEEDS1000_1_0", 1000, 1000)}})
                }, {"dornenor.achievement.Gather100Mushrooms", ClientAchievement.Create("MUSHROOMS100_1_0", new Dictionary<string, AchievementStat>
                    {{"anyOfCategory", AchievementStat.Create("ACH_MUSHROOMS100_1_0", 100, 100)}})
                }, {"dornenor.achievement.Gather100Shells", ClientAchievement.Create("SHELLS100_1_0", new Dictionary<string, AchievementStat>
                    {{"anyOfCategory", AchievementStat.Create("ACH_SHELLS100_1_0", 100, 100)}})
                }, {"dornenor.achievement.ShearSheep100", ClientAchievement.Create("SHEAR100_1_0", new Dictionary<string, AchievementStat>
                    {{"anyOfCategory", AchievementStat.Create("ACH_SHEAR100_1_0", 100, 100)}})
                }, {"dornenor.achievement.MilkCow100", ClientAchievement.Create("MILKING100_1_0", new Dictionary<string, AchievementStat>
                    {{"anyOfCategory", AchievementStat.Create("ACH_MILKING100_1_0", 100, 100)}})
                }, {"dornenor.achievement.CookPreserveOneOfEach", ClientAchievement.Create("COOKPRESERVEEACH_1_0", ClientAchievement.NoStats)
                }, {"dornenor.achievement.CookSoupOneOfEach", ClientAchievement.Create("COOKSOUPEACH_1_0", ClientAchievement.NoStats)
                }, {"dornenor.achievement.CookPieOneOfEach", ClientAchievement.Create("COOKPIEEACH_1_0", ClientAchievement.NoStats)
                }, {"dornenor.achievement.CookCakeOneOfEach", ClientAchievement.Create("COOKCAKEEACH_1_0", ClientAchievement.NoStats)
                }, {"dornenor.achievement.CatchFishOneOfEach", ClientAchievement.Create("CATCHFISHEACH_1_0", ClientAchievement.NoStats)
                }, {"dornenor.achievement.CatchBugOneOfEach", ClientAchievement.Create("CATCHBUGSEACH_1_0", ClientAchievement.NoStats)
                }, {"dornenor.achievement.GatherStarJelly", ClientAchievement.Create("STARJELLY_1_0", ClientAchievement.NoStats)
                }, {"dornenor.achievement.ReapGold", ClientAchievement.Create("REAPGOLDPLANT_1_0", ClientAchievement.NoStats)
                }, {"dornenor.achievement.SweepBall", ClientAchievement.Create("SWEEPBALL_1_0", ClientAchievement.NoStats)
                }, {"dornenor.achievement.LootTreasure", ClientAchievement.Create("LOOTTREASURE_1_0", ClientAchievement.NoStats)
                }, {"dornenor.collector.achievements.GalaxyBugs", ClientAchievement.Create("GALAXYBUGS_1_0", ClientAchievement.NoStats)
                }, {"dornenor.collector.achievements.GalaxyFish", ClientAchievement.Create("GALAXYFISH_1_0", ClientAchievement.NoStats)
                }, {"dornenor.collector.achievements.GourmetHideaway", ClientAchievement.Create("GOURMETHIDEAWAY_1_0", ClientAchievement.NoStats)
                }, {"dornenor.collector.achievements.HideawayHarvest", ClientAchievement.Create("HIDEAWAYHARVEST_1_0", ClientAchievement.NoStats)
                }, {"dornenor.collector.achievements.HideawayRancher", ClientAchievement.Create("HIDEAWAYRANCHER_1_0", ClientAchievement.NoStats)
                    }
            };
        }

        /// <summary>
        /// Builds the networking object through its parameterless constructor, without the app
        /// object or disabled flag the instance constructor supplies.
        /// </summary>
        public static IPlatformNetworking CreateNetworking()
        {
            if (Client == PlatformClient.Galaxy)
            {
                return new GalaxyNetwork();
            }
            else
            {
                return new SteamNetwork();
            }
        }

        /// <summary>
        /// Galaxy gets no modding object, matching AreModsSupported being false there, so callers
        /// must handle null.
        /// </summary>
        public static IPlatformModding CreateModding()
        {
            if (Client == PlatformClient.Galaxy)
            {
                return null;
            }
            else
            {
                return new Steam.SteamWorkshop();
            }
        }

        public IPlatformManager Platform { get; private set; }
        public IPlatformNetworking Networking { get; private set; }
        /// <summary>
        /// Shared by Platform and Networking and disposed after both.
        /// </summary>
        readonly IPlatformApp _app;

        /// <summary>
        /// Platform must be built before networking, because its Available flag is read to decide
        /// whether networking starts disabled. Networking is also disabled whenever disabled is
        /// true.
        /// </summary>
        public PlatformManager(bool disabled)
        {
            if (Client == PlatformClient.Galaxy)
            {
                var app = new GalaxyApp();
                this._app = app;
                Platform = new GalaxyManager(app, disabled);
                Networking = new GalaxyNetwork(app, !Platform.Available || disabled);
            }
            else
            {
                var app = new SteamApp();
                this._app = app;
                Platform = new SteamManager(app, disabled);
                Networking = new SteamNetwork(app, !Platform.Available || disabled);
            }
        }

        /// <summary>
        /// Pumps platform events first and then updates networking, always in that order.
        /// </summary>
        public void PumpEventsAndUpdate()
        {
            Platform.PumpEvents();
            this.Networking.Update();
        }

        /// <summary>
        /// Disposes in reverse order of construction, so the app outlives the two objects built on
        /// it.
        /// </summary>
        public void Dispose()
        {
            this.Networking.Dispose();
            this.Platform.Dispose();
            this._app.Dispose();
        }
    }
}
