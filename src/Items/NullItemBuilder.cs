/*
 * Builds the empty item. Build ignores the blob, configuration and spare and always returns the
 * shared Item.NullItem. The kind string matches the one NullItem uses in its constructor and
 * writes in Store.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items
{
    internal sealed class NullItemBuilder : IItemBuilder
    {
        public void Load()
        {
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare)
        {
            return Item.NullItem;
        }

        public string Kind()
        {
            return "dornenor.item.Null";
        }

        public void Dispose()
        {
        }
    }
}
