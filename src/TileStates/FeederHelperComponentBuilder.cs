/*
 * Registers the "feederHelper" component kind and builds a FeederHelperComponent from config. It
 * holds a map from feeder tile codes to replacement codes read from the "canReplace" list, a feed
 * amount and an optional replace sound.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.TileStates
{
    public class FeederHelperComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "feederHelper";
        }

        public object Instance(Blob config)
        {
            return new FeederHelperComponent(config);
        }

        public class FeederHelperComponent
        {
            public Dictionary<string, string> CanReplaceFeederTileConfigurations = new Dictionary<string, string>();
            public int FeedAmount;
            public string ReplaceSound;

            public FeederHelperComponent(Blob config)
            {
                var canReplaceFeederTileConfigurations = config.GetList("canReplace");
                foreach (var entry in canReplaceFeederTileConfigurations)
                {
                    var o = entry.Blob();
                    // Dictionary.Add throws on a repeated "from" code, so each source
                    // configuration may appear only once in the list.
                    CanReplaceFeederTileConfigurations.Add(o.GetString("from"), o.GetString("to"));
                }
                // Unlike replaceSound, feedAmount is read with no default value given.
                FeedAmount = (int) config.GetLong("feedAmount");
                ReplaceSound = config.GetString("replaceSound", "");
            }
        }
    }
}
