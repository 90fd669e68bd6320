/*
 * Creates or restores AxeTool items and owns the one renderer they all share, which is null until
 * Load has run.
 */
using Plukit.Base;

namespace Dornenor.Items.Harvesting.Axe {
    internal sealed class AxeToolBuilder : IItemBuilder {
        public void Dispose() {
        }

        public void Load() {
            this.Renderer = new ItemRenderer();
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare) {
            // A spare AxeTool is restored in place from the configuration and blob instead of
            // allocating a new item.
            if(spare is AxeTool) {
                ((AxeTool)spare).Restore(config, blob);
                return spare;
            } else {
                var item = new AxeTool(this);
                item.Restore(config, blob);
                return item;
            }
        }

        public string Kind() {
            return "dornenor.item.Axe";
        }

        public ItemRenderer Renderer {
            get;
            private set;
        }
    }
}
