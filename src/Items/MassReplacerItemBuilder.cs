/*
 * Creates replace tool items, restoring a spare MassReplacerItem in place when one is offered.
 * Renderer is null until Load runs, and items hand it out from FetchRenderer.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Items
{
	internal sealed class MassReplacerItemBuilder : IItemBuilder
	{
		public ItemRenderer Renderer { get; private set; }

		public void Load()
		{
			Renderer = new MassReplacerItemRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration config, Item spare)
		{
			if (spare is MassReplacerItem) {
				((MassReplacerItem)spare).Restore(config, blob);
				return spare;
			}
			return new MassReplacerItem(this, config, blob);
		}

		public string Kind()
		{
			return "dornenor.item.MassReplacer";
		}

		public void Dispose()
		{
		}
	}
}
