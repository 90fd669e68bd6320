/*
 * Registers the "feeder" component kind and turns its config blob into a FeederComponent holding
 * the empty-feeder tile code, the feed capacity and the feed kind. Missing keys fall back to an
 * empty string or zero.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.TileStates
{
    public class FeederComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "feeder";
        }

        public object Instance(Blob config)
        {
            return new FeederComponent(config);
        }

        public class FeederComponent
        {
            public string EmptyFeederTileConfiguration;
            public int FeedCapacity;
            public string FeedKind;

            public FeederComponent(Blob config)
            {
                EmptyFeederTileConfiguration = config.GetString("emptyFeederCode", "");
                FeedCapacity = (int) config.GetLong("feedCapacity", 0L);
                FeedKind = config.GetString("feedKind", "");
            }
        }
    }
}
