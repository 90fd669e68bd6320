/*
 * Creates BoxPlacerTool items and owns the renderer they share. Renderer is null until Load runs.
 * Build reuses a spare BoxPlacerTool by restoring it in place, and creates a new tool for any
 * other spare or for none.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Items.BuildingTools
{
    internal sealed class BoxPlacerToolBuilder : IItemBuilder
    {
        public static string KindCode => "dornenor.item.BoxPlacerTool";
        public ItemRenderer Renderer { get; private set; }

        public void Dispose()
        {
        }

        public void Load()
        {
            this.Renderer = new ItemRenderer();
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare)
        {
            // A reused spare keeps its own builder reference and all fields that Restore doesn't
            // set.
            if (spare is BoxPlacerTool)
            {
                var tool = (BoxPlacerTool)spare;

                tool.Restore(config, blob);

                return spare;
            }

            return new BoxPlacerTool(this, config, blob);
        }

        public string Kind()
        {
            return KindCode;
        }
    }
}
