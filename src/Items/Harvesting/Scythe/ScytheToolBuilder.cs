/*
 * Creates or restores ScytheTool items and owns one ScytheToolRenderer, shared by all of them,
 * which exists only after Load.
 */
using Plukit.Base;

namespace Dornenor.Items.Harvesting.Scythe {
    public sealed class ScytheToolBuilder : IItemBuilder {
        public void Dispose() {
        }

        public void Load() {
            this.Renderer = new ScytheToolRenderer();
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare) {
            if(spare is ScytheTool) {
                // A spare ScytheTool is restored in place instead of allocating a new item.
                spare.Restore(config, blob);
                return spare;
            } else {
                var item = new ScytheTool(this);
                item.Restore(config, blob);
                return item;
            }
        }

        public string Kind() {
            return "dornenor.item.Scythe";
        }

        public ItemRenderer Renderer {
            get;
            private set;
        }
    }
}
