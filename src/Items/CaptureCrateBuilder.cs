/*
 * Creates capture crates for the item database. A null configuration throws, a spare CaptureCrate
 * is restored in place, and otherwise a new crate is built and restored. Load creates the shared
 * renderer that every crate returns.
 */
using System;
using Plukit.Base;

namespace Dornenor.Items {
	internal class CaptureCrateBuilder : IItemBuilder {
		public ItemRenderer Renderer { get; private set; }

		public void Dispose() {
		}

		public void Load() {
			Renderer = new ItemRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration configuration, Item spare) {
			if (configuration == null) {
				throw new Exception("Capture crate failed to build");
			}

			var crate = spare as CaptureCrate;
			if (crate != null) {
				crate.Restore(configuration, blob);
				return spare;
			} else {
				var tool = new CaptureCrate(this);
				tool.Restore(configuration, blob);
				return tool;
			}
		}

		public string Kind() {
			return "dornenor.item.CaptureCrate";
		}
	}
}
