/*
 * Builds clothing items for the item database. A spare ClothingItem is restored in place;
 * otherwise a new item reads its accessory and palette from the blob, and the passed configuration
 * is not used.
 */
using Plukit.Base;
using Dornenor.Gfx;

namespace Dornenor.Items {
	public sealed class ClothingItemBuilder : IItemBuilder {
		public ItemRenderer Renderer { get; private set; }

		public void Load() {
			Renderer = new ClothingItemRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration config, Item spare) {
			if (spare is ClothingItem) {
				((ClothingItem)spare).Restore(config, blob);
				return spare;
			} else {
				return new ClothingItem(this, Kind(), blob);
			}
		}

		public string Kind() {
			return "dornenor.item.Clothing";
		}

		public void Dispose() {
		}
	}
}
