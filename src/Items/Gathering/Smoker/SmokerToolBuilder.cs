/*
 * Creates smoker items and owns their shared renderer. Load must run before any smoker fetches it.
 * The smoke particle source gets an EmitDuration of zero. Build restores a spare SmokerTool in
 * place when one is given, and otherwise constructs a new one and restores it.
 */
using Plukit.Base;
using Dornenor.Particles;

namespace Dornenor.Items.Gathering.Smoker
{
    internal sealed class SmokerToolBuilder : IItemBuilder
    {
        public ItemRenderer Renderer { get; private set; }

        public void Dispose()
        {
            
        }

        public void Load()
        {
            Renderer = new SmokerToolRenderer(new ParticleSource(GameContext.ParticleDatabase.GetParticle("dornenor.particle.gatherable.Smoke").ParticleData)
            {
                EmitDuration = 0.0f
            });
        }

        public Item Build(Blob blob, ItemConfiguration configuration, Item spare)
        {
            if (configuration == null) 
            {            
                throw new System.Exception("Smoker failed to build");
            } 
            if (spare is SmokerTool) 
            {
                ((SmokerTool)spare).Restore(configuration, blob);
                return spare;
            } 
            var result = new SmokerTool(this);
            result.Restore(configuration, blob);
            return result;
        }

        public string Kind() => "dornenor.item.Smoker";
    }
}
