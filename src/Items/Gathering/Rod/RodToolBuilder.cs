/*
 * Builds `RodTool` items, restoring a spare `RodTool` in place when one is passed. It holds the
 * single `RodToolRenderer` that `Load` creates, which every rod readies through `FetchRenderer`.
 */
using Plukit.Base;

namespace Dornenor.Items.Gathering.Rod {
	internal sealed class RodToolBuilder : IItemBuilder {
		public ItemRenderer Renderer { get; private set; }

		public void Dispose() {

		}

		public void Load() {
			Renderer = new RodToolRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration configuration, Item spare) {
			if (configuration == null) {
				throw new System.Exception("Rod tool failed to build");
			}

			var s = spare as RodTool;
			if (s != null) {
				s.Restore(configuration, blob);
				return spare;
			}

			var o = new RodTool(this);
			o.Restore(configuration, blob);
			return o;
		}

		public string Kind() {
			return "dornenor.item.Rod";
		}
	}
}
