/*
 * Reads two flags for a teleporter item. One says whether using it consumes the item and defaults
 * to true; the other says whether it is limited to material island use and defaults to false. The
 * builder exposes its kind, teleporter, both as a static property and through Kind.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{

    public sealed class TeleporterComponent
    {
        public bool Consume { get; private set; }
        public bool MaterialIslandUsageOnly { get; private set; }

        public TeleporterComponent(Blob config) {
            this.Consume = config.GetBool("consume", true);
            this.MaterialIslandUsageOnly = config.GetBool("materialIslandUsageOnly", false);
        }
    }

    public sealed class TeleporterComponentBuilder : IComponentBuilder {
        public static string KindCode {
            get { return "teleporter"; }
        }

        public string Kind() {
            return KindCode;
        }
        public object Instance(Blob config) {
            return new TeleporterComponent(config);
        }
    }
}
