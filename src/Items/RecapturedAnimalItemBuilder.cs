/*
 * Creates or restores RecapturedAnimalItem instances and gives them a tile-placer renderer instead
 * of the plain item renderer.
 */
using Plukit.Base;

namespace Dornenor.Items
{
    internal sealed class RecapturedAnimalItemBuilder : IItemBuilder
    {
        public void Load()
        {
            Renderer = new TilePlacerItemRenderer();
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare)
        {
            if(spare is RecapturedAnimalItem)
            {
                ((RecapturedAnimalItem)spare).Restore(config, blob);
                return spare;
            }
            // A new item receives only the builder and the blob. The config argument is used only
            // when a spare is restored.
            return new RecapturedAnimalItem(this, blob);    
        }

        public string Kind()
        {
            return "dornenor.item.RecapturedAnimalItem";
        }
        
        public void Dispose()
        {
            
        }

        public ItemRenderer Renderer { get; private set; }
    }

}
