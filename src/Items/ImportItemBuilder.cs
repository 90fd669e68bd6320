/*
 * Creates and recycles ImportItem instances registered under ImportItem.KindCode(). Load creates
 * the single ItemRenderer that every item it builds returns from FetchRenderer, so Load must run
 * before those items are drawn. Build restores a spare ImportItem in place rather than allocating
 * a new one.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Voxel;

namespace Dornenor.Items
{
    internal sealed class ImportItemBuilder : IItemBuilder
    {
        public ItemRenderer Renderer { get; private set; }

        public void Load()
        {
            Renderer = new ItemRenderer();
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare)
        {
            if (spare is ImportItem)
            {
                ((ImportItem)spare).Restore(config, blob);
                return spare;
            }

            return new ImportItem(this, config, blob);
        }

        public string Kind()
        {
            return ImportItem.KindCode();
        }

        public void Dispose()
        {
        }
    }
}
