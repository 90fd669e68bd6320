/*
 * Builds mixed seeds items and sometimes drops one into the world. Load reads the drop chance from
 * a resource config into a static field and creates the renderer. Build needs a configuration and
 * reuses a spare mixed seeds item when it is given one. DropMixedSeedsItem uses the chance that
 * Load stored, which stays 0.0 until Load runs.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Entities;
using Dornenor.Logic;

namespace Dornenor.Items.Farming.Seed {
	internal sealed class MixedSeedsToolBuilder : IItemBuilder {
		private static double _spawnChance;

		public ItemRenderer Renderer { get; private set; }

		public void Dispose() {
		}

		public void Load() {
			var booty = BlobResourceLoader.FetchBlob(GameContext.Resources, "dornenor/item/farming/MixedSeeds.config");
			// The chance is 0.0 when the config does not set it.
			_spawnChance = booty.GetDouble("spawnOnBreakChance", 0.0);
			Blob.Deallocate(ref booty);
			this.Renderer = new ItemRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration configuration, Item spare) {
			// A null configuration throws instead of building.
			if (configuration == null) throw new Exception("MixedSeeds tool failed to build");
			if (spare is MixedSeedsTool mixedSeeds) {
				mixedSeeds.Restore(configuration, blob);
				return spare;
			}

			var result = new MixedSeedsTool(this);
			result.Restore(configuration, blob);
			return result;
		}

		public string Kind() {
			return "dornenor.item.MixedSeeds";
		}

		public static bool DropMixedSeedsItem(Entity entity, EntityUniverseFacade facade, Vector3D position, Vector3D velocity, Vector3D lookVector, bool attemptPickup) {
			// A roll above the chance means no drop. With a chance of 0.25, a roll of 0.3 returns
			// false and a roll of 0.2 spawns the item.
			if (GameContext.RandomSource.NextDouble() > _spawnChance) return false;
			// The blob carries the same code that MixedSeedsTool.Restore writes plus this
			// builder's kind, and is spawned with no configuration.
			var blob = BlobAllocator.Blob(true);
			blob.SetString("code", "dornenor.item.tool.MixedSeeds");
			blob.SetString("kind", "dornenor.item.MixedSeeds");
			// Spawns a stack of one with physics, displacement and vectors computed, and adds
			// AttemptPickup only when attemptPickup is true.
			ItemEntityBuilder.SpawnDroppedItem(entity, facade, new ItemStack(GameContext.ItemDatabase.SpawnItem(blob, null), 1), position, velocity, lookVector, SpawnDroppedFlags.ComputePhysics | SpawnDroppedFlags.ComputeDisplacement | SpawnDroppedFlags.ComputeVectors | (attemptPickup ? SpawnDroppedFlags.AttemptPickup : 0));
			// The blob is released after the spawn.
			Blob.Deallocate(ref blob);

			return true;
		}
	}
}
