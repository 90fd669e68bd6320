/*
 * Maps an in-game achievement to a platform achievement id and, optionally, to progress stats,
 * each with a per-update step cap and a ceiling. NoStats is null, so an achievement without stats
 * is detected by comparing against it, and NoCreative defaults to true.
 */
using System.Collections.Generic;

namespace Dornenor.Platform
{
    struct AchievementStat
    {
        public string StatIdName;
        public int MaxChange;
        public int MaxValue;
        public static AchievementStat Create(string statIdName, int maxChange, int maxValue)
        {
            return new AchievementStat
            {
                StatIdName = statIdName,
                MaxChange = maxChange,
                MaxValue = maxValue
            };
        }
    }

    struct ClientAchievement
    {
        public string IdName;
        public Dictionary<string, AchievementStat> Stats;
        public bool NoCreative;

        public static readonly Dictionary<string, AchievementStat> NoStats = null;

        public static ClientAchievement Create(string idName, Dictionary<string, AchievementStat> stats, bool noCreative = true)
        {
            return new ClientAchievement
            {
                IdName = idName, Stats = stats, NoCreative = noCreative
            };
        }
    }
}
