/*
 * Builds pet totems that share one tile-placer renderer. It also creates a totem item from an
 * existing pet specification and stats.
 */
using Plukit.Base;
using Dornenor.FarmAnimals;

namespace Dornenor.Items {
	internal sealed class PetTotemItemBuilder : IItemBuilder {
		public ItemRenderer Renderer { get; private set; }

		public void Load() {
			Renderer = new TilePlacerItemRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration config, Item spare) {
			// A spare pet totem is restored and reused. Any other spare is ignored, and a new
			// totem is built.
			if (spare is PetTotemItem) {
				((PetTotemItem)spare).Restore(config, blob);
				return spare;
			} else {
				return new PetTotemItem(this, blob);
			}
		}

		public string Kind() {
			return "dornenor.item.PetTotem";
		}

		public void Dispose() { }

		/// <summary>
		/// Writes the kind, tile, type, specification and stats into a temporary blob using the
		/// same keys that PetTotemItem.Restore reads. It then spawns the item through the item
		/// database with no spare and releases the blob.
		/// </summary>
		public static Item FromPetSpecification(string tile, Dornenor.FarmAnimals.Pets.PetSpecification specification, AnimalStatus stats) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("kind", "dornenor.item.PetTotem");
			blob.SetString("tile", tile);
			blob.SetString("petType", specification.Code);
			specification.Store(blob.FetchBlob("specification"));
			stats.Store(blob.FetchBlob("stats"));

			var item = GameContext.ItemDatabase.SpawnItem(blob, null);
			Blob.Deallocate(ref blob);
			return item;
		}
	}
}
