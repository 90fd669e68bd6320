/*
 * Holds one villager's festival changes read from config (dialogue, suppression flags, outfit and
 * weighted behaviour scripts) and picks a script at random by weight.
 */
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Behavior;

namespace Dornenor.Festivals
{
    public class VillagerOverride
    {
        public string Name { get; private set; }
        public string PrimaryDialogue { get; private set; }
        public string[] DialoguePools { get; private set; }
        public bool SuppressPersonality { get; private set; }
        public bool SuppressJob { get; private set; }
        public string Outfit { get; private set; }

        private readonly KeyValuePair<double, System.Func<IScript>>[] _weightedScripts;

        public VillagerOverride(Blob config)
        {
            Name = config.GetString("villager");
            PrimaryDialogue = config.GetString("primaryDialogue", "");
            DialoguePools = config.FetchList("festivalDialoguePools").Select(x => x.GetString()).ToArray();
            SuppressPersonality = config.GetBool("suppressPersonality", false);
            SuppressJob = config.GetBool("suppressJob", false);
            Outfit = config.GetString("outfit", "");
            // Each script is looked up once and wrapped in a closure that returns that same
            // instance. Entries are sorted by ascending weight, and the array is null without
            // "festivalBehaviour".
            _weightedScripts = config.Contains("festivalBehaviour") ? config.FetchList("festivalBehaviour").Select(x => {
                var xb = x.Blob();
                IScript script = ServerContext.ScriptDatabase.Get(xb.GetString("script"));
                double weight = xb.GetDouble("weight");
                return new KeyValuePair<double, System.Func<IScript>>(weight, () => script);
            }).Sorted((x, y) => x.Key.CompareTo(y.Key)).ToArray() : null;
        }

        /// <summary>
        /// Returns null when no scripts are configured, so callers must handle a null script.
        /// </summary>
        public IScript PickWeightedScript() {
            if (_weightedScripts == null || _weightedScripts.Length == 0) {
                return null;
            }
            return GameContext.RandomSource.WeighedChoice(_weightedScripts);
        }
    }
}
