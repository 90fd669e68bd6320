/*
 * Builds manure tools and owns the one renderer they all share, which Load creates. Build reuses a
 * spare ManureTool by restoring it from the configuration and blob, and otherwise constructs a new
 * one; Renderer stays null until Load runs.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.Farming.Manure {
	internal class ManureToolBuilder : IItemBuilder {
		public void Dispose() {
		}

		public void Load() {
			this.Renderer = new ItemRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration config, Item spare) {

			var purpose = spare as ManureTool;
			if (purpose != null) {
				purpose.Restore(config, blob);
				return spare;
			}

			return new ManureTool(this, config, blob);
		}

		public string Kind() {
			return "dornenor.item.Manure";
		}

		public ItemRenderer Renderer {
			get;
			private set;
		}
	}
}
