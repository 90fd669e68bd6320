/*
 * Builds Coin items, restoring a spare Coin in place and otherwise constructing a new one; Load
 * must run before Renderer is read.
 */
using Plukit.Base;
using Dornenor.Rendering;

namespace Dornenor.Items.Currency
{
	sealed class CoinBuilder : IItemBuilder
	{
		public void Dispose() { }

		public void Load() => Renderer = new ItemRenderer();

		public Item Build(Blob blob, ItemConfiguration config, Item spare)
		{
			var coin = spare as Coin;
			if (coin == null)
				return new Coin(this, config, blob);
			coin.Restore(config, blob);
			return spare;
		}

		public string Kind() => "dornenor.item.Coin";

		public ItemRenderer Renderer { get; private set; }
	}
}
