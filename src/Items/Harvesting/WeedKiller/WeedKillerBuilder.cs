/*
 * Creates or restores WeedKiller items and owns the one WeedKillerRenderer they all share, which
 * exists only after Load.
 */
using Plukit.Base;

namespace Dornenor.Items.Harvesting.WeedKiller {
    public sealed class WeedKillerBuilder : IItemBuilder {
        public void Dispose() {
        }

        public void Load() {
            this.Renderer = new WeedKillerRenderer();
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare) {
            if(spare is WeedKiller) {
                // A spare WeedKiller is restored in place from the configuration and blob instead
                // of allocating a new item.
                spare.Restore(config, blob);
                return spare;
            } else {
                var item = new WeedKiller(this);
                item.Restore(config, blob);
                return item;
            }
        }

        public string Kind() {
            return "dornenor.item.WeedKiller";
        }

        public ItemRenderer Renderer {
            get;
            private set;
        }
    }
}
