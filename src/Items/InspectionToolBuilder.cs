/*
 * Creates inspection tools for the item database. A spare InspectionTool is restored in place, and
 * otherwise a new one is constructed; KindCode is the kind passed to each tool's base constructor.
 */
using Plukit.Base;

namespace Dornenor.Items {
	internal sealed class InspectionToolBuilder : IItemBuilder {
		public static string KindCode => "dornenor.item.InspectionTool";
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
			var spareTool = spare as InspectionTool;
			if (spareTool == null) {
				return new InspectionTool(this, config, blob);
			}

			spareTool.Restore(config, blob);
			return spare;
		}
	}
}
