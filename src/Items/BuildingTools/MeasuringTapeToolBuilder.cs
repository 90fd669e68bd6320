/*
 * Makes MeasuringTapeTool items for KindCode, reusing a spare of that type through Restore rather
 * than building a new one. Renderer is created in Load and handed to every tool through
 * FetchRenderer, so it stays null until Load runs.
 */
using Plukit.Base;

namespace Dornenor.Items.BuildingTools
{
    internal sealed class MeasuringTapeToolBuilder : IItemBuilder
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
            // Any other spare, including null, gets a new tool.
            MeasuringTapeTool measuringTapeTool = spare as MeasuringTapeTool;
            if (measuringTapeTool == null)
            {
                return new MeasuringTapeTool(this, config, blob);
            }
            measuringTapeTool.Restore(config, blob);
            return spare;
        }

        public static string KindCode { get { return "dornenor.item.MeasuringTapeTool"; } }

        public ItemRenderer Renderer { get; private set; }

        public string Kind()
        {
            return KindCode;
        }
    }
}
