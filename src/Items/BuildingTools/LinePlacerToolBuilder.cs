/*
 * Makes LinePlacerTool items for KindCode, reusing a spare of that type through Restore so its
 * stored settings are reloaded. Renderer exists only after Load, and every built tool returns it
 * from FetchRenderer.
 */
using Plukit.Base;

namespace Dornenor.Items.BuildingTools
{
    internal sealed class LinePlacerToolBuilder : IItemBuilder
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
            // A null or differently typed spare yields a new tool.
            LinePlacerTool copyPasteTool = spare as LinePlacerTool;
            if (copyPasteTool == null)
            {
                return new LinePlacerTool(this, config, blob);
            }
            copyPasteTool.Restore(config, blob);
            return spare;
        }

        public static string KindCode { get { return "dornenor.item.LinePlacerTool"; } }

        public ItemRenderer Renderer { get; private set; }

        public string Kind()
        {
            return KindCode;
        }
    }
}
