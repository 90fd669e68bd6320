/*
 * Creates or restores PickaxeTool items and owns the one renderer they all share, which is null
 * until Load has run.
 */
using Plukit.Base;

namespace Dornenor.Items.Harvesting.Pickaxe {
    internal sealed class PickaxeToolBuilder : IItemBuilder {
        public void Dispose() {
        }

        public void Load() {
            this.Renderer = new ItemRenderer();
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare) {
            // A spare PickaxeTool is restored in place from the configuration and blob instead of
            // allocating a new item.
            if(spare is PickaxeTool) {
                ((PickaxeTool)spare).Restore(config, blob);
                return spare;
            } else {
                var item = new PickaxeTool(this);
                item.Restore(config, blob);
                return item;
            }
        }

        public string Kind() {
            return "dornenor.item.Pickaxe";
        }

        public ItemRenderer Renderer {
            get;
            private set;
        }
    }
}
