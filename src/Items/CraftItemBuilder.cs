/*
 * Creates and restores CraftItems from blobs and holds the shared renderer, which stays null until
 * Load has run.
 */
using Plukit.Base;

namespace Dornenor.Items
{
    public sealed class CraftItemBuilder : IItemBuilder
    {
        public ItemRenderer Renderer { get; private set; }


        public void Load()
        {
            this.Renderer = new CraftItemRenderer();
        }

        public Item Build(Blob blob, ItemConfiguration configuration, Item spare)
        {
            // A spare is reused only if it is already a CraftItem; any other spare is ignored and
            // a new item is built.
            if (spare as CraftItem != null)
            {
                spare.Restore(configuration, blob);
                return spare;
            }
            var item = new CraftItem(this);
            item.Restore(configuration, blob);
            return item;
        }

        public string Kind()
        {
            return "dornenor.item.CraftItem";
        }

        public void Dispose()
        {
        }
    }
}
