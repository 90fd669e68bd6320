/*
 * Builds magic water items: a spare magic water that is passed in is restored in place, otherwise
 * a new one is built from the blob and configuration. Also holds their renderer once Load has run.
 */
using Plukit.Base;

namespace Dornenor.Items.Farming.MagicWater {
	internal sealed class MagicWaterToolBuilder : IItemBuilder {
		public ItemRenderer Renderer { get; private set; }

		public void Dispose() {
		}

		public void Load() {
			this.Renderer = new ItemRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration config, Item spare) {
			if (spare is MagicWaterTool) {
				((MagicWaterTool)spare).Restore(config, blob);
				return spare;
			}
			return new MagicWaterTool(this, config, blob);
		}

		public string Kind() {
			return "dornenor.item.MagicWater";
		}
	}
}
