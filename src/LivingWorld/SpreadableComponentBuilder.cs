/*
 * Builds the "spreadable" tile component from configuration; Gathering.CheckSpreadTile reads it to
 * decide onto which tiles, above which soils and in which seasons a tile may spread.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.LivingWorld {
    public sealed class SpreadableComponentBuilder : IComponentBuilder {
        public static string KindCode => "spreadable";

        public string Kind() {
            return KindCode;
        }

        public object Instance(Blob config) {
            return new SpreadableComponent(config);
        }

        public sealed class SpreadableComponent {
            public Dictionary<string, HashSet<string>> SpreadsTo { get; private set; }
            public bool ApplyColouration { get; private set; }
            public Season SpreadSeasons { get; private set; }

            public SpreadableComponent(Blob config) {
                SpreadsTo = new Dictionary<string, HashSet<string>>();

                // Each key under spreadsTo is a target tile code, and its list holds the soil
                // codes allowed below that target; an empty list means any soil. Repeated keys
                // merge into one set.
                foreach(var pair in config.FetchBlob("spreadsTo").KeyValueIteratable) {
                    HashSet<string> set;
                    if(!SpreadsTo.TryGetValue(pair.Key, out set)) {
                        set = new HashSet<string>();
                        SpreadsTo.Add(pair.Key, set);
                    }
                    foreach(var entry in pair.Value.List()) set.Add(entry.GetString());
                }

                // Colouration is on when the key is absent.
                ApplyColouration = config.GetBool("applyColouration", true);

                var seasons = Season.None;
                foreach(var entry in config.FetchList("spreadSeasons")) seasons |= SeasonHelper.FromString(entry.GetString());
                // If no seasons are listed, all four seasons apply, so leaving out spreadSeasons
                // never disables spreading.
                SpreadSeasons = seasons == Season.None ? Season.Spring | Season.Summer | Season.Autumn | Season.Winter : seasons;
            }
        }
    }
}
