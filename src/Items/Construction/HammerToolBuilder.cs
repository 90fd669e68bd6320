/*
 * Creates or recycles HammerTool items and owns the renderer they all share, which stays null
 * until Load runs.
 */
using Plukit.Base;
using Dornenor.Rendering;

namespace Dornenor.Items.Construction
{
	sealed class HammerToolBuilder : IItemBuilder
	{
		public void Dispose() { }

		public void Load() => Renderer = new ItemRenderer();

		public Item Build(Blob blob, ItemConfiguration config, Item spare)
		{
			// A spare hammer is restored in place instead of allocating a new one.
			if (spare is HammerTool) {
				((HammerTool)spare).Restore(config, blob);
				return spare;
			}
			var hammerTool = new HammerTool(this);
			hammerTool.Restore(config, blob);
			return hammerTool;
		}

		public string Kind() => "dornenor.item.Hammer";

		public ItemRenderer Renderer { get; private set; }
	}
}
