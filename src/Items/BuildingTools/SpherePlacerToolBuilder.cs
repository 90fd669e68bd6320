/*
 * Creates SpherePlacerTool items and owns the renderer they share, which is null until Load runs.
 * Build restores a spare SpherePlacerTool in place, keeping its builder reference. Any other
 * spare, or none, gets a new tool.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Items.BuildingTools
{
    internal sealed class SpherePlacerToolBuilder : IItemBuilder
    {
        public static string KindCode => "dornenor.item.SpherePlacerTool";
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
            // The spare is reused only when it is already a SpherePlacerTool. Restore then resets
            // its modes and radius from the blob.
            if (spare is SpherePlacerTool)
            {
                var tool = (SpherePlacerTool)spare;

                tool.Restore(config, blob);

                return spare;
            }

            return new SpherePlacerTool(this, config, blob);
        }

        public string Kind()
        {
            return KindCode;
        }
    }
}
