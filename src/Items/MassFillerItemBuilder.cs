/*
 * Creates fill tool items, restoring a spare MassFillerItem in place instead of allocating when
 * one is offered. Renderer stays null until Load runs, and items return it from FetchRenderer.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Items
{
	internal sealed class MassFillerItemBuilder : IItemBuilder
	{
		public ItemRenderer Renderer { get; private set; }

		public void Load()
		{
			Renderer = new MassFillerItemRenderer();
		}

		public Item Build(Blob blob, ItemConfiguration config, Item spare)
		{
			if (spare is MassFillerItem) {
				((MassFillerItem)spare).Restore(config, blob);
				return spare;
			}
			return new MassFillerItem(this, config, blob);
		}

		public string Kind()
		{
			return "dornenor.item.MassFiller";
		}

		public void Dispose()
		{
		}
	}
}
