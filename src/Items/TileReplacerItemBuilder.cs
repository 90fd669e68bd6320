/*
 * Creates tile replacer items for the item database. A spare TileReplacerItem is restored in
 * place; otherwise a new one is constructed and restores itself from the given configuration and
 * blob.
 */
using Plukit.Base;

namespace Dornenor.Items {
	internal sealed class TileReplacerItemBuilder : IItemBuilder {
		public static string KindCode => "dornenor.item.TileReplacer";
		public ItemRenderer Renderer { get; private set; }

		public string Kind() {
			return KindCode;
		}

		public void Dispose() {
		}

		public void Load() {
			Renderer = new ItemRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration config, Item spare) {
			if (spare is TileReplacerItem) {
				((TileReplacerItem)spare).Restore(config, blob);
				return spare;
			} else {
				return new TileReplacerItem(this, config, blob);
			}
		}
	}
}
