/*
 * Creates net items and owns the renderer they share. Load must run first, because it creates that
 * renderer with the woosh particle and every NetTool fetches it through this builder. Build reuses
 * a spare NetTool by restoring it in place, and otherwise constructs a new one.
 */
using System;
using Plukit.Base;
using Dornenor.Particles;

namespace Dornenor.Items.Gathering.Net
{
    internal sealed class NetToolBuilder : IItemBuilder
    {
        public ItemRenderer Renderer { get; private set; }

        public void Dispose()
        {
            
        }

        public void Load()
        {
            Renderer = new NetToolRenderer(new ParticleSource(
                GameContext.ParticleDatabase.GetParticle("dornenor.particle.gatherable.Woosh").ParticleData));
        }

        public Item Build(Blob blob, ItemConfiguration configuration, Item spare)
        {
            // A null configuration cannot be restored into a net, so building fails outright.
            if (configuration == null) throw new Exception("Net tool failed to build");
            if (spare is NetTool)
            {
                ((NetTool)spare).Restore(configuration, blob);
                return spare;
            }
            var result = new NetTool(this);
            result.Restore(configuration, blob);
            return result;
        }

        public string Kind() => "dornenor.item.Net";
    }
}
