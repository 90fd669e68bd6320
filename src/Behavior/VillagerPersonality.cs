/*
 * Builds a villager personality from a config blob, resolving its idle script and reading dialogue
 * settings, permission flags, typical regards and per-season dialogue pools. The regards read here
 * serve as a template that PickRandomRegards merges into a caller's list. The seasonal pools are
 * kept privately and are read only through TryGetSeasonalDialogue.
 */
using Plukit.Base;
using Dornenor.Behavior.Regards;
using Dornenor.Logic;
using System.Collections.Generic;
using System.Linq;

namespace Dornenor.Behavior {

    public class VillagerPersonality {
        public List<Status> Status = new List<Status>();
        public List<Regard> PossibleRegards { get; private set; }
        public IScript IdleScript;
        public string PrimaryDialogue { get; private set; }
        public string[] PersonalityDialoguePools { get; private set; }
        public string[] TheftDialoguePools { get; private set; }
        public bool SuppressGeneralDialogue { get; private set; }
        public bool CanGiveQuests { get; private set; }
        public bool CanLeaveTown { get; private set; }
        public bool CanOverrideBehaviour { get; private set; }
        public string Code;
        private readonly Dictionary<Season, string> _seasonalDialoguePools = new Dictionary<Season, string>();

        public VillagerPersonality(Blob config) {
            this.PossibleRegards = new List<Regard>();
            this.Code = config.GetString("code");

            var idleScriptCode = config.GetString("idleScript", "dornenor.script.IdleNpcScript");
            // The idle script is looked up only when a script database exists; otherwise
            // IdleScript stays null.
            if (ServerContext.ScriptDatabase != null) {
                this.IdleScript = ServerContext.ScriptDatabase.Get(idleScriptCode);
            }

            this.PrimaryDialogue = config.GetString("primaryDialogue", "");

            // An absent key gives null rather than an empty array, so callers must tell "no pools
            // configured" apart from an empty list.
            this.PersonalityDialoguePools = config.Contains("dialoguePools") ? config.FetchList("dialoguePools").Select(x => x.GetString()).ToArray() : null;
            this.TheftDialoguePools = config.Contains("theftDialoguePools") ? config.FetchList("theftDialoguePools").Select(x => x.GetString()).ToArray() : null;
            this.SuppressGeneralDialogue = config.GetBool("suppressGeneralDialogue", false);

            // Each entry is restored into a new Regard and kept in config order.
            foreach (var bit in config.FetchList("typicalRegards")) {
                var regardConfig = bit.Blob();
                var regard = new Regard();
                regard.Restore(regardConfig);
                this.PossibleRegards.Add(regard);
            }

            // All three permission flags default to true when the config leaves them out.
            this.CanGiveQuests = config.GetBool("canGiveQuests", true);
            this.CanLeaveTown = config.GetBool("canLeaveTown", true);
            this.CanOverrideBehaviour = config.GetBool("canOverrideBehaviour", true);

            if (config.Contains("seasonalDialogue")) {
                // Season.None is skipped, and a season whose key is missing or empty gets no
                // entry, so TryGetSeasonalDialogue returns false for it.
                foreach (Season season in Season.GetValues(typeof(Season))) {
                    if(season == Season.None) continue;

                    var pool = config.GetBlob("seasonalDialogue").GetString(season.ToString(), "");
                    if(pool.IsNullOrEmpty()) continue;

                    this._seasonalDialoguePools[season] = pool;
                }
            }

        }

        /// <summary>
        /// No random choice is made here: every possible regard is appended unless a regard with
        /// the Same concept is already in the list. The check also sees regards added earlier in
        /// this loop. For example, with a list holding concept A and possible regards A, B, B, only
        /// the first B is added.
        /// </summary>
        public void PickRandomRegards(List<Regard> regards) {
            if (this.PossibleRegards.Count > 0) {
                foreach (var regard in this.PossibleRegards) {
                    var exists = false;
                    foreach (var regardTest in regards) {
                        if (regardTest.Concept.Same(regard.Concept)) {
                            exists = true;
                            break;
                        }
                    }

                    if (exists) {
                        continue;
                    }
                    regards.Add(regard);
                }
            }
        }

        public bool TryGetSeasonalDialogue(Season season, out string pool) {
            return this._seasonalDialoguePools.TryGetValue(season, out pool);
        }
    }
}
