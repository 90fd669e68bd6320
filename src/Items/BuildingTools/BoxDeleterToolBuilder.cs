/*
 * Makes BoxDeleterTool items for the kind named by KindCode, reusing a spare of that type by
 * restoring it instead of allocating a new one. Renderer is set only in Load, and every tool built
 * here returns it from FetchRenderer, so it stays null until Load has run.
 */
using Plukit.Base;

namespace Dornenor.Items.BuildingTools
{
    internal sealed class BoxDeleterToolBuilder : IItemBuilder
    {
        public void Dispose()
        {
        }
        
        public void Load()
        {
            this.Renderer = new ItemRenderer();
        }
        
        public Item Build(Blob blob, ItemConfiguration config, Item spare)
        {
            // Any other spare, including null, leads to a new tool.
            BoxDeleterTool boxDeleterTool = spare as BoxDeleterTool;
            if (boxDeleterTool == null)
            {
                return new BoxDeleterTool(this, config, blob);
            }
            boxDeleterTool.Restore(config, blob);
            return spare;
        }
        
        public static string KindCode { get { return "dornenor.item.BoxDeleterTool"; } }

        public ItemRenderer Renderer { get; private set; }

        public string Kind()
        {
            return KindCode;
        }
    }
}
