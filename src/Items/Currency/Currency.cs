/*
 * Turns an amount of worth into coin stacks by greedy change-making over the coin configurations
 * that carry a CurrencyComponent, highest worth first.
 */
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;

namespace Dornenor.Items.Currency
{
	public class Currency
	{
		public static ICollection<KeyValuePair<string, ItemConfiguration>> FilterAndSortConfigs(
			IEnumerable<KeyValuePair<string, ItemConfiguration>> configs) =>
			configs.Where(pair => pair.Value.Components.GetOrDefault<CurrencyComponent>() != null)
					.Sorted(CoinComparer).ToList();

		private static int CoinComparer(
			KeyValuePair<string, ItemConfiguration> x,
			KeyValuePair<string, ItemConfiguration> y)
		{
			CurrencyComponent xCoin = x.Value.Components.Get<CurrencyComponent>();
			CurrencyComponent yCoin = y.Value.Components.Get<CurrencyComponent>();
			// Negating the comparison sorts by worth descending.
			return -xCoin.Worth.CompareTo(yCoin.Worth);
		}

		public static IEnumerable<ItemStack> ConvertAmount(int earnings)
		{
			List<ItemStack> stackList = new List<ItemStack>();
			if (earnings <= 0)
				return stackList;
			// One scratch blob is reused for every spawned coin, with only its code changing, and
			// is deallocated at the end.
			Blob scratchBlob = BlobAllocator.Blob(true);
			scratchBlob.SetString("kind", "dornenor.item.Coin");

			ICollection<KeyValuePair<string, ItemConfiguration>> values = FilterAndSortConfigs(GameContext.ItemDatabase.GetConfigsByKind("dornenor.item.Coin"));
			int worthLeft = earnings;
			foreach (KeyValuePair<string, ItemConfiguration> configuration in values) {
				int worth = configuration.Value.Components.Get<CurrencyComponent>().Worth;
				// Skipping zero worth avoids dividing by zero.
				if (worth == 0)
					continue;
				// With worths 100, 10 and 1 and earnings 257, this gives 2, then 5, then 7 coins;
				// a remainder below the smallest worth produces no coin.
				int count = worthLeft / worth;
				if (count > 0) {
					scratchBlob.SetString("code", configuration.Key);
					stackList.Add(new ItemStack(GameContext.ItemDatabase.SpawnItem(scratchBlob, null), count));
					worthLeft -= count * worth;
				}
				if (worthLeft <= 0)
					break;
			}
			Blob.Deallocate(ref scratchBlob);
			return stackList;
		}
	}
}
