/*
 * Loads the shears' particle source and renderer once, then builds ShearsTool items or restores a
 * spare one, all sharing those resources.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Farming;
using Dornenor.Particles;
using Dornenor.Rendering;

namespace Dornenor.Items.FarmAnimals
{
	internal class ShearsToolBuilder : IItemBuilder
	{
		public void Dispose() { }

		public void Load()
		{
			// Created before the renderer, whose constructor reads this source and its base
			// particle rate.
			ShearsParticles = new ParticleSource(GameContext.ParticleDatabase.GetParticle("dornenor.particle.farmAnimals.Shears").ParticleData)
			{ EmitDuration = 0.0f };
			Renderer = new ShearsToolRenderer(this);
		}

		public Item Build(Blob blob, ItemConfiguration configuration, Item spare)
		{
			// Without a configuration the build fails with an exception.
			if (configuration == null)
				throw new Exception("Shears failed to build");
			if (spare is ShearsTool) {
				((ShearsTool)spare).Restore(configuration, blob);
				return spare;
			}
			var shearsTool = new ShearsTool(this);
			shearsTool.Restore(configuration, blob);
			return shearsTool;
		}

		public string Kind() => "dornenor.item.Shears";

		public ParticleSource ShearsParticles { get; private set; }

		public ItemRenderer Renderer { get; private set; }
	}
}
