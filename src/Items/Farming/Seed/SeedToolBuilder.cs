/*
 * Builds seed items and creates them either from a plant or from the tile configuration a plant
 * maps to. Both factories fill a master blob with the seed kind and the plant code, then spawn it
 * through the item database with no configuration. When that reaches SeedTool.Restore, the plant's
 * own item configuration is used.
 */
using Plukit.Base;
using Dornenor.Farming;
using Dornenor.Tiles;

namespace Dornenor.Items.Farming.Seed {
	public sealed class SeedToolBuilder : IItemBuilder {
		public ItemRenderer Renderer { get; private set; }

		public void Dispose() { }

		public void Load() {
			// Seeds get a renderer that draws the plant's in-hand model.
			this.Renderer = new SeedToolRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration config, Item spare) {
			// A spare seed is restored in place, and it switches plant if the blob names a
			// different one.
			if (spare is SeedTool) {
				((SeedTool)spare).Restore(config, blob);
				return spare;
			}
			return new SeedTool(this, config, blob);
		}

		public string Kind() {
			return "dornenor.item.Seed";
		}

		public static Item FromPlant(PlantConfiguration plant) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("kind", "dornenor.item.Seed");
			blob.SetString("plant", plant.Code);
			var result = GameContext.ItemDatabase.SpawnItem(blob, null);
			// The blob is released once the item is spawned.
			Blob.Deallocate(ref blob);
			return result;
		}

		public static Item FromMaterial(TileConfiguration config) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("kind", "dornenor.item.Seed");
			// The plant is the one the plant database maps this tile configuration to.
			blob.SetString("plant", GameContext.PlantDatabase.GetByTile(config).Code);
			var result = GameContext.ItemDatabase.SpawnItem(blob, null);
			Blob.Deallocate(ref blob);
			return result;
		}
	}
}
