/*
 * Decides whether stored placeholder data can become the real item again. Unless the blob is
 * marked "new", it tries to spawn the wrapped item and returns that item when the database
 * produces one. If spawning fails, or the blob is marked "new", it returns a placeholder.
 */
using Plukit.Base;

namespace Dornenor.Items
{
    internal sealed class PlaceholderItemBuilder : IItemBuilder
    {
        public ItemRenderer Renderer { get; private set; }

        public void Load()
        {
            Renderer = new ItemRenderer();
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare)
        {
            // A spare placeholder is restored in place, with no attempt to spawn the wrapped item.
            if (spare is PlaceholderItem)
            {
                ((PlaceholderItem)spare).Restore(config, blob);
                return spare;
            }

            if(!blob.Contains("new"))
            {
                var itemBlob = blob.FetchBlob("item");
                var item = GameContext.ItemDatabase.SpawnItem(itemBlob, null);
                // NullItem means the wrapped data could not be spawned, so it stays inside a
                // placeholder.
                if(item == Item.NullItem)
                {
                    return new PlaceholderItem(this, blob);
                }
                else
                {
                    return item;
                }
            }
            return new PlaceholderItem(this, blob);
        }

        public string Kind()
        {
            return "dornenor.item.Placeholder";
        }

        public void Dispose()
        {

        }
    }

}
