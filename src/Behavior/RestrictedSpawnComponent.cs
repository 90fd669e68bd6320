/*
 * Reads spawn restrictions from a config blob and answers whether a village currently meets them.
 * CanSpawn runs its checks in order: the current day against afterDay, then every required totem
 * type being valid in the village, then an optional village global being true, then each listed
 * villager being present with enough reputation. The first check that fails returns false.
 * Spawner, Mail, SpawnInForest and SpawnTotem are only read and exposed here.
 */
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Reputation;
using Dornenor.Tiles;
namespace Dornenor.Behavior
{

    public class RestrictedSpawnComponent
    {
        private readonly int _afterDay;
        private readonly string[] _requiredTotems;
        public string Spawner { get; private set; }
        public string Mail { get; private set; }
        public bool SpawnInForest { get; private set; }
        public string SpawnTotem { get; private set; }
        public string RequiresGlobal { get; private set; }
        public List<RestrictedForVillagers> Villagers { get; private set; }

        public RestrictedSpawnComponent(Blob config)
        {
            // afterDay defaults to 0, and the stored long is cast down to int.
            _afterDay = (int)config.GetLong("afterDay", 0L);
            _requiredTotems = config.FetchList("requiredTotems").Select(x => x.GetString()).ToArray();
            Spawner = config.GetString("spawner", "");
            this.Mail = config.GetString("mail", "");
            SpawnInForest = config.GetBool("spawnInForest", false);
            SpawnTotem = config.GetString("spawnTotem", "");
            RequiresGlobal = config.GetString("requiresGlobal", "");

            Villagers = new List<RestrictedForVillagers>();
            if (config.Contains("villagers"))
            {
                var list = config.FetchList("villagers");

                foreach (var blob in list)
                {
                    var item = blob.Blob();
                    var villagers = new RestrictedForVillagers(item);
                    Villagers.Add(villagers);
                }
            }
        }

        public bool CanSpawn(Village village, IDirectorUniverseFacade facade)
        {
            var day = facade.DayNightCycle().Day;

            // Example: with afterDay 3, days 0 through 2 return false and day 3 onward passes this
            // check.
            if (day < _afterDay)
            {
                return false;
            }

            foreach (var totem in _requiredTotems)
            {
                if (!village.HasValidTotemOfType(totem))
                {
                    return false;
                }
            }

            // An empty or missing requiresGlobal skips this check. Otherwise the global must exist
            // and hold true, and a missing key fails just like false.
            if (!RequiresGlobal.IsNullOrEmpty())
            {
                bool on;
                if (village.Globals.TryGetValue(RequiresGlobal, out on) && on)
                {
                    // Do nothing, pass
                }
                else
                {
                    return false;
                }
            }

            // With no villagers configured, this loop adds no condition.
            foreach (var item in Villagers)
            {
                if (!item.CanSpawn(village))
                {
                    return false;
                }
            }
            
            return true;
        }
        /// <summary>
        /// One villager requirement. The villager with this code must be in the village and, if a
        /// reputation level was configured, that villager's highest reputation must meet it.
        /// </summary>
        public class RestrictedForVillagers
        {
            public string VillagerCode;
            public ReputationLevel LevelNeeded;

            public RestrictedForVillagers(Blob blob)
            {
                VillagerCode = blob.GetString("villager");
                // Without reputationLevel, LevelNeeded stays null and CanSpawn only checks that
                // the villager is present.
                if (blob.Contains("reputationLevel"))
                {
                    LevelNeeded = GameContext.ReputationDatabase.GetReputationLevel(blob.GetString("reputationLevel"));
                }
            }

            public bool CanSpawn(Village village)
            {
                Villager villager;
                if (!village.TryGetVillagerByCode(VillagerCode, out villager))
                {
                    return false;
                }
                if (LevelNeeded != null && !LevelNeeded.Meets(villager.HighestReputation))
                {
                    return false;
                }
                return true;
            }
        }
    }
}
