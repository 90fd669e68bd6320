/*
 * Builds placer items of kind "dornenor.item.Placer", passing itself to each new item, and creates
 * its renderer in Load. FromMaterial makes a placer for a tile configuration by spawning a
 * kind-and-tile blob through the item database.
 */
using Plukit.Base;

namespace Dornenor.Items
{
    public sealed class TilePlacerItemBuilder : IItemBuilder
    {
        public TilePlacerItemRenderer Renderer { get; private set; }

        public void Load()
        {
            this.Renderer = new TilePlacerItemRenderer();
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare)
        {
            // A spare placer is restored in place and returned. A PetTotemItem is excluded even
            // though it is a TilePlacerItem, so it is replaced by a new item.
            if (spare is TilePlacerItem && !(spare is PetTotemItem))
            {
                ((TilePlacerItem)spare).Restore(config, blob);
                return spare;
            }
            return new TilePlacerItem(this, blob);
        }

        public string Kind()
        {
            return "dornenor.item.Placer";
        }

        public void Dispose()
        {
        }

        public static Item FromMaterial(Dornenor.Tiles.TileConfiguration material)
        {
            // The temporary blob is deallocated after the spawn; a failed spawn yields
            // Item.NullItem.
            var blob = BlobAllocator.Blob(true);

            blob.SetString("kind", "dornenor.item.Placer");
            blob.SetString("tile", material.Code);

            var item = GameContext.ItemDatabase.SpawnItem(blob, null);
            Blob.Deallocate(ref blob);

            return item;
        }
    }
}
