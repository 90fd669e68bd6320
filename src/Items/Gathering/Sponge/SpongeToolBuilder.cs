/*
 * Creates sponge items and owns the plain renderer they share, which Load must create first. Build
 * restores a spare sponge in place, or constructs one that restores itself. There is no
 * null-configuration check, because Restore can derive the configuration from the blob.
 */
using Plukit.Base;

namespace Dornenor.Items.Gathering.Sponge
{
    internal class SpongeToolBuilder : IItemBuilder
    {
        public void Dispose()
        {
            
        }

        public void Load()
        {
            Renderer = new ItemRenderer();
        }
        public Item Build(Blob blob, ItemConfiguration config, Item spare)
        {
            if (spare is SpongeTool)
            {
                ((SpongeTool)spare).Restore(config, blob);
                return spare;
            }
            return new SpongeTool(this, config, blob);
        }

        public string Kind() =>
            "dornenor.item.Sponge";

        public ItemRenderer Renderer { get; private set; }
    }
}
