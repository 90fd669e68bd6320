/*
 * Loads the milker's particle source and renderer, and builds or recycles MilkerTool items that
 * share them.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Particles;
using Dornenor.Rendering;

namespace Dornenor.Items.FarmAnimals
{
	internal class MilkerToolBuilder : IItemBuilder
	{
		public void Dispose() { }

		public void Load()
		{
			// The particle source must exist before the renderer, because the renderer's
			// constructor reads it and its base rate.
			MilkerParticles = new ParticleSource(GameContext.ParticleDatabase.GetParticle("dornenor.particle.farmAnimals.Milker").ParticleData)
			{ EmitDuration = 0.0f };
			Renderer = new MilkerToolRenderer(this);
		}

		public Item Build(Blob blob, ItemConfiguration configuration, Item spare)
		{
			// A null configuration is rejected with an exception before any item is touched.
			if (configuration == null)
				throw new Exception("Milker failed to build");
			if (spare is MilkerTool) {
				((MilkerTool)spare).Restore(configuration, blob);
				return spare;
			}
			var milkerTool = new MilkerTool(this);
			milkerTool.Restore(configuration, blob);
			return milkerTool;
		}

		public string Kind() => "dornenor.item.Milker";

		public ParticleSource MilkerParticles { get; private set; }

		public ItemRenderer Renderer { get; private set; }

	}
}
