/*
 * Builds watering cans. It requires an item configuration, restores a spare watering can in place
 * when given one, and supplies the watering can renderer once Load has run.
 */
using System;
using Plukit.Base;

namespace Dornenor.Items.Farming.WateringCan {
	internal sealed class WateringCanBuilder : IItemBuilder {
		public ItemRenderer Renderer { get; private set; }

		public void Dispose() {
		}

		public void Load() {
			this.Renderer = new WateringCanRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration config, Item spare) {
			// A null configuration throws instead of building.
			if (config == null) {
				throw new Exception("WateringCan failed to build");
			}
			if (spare is WateringCan) {
				((WateringCan)spare).Restore(config, blob);
				return spare;
			}
			var result = new WateringCan(this);
			result.Restore(config, blob);
			return result;
		}

		public string Kind() {
			return "dornenor.item.WateringCan";
		}
	}
}
