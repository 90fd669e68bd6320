/*
 * Makes FaceExtruderTool items for KindCode, reusing a spare of that type by restoring it with the
 * new configuration and blob so its settings are reloaded. Renderer is set only in Load and is
 * returned by every tool's FetchRenderer.
 */
using Plukit.Base;

namespace Dornenor.Items.BuildingTools
{
    internal sealed class FaceExtruderToolBuilder : IItemBuilder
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
            // A null or differently typed spare yields a fresh tool.
            FaceExtruderTool copyPasteTool = spare as FaceExtruderTool;
            if (copyPasteTool == null)
            {
                return new FaceExtruderTool(this, config, blob);
            }
            copyPasteTool.Restore(config, blob);
            return spare;
        }

        public static string KindCode { get { return "dornenor.item.FaceExtruderTool"; } }

        public ItemRenderer Renderer { get; private set; }

        public string Kind()
        {
            return KindCode;
        }
    }
}
