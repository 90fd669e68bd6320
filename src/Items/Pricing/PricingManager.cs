/*
 * Sets item prices from a per-code sales count that decays daily: sales raise the count, purchases
 * lower it, and a higher decayed count lowers both sell and buy prices down to fixed floors. The
 * constructor registers every code from the item, tile, seed, emote, recipe and pet databases, and
 * on the server overlays counts from a persisted blob store that RegisterSales and
 * RegisterPurchase update and flush. Prices are rounded up to four significant digits.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Farming;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.Items.Pricing
{
	public sealed class PricingManager
	{
		/// <summary>
		/// Keyed by item code; unknown codes are added lazily with count 0 and last update -1
		/// whenever a price or sale is asked for.
		/// </summary>
		private readonly Dictionary<string, SalesEntry> _salesList = new Dictionary<string, SalesEntry>();
		public PricingManager(bool server)
		{
			this._salesList.Clear();
			List<Item> itemList = new List<Item>();
			GameContext.ItemDatabase.SearchByFilter(itemList, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false, false);
			GameContext.TileDatabase.SearchByFilter(itemList, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false, false);
			GameContext.PlantDatabase.GetSeedsByFilter(itemList, PlantDatabase.CreateFilters(null, null, null), PlantDatabase.CreateFilters(null, null, null), null, false, true, false, false);
			GameContext.EmoteDatabase.GetEmotesByFilter(itemList, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false);
			GameContext.RecipeDatabase.GetRecipesByFilter(itemList, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false, false);
			GameContext.PetDatabase.SearchByFilter(itemList, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false, false);
			foreach (Item item in itemList)
			{
				string itemCode = item.GetItemCode();
				// Two database entries with the same code abort construction.
				if (this._salesList.ContainsKey(itemCode))
					throw new ArgumentException("Duplicate code found while processing prices. code: " + itemCode);
				this._salesList.Add(itemCode, new SalesEntry(0.0f, -1));
			}

			if (!server)
				return;
			// Persisted counts are loaded only on the server, so a client keeps every entry at
			// count 0.
			this._persistenceBlob = ServerContext.BlobStorage.Fetch("salesdata", PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, "salesdata.bsdb")));
			foreach (KeyValuePair<string, BlobEntry> keyValuePair in _persistenceBlob.Get().KeyValueIteratable)
			{
				string key = keyValuePair.Key;
				Blob blob = keyValuePair.Value.Blob();
				float count = (float)blob.GetDouble("sales");
				int lastUpdated = (int)blob.GetLong("modified");
				SalesEntry salesEntry;
				if (this._salesList.TryGetValue(key, out salesEntry))
					salesEntry.UpdateCount(count, lastUpdated);
				else
					this._salesList[keyValuePair.Key] = new SalesEntry(count, lastUpdated);
			}
		}

		private static float SalesValue(
		  float salesValue,
		  int lastModified,
		  int today)
		{
			// A value of -1 marks a never-updated entry and, like a last update later than today,
			// is treated as today, so no decay applies.
			if (lastModified == -1)
				lastModified = today;
			if (today < lastModified)
				lastModified = today;
			int daysElapsed = today - lastModified;
			// Each day keeps 92.5% of the count: 40 sales two days old decay to 40 × 0.925² ≈
			// 34.2.
			return (float)(salesValue * Math.Pow(1f - DailyDecay, daysElapsed));
		}

		public int GetItemSellPrice(PlayerEntityLogic player, Item item, int today)
		{
			PricingComponent pricing = item.GetComponents().GetOrDefault<PricingComponent>();
			if (pricing == null)
				throw new Exception("Item " + item.GetItemCode() + " should not be sellable - something went wrong!");
			string itemCode = item.GetItemCode();
			SalesEntry salesEntry;
			if (!this._salesList.TryGetValue(itemCode, out salesEntry))
			{
				this._salesList[itemCode] = new SalesEntry(0.0f, -1);
				salesEntry = this._salesList[itemCode];
			}
			float decayedSales = SalesValue(salesEntry.SalesCount, salesEntry.LastUpdated, today);
			// Purchases can leave the count negative, and clamping to zero keeps the price factor
			// at most 1.
			if (decayedSales < 0.0)
				decayedSales = 0.0f;
			float price;
			// The factor log10(1000 − 8.5·s)/3 is 1 at s = 0, about 0.73 at s = 100 and about 0.64
			// at s = 108; the cutoff keeps the logarithm's argument positive, which fails beyond s
			// ≈ 117.6, and past it the floor applies directly.
			if (decayedSales <= 108.0)
			{
				price = (float)(pricing.SellPrice * Math.Max(Math.Log10(-8.5 * decayedSales + 1000.0) / 3.0, Constants.MinimumItemSalePercentage));
			}
			else
			{
				price = (float)((double)pricing.SellPrice * (double)Constants.MinimumItemSalePercentage);
			}

			if (player != null && player.IsThief())
				price *= (float)player.TheftSellPenalty();
			return ConvertToFourSigLeadingDigits(price);
		}

		public int GetItemBuyPrice(PlayerEntityLogic player, Item item, int today)
		{
			PricingComponent pricing = item.GetComponents().GetOrDefault<PricingComponent>();
			if (pricing == null)
				throw new Exception("Item " + item.GetItemCode() + " should not be buyable - something went wrong!");
			float basePrice = CalculateBasePrice(pricing);
			string itemCode = item.GetItemCode();
			SalesEntry salesEntry;
			if (!this._salesList.TryGetValue(itemCode, out salesEntry))
			{
				this._salesList[itemCode] = new SalesEntry(0.0f, -1);
				salesEntry = this._salesList[itemCode];
			}
			float decayedSales = SalesValue(salesEntry.SalesCount, salesEntry.LastUpdated, today);
			if (decayedSales < 0.0)
				decayedSales = 0.0f;
			// The buy floor lies halfway between ItemSaleValuePercentage and 1.
			float minimumPercentage = Constants.ItemSaleValuePercentage + (1f - Constants.ItemSaleValuePercentage) / 2f;
			float price;
			if (decayedSales <= 108.0)
			{
				price = (float)(basePrice * Math.Max(Math.Log10(-8.5 * decayedSales + 1000.0) / 3.0, minimumPercentage));
			}
			else
			{
				price = basePrice * minimumPercentage;
			}

			if (player != null)
			{
				if (player.IsThief())
				{
					float penalisedPrice = (float)((double)price * player.TheftBuyPenalty());
					// A penalty that would lower the price instead sets it to int.MaxValue, so
					// thieves never pay less.
					price = (double)penalisedPrice < (double)price ? int.MaxValue : penalisedPrice;
				}
				// Creative mode overrides the thief penalty and makes the item free.
				if (player.CreativeModeEnabled())
					price = 0.0f;
			}
			return ConvertToFourSigLeadingDigits(price);
		}

		private static float CalculateBasePrice(PricingComponent p)
		{
			return p.Value;
		}

		public static int ConvertToFourSigLeadingDigits(float price)
		{
			if (price <= 0.0)
			{
				// Negative prices throw only with a debugger attached; otherwise they return 0, as
				// zero does.
				if (price < 0.0 && System.Diagnostics.Debugger.IsAttached)
					throw new Exception();
				return 0;
			}
			// magnitude is the power of ten just above the price, so price / magnitude lies in
			// [0.1, 1).
			double magnitude = Math.Pow(10.0, Math.Floor(Math.Log10(price)) + 1.0);
			// Ceiling keeps four digits while rounding up: 56789.1 gives magnitude 100000, 5678.91
			// rounds up to 5679, and the result is 56790.
			double rounded = magnitude * Math.Round(Math.Ceiling(price / magnitude * 10000.0) / 10000.0, 4);
			return (int)Math.Round(rounded);
		}

		public void RegisterSales(ItemStack stack, int today)
		{
			string itemCode = stack.Item.GetItemCode();
			SalesEntry salesEntry;
			if (!this._salesList.TryGetValue(itemCode, out salesEntry))
			{
				this._salesList[itemCode] = new SalesEntry(0.0f, -1);
				salesEntry = this._salesList[itemCode];
			}
			// The stored count is decayed to today before the sold quantity is added, and the
			// entry's date moves to today so later decay starts from here.
			float count = SalesValue(salesEntry.SalesCount, salesEntry.LastUpdated, today) + stack.Count;
			salesEntry.UpdateCount(count, today);
			// The same count and day are written to this code's persisted blob and flushed at
			// once.
			Blob blob = this._persistenceBlob.Get().FetchBlob(itemCode);
			blob.SetDouble("sales", (double)count);
			blob.SetLong("modified", today);
			this._persistenceBlob.Flush();
		}

		public void RegisterPurchase(ItemStack stack, int today)
		{
			string itemCode = stack.Item.GetItemCode();
			SalesEntry salesEntry;
			if (!this._salesList.TryGetValue(itemCode, out salesEntry))
			{
				this._salesList[itemCode] = new SalesEntry(0.0f, -1);
				salesEntry = this._salesList[itemCode];
			}
			float count = SalesValue(salesEntry.SalesCount, salesEntry.LastUpdated, today) - stack.Count;
			salesEntry.UpdateCount(count, today);
			Blob blob = this._persistenceBlob.Get().FetchBlob(itemCode);
			blob.SetDouble("sales", (double)count);
			blob.SetLong("modified", today);
			this._persistenceBlob.Flush();
		}

		public List<string> GetAllSalesKeys()
		{
			return new List<string>(_salesList.Keys);
		}

		/// <summary>
		/// A reference type, so UpdateCount on an entry fetched with TryGetValue changes the one
		/// held in _salesList without storing it back.
		/// </summary>
		private class SalesEntry
		{
			public float SalesCount { get; private set; }
			public int LastUpdated { get; private set; }

			public SalesEntry(float count, int lastUpdated)
			{
				this.SalesCount = count;
				this.LastUpdated = lastUpdated;
			}
			public void UpdateCount(float count, int today)
			{
				this.SalesCount = count;
				this.LastUpdated = today;
			}
		}

		private readonly BlobBinding _persistenceBlob;
		private const float DailyDecay = 0.075f;
	}
}
