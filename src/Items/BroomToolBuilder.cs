/*
 * Creates brooms and holds the renderer they share. Load must run before any broom calls
 * FetchRenderer, because Renderer stays null until then.
 */
using System;
using Plukit.Base;
using Dornenor.Particles;

namespace Dornenor.Items {
	internal class BroomToolBuilder : IItemBuilder {
		public ItemRenderer Renderer { get; private set; }
		public void Dispose() { }

		public void Load() {
			Renderer = new BroomToolRenderer(
				new ParticleSource(GameContext.ParticleDatabase.GetParticle("dornenor.particle.item.Broom").ParticleData)
			);
		}

		public Item Build(Blob blob, ItemConfiguration configuration, Item spare) {
			// A null configuration is rejected before any item is created or restored.
			if(configuration == null) throw new Exception("Broom tool failed to build");

			// A spare broom is restored from the blob and reused. Any other spare is ignored, and
			// a new broom is built.
			if(spare is BroomTool sweepTool) {
				sweepTool.Restore(configuration, blob);
				return spare;
			} else {
				var item = new BroomTool(this);
				item.Restore(configuration, blob);
				return item;
			}
		}

		public string Kind() {
			return "dornenor.item.Broom";
		}
	}
}
