/*
 * Creates whistle tools for the item database. A null configuration throws, a spare WhistleTool is
 * restored in place, and otherwise a new tool is constructed and restored. Load creates the
 * renderer that every whistle returns.
 */
using System;
using Plukit.Base;

namespace Dornenor.Items {
	public sealed class WhistleToolBuilder : IItemBuilder {
		public ItemRenderer Renderer { get; private set; }

		public void Dispose() {
		}

		public void Load() {
			Renderer = new ItemRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration configuration, Item spare) {
			if (configuration == null) {
				throw new Exception("Whistle tool failed to build");
			}

			var whistle = spare as WhistleTool;
			if (whistle != null) {
				whistle.Restore(configuration, blob);
				return spare;
			} else {
				var tool = new WhistleTool(this);
				tool.Restore(configuration, blob);
				return tool;
			}
		}

		public string Kind() {
			return "dornenor.item.Whistle";
		}
	}
}
