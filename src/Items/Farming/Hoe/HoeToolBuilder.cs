/*
 * Builds hoe items: a spare hoe that is passed in is restored in place, otherwise a new one is
 * created. Also holds the plain renderer they share, which exists only after Load has run.
 */
using Plukit.Base;

namespace Dornenor.Items.Farming.Hoe {
	internal sealed class HoeToolBuilder : IItemBuilder {
		public ItemRenderer Renderer { get; private set; }

		public void Dispose() {
		}

		public void Load() {
			this.Renderer = new ItemRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration config, Item spare) {
			if (spare is HoeTool) {
				((HoeTool)spare).Restore(config, blob);
				return spare;
			}
			var result = new HoeTool(this);
			result.Restore(config, blob);
			return result;
		}

		public string Kind() {
			return "dornenor.item.Hoe";
		}
	}
}
