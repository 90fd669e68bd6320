/*
 * Tracks which item codes are unlocked in the shipping catalogue. ShippingUnlockDatabase loads
 * codes from a blob and adds the items unlocked from the start. It builds a lucky-box pool of
 * candidates that are not yet unlocked, and it records new unlocks in a pending list drained by
 * GetNewUnlocks. It raises NeedsStoring until Store writes the list back.
 * ShippingUnlockDatabaseClient keeps its own list, replaced by full packets and extended by update
 * packets. Both read an "unlockedItems" sub-blob holding a "count" and one string per index key.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using System.Linq;

namespace Dornenor.Behavior.Unlocks
{
    /// <summary>
    /// Holds the client's copy of the unlocked codes, filled from server packets and checked with
    /// Contains.
    /// </summary>
    public class ShippingUnlockDatabaseClient
    {
        private readonly List<string> _unlockedItems = new List<string>();

        public void RecieveShippingUnlockPacket(global::Dornenor.Data.DataPacket packet)
        {
            Console.WriteLine("Recieved Shipping unlock packet.");
            Restore(packet.Blob);
        }

        public void RecieveShippingUnlockUpdatePacket(global::Dornenor.Data.DataPacket packet)
        {
            Console.WriteLine("Recieved Shipping update packet.");
            Update(packet.Blob);
        }

        /// <summary>
        /// Replaces the whole list. A missing count reads as 0 and leaves the list empty.
        /// </summary>
        public void Restore(Blob blob)
        {
            _unlockedItems.Clear();
            Blob unlockedItems = blob.FetchBlob("unlockedItems");
            long count = unlockedItems.GetLong("count", 0);
            Console.WriteLine("Recieved " + count + " items.");
            for (int i = 0; i < count; i++)
            {
                _unlockedItems.Add(unlockedItems.GetString(IntegerStrings.ToString(i)));
            }
        }

        /// <summary>
        /// Appends each received code without a Contains check, unlike RegisterNewItem.
        /// </summary>
        public void Update(Blob blob)
        {
            List<BlobEntry> recieved = blob.GetList("unlockedItems");
            Console.WriteLine("Recieved " + recieved.Count + " items.");
            foreach (BlobEntry entry in recieved)
            {
                _unlockedItems.Add(entry.GetString());
            }
        }

        /// <summary>
        /// Requires only AppearsInCatalogue. The server version also requires Buyable and
        /// Searchable.
        /// </summary>
        public void RegisterNewItem(Item item)
        {
            string code = item.GetItemCode();
            if (_unlockedItems.Contains(code)) return;
            PricingComponent pricing = item.GetComponents().GetOrDefault<PricingComponent>();
            if (pricing == null || !pricing.AppearsInCatalogue) return;
            _unlockedItems.Add(code);
            Console.WriteLine("Adding " + code + " to unlocks.");
        }

        public bool Contains(string code)
        {
            return _unlockedItems.Contains(code);
        }
    }

    public class ShippingUnlockDatabase
    {
        private readonly List<string> _unlockedItems = new List<string>();
        /// <summary>
        /// Holds unlocks waiting to be reported, each with its notification setting. GetNewUnlocks
        /// empties it.
        /// </summary>
        private readonly List<Pair<Item, ShippingUnlockNotificationShow>> _unlockedItemsUpdated = new List<Pair<Item, ShippingUnlockNotificationShow>>();
        private readonly List<Item> _luckyBoxItems = new List<Item>();

        /// <summary>
        /// RegisterNewItem raises this flag, and Store and Initialize clear it.
        /// </summary>
        public bool NeedsStoring;

        /// <summary>
        /// The order matters. Saved codes are loaded first, then the defaults are added, and the
        /// lucky pool is built only then so that both are excluded. Store finally writes the merged
        /// list back into the same blob.
        /// </summary>
        public void Initialize(Blob blob)
        {
            _unlockedItems.Clear();
            NeedsStoring = false;
            Blob unlockedItems = blob.FetchBlob("unlockedItems");
            long count = unlockedItems.GetLong("count", 0);
            for (int i = 0; i < count; i++)
            {
                _unlockedItems.Add(unlockedItems.GetString(IntegerStrings.ToString(i)));
            }
            UnlockAllDefaultItems();
            FillLuckyBoxItems();
            Store(blob);
        }

        public void UnlockAllDefaultItems()
        {
            Console.WriteLine("Unlocking all the default items.");
            List<Item> query = new List<Item>();
            // Each database appends its matches to the shared query list, and all of them get the
            // same empty filter sets and flags.
            GameContext.ItemDatabase.SearchByFilter(query, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false, false);
            GameContext.TileDatabase.SearchByFilter(query, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false, false);
            GameContext.PlantDatabase.GetSeedsByFilter(query, PlantDatabase.CreateFilters(null, null, null), PlantDatabase.CreateFilters(null, null, null), null, false, true, false, false);
            GameContext.EmoteDatabase.GetEmotesByFilter(query, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false);
            GameContext.RecipeDatabase.GetRecipesByFilter(query, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false, false);
            GameContext.CharacterDesignDatabase.GetClothingByFilter(query, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false, false);
            GameContext.PetDatabase.SearchByFilter(query, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false, false);
            int unlockedCount = 0;
            foreach (Item item in query)
            {
                string code = item.GetItemCode();
                if (_unlockedItems.Contains(code)) continue;
                PricingComponent pricing = item.GetComponents().GetOrDefault<PricingComponent>();
                // Only items marked CatalogueUnlockedFromStart are added, and codes already
                // present are skipped, so a reload adds no duplicates.
                if (pricing == null || !pricing.CatalogueUnlockedFromStart) continue;
                _unlockedItems.Add(code);
                unlockedCount++;
            }
            Console.WriteLine("Unlocked " + unlockedCount + " new items.");
        }

        private void FillLuckyBoxItems()
        {
            _luckyBoxItems.Clear();
            // These are the same searches as in UnlockAllDefaultItems, except that the last flag
            // is true.
            GameContext.ItemDatabase.SearchByFilter(_luckyBoxItems, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false, true);
            GameContext.TileDatabase.SearchByFilter(_luckyBoxItems, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false, true);
            GameContext.PlantDatabase.GetSeedsByFilter(_luckyBoxItems, PlantDatabase.CreateFilters(null, null, null), PlantDatabase.CreateFilters(null, null, null), null, false, true, false, true);
            GameContext.EmoteDatabase.GetEmotesByFilter(_luckyBoxItems, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, true);
            GameContext.RecipeDatabase.GetRecipesByFilter(_luckyBoxItems, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false, true);
            GameContext.CharacterDesignDatabase.GetClothingByFilter(_luckyBoxItems, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false, true);
            GameContext.PetDatabase.SearchByFilter(_luckyBoxItems, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), null, false, true, false, true);
            // Removes every already-unlocked code from the pool, so only locked items can be
            // drawn.
            foreach (string item in _unlockedItems)
            {
                _luckyBoxItems.RemoveAll(x => x.GetItemCode() == item);
            }
        }

        public void Store(Blob blob)
        {
            Blob unlockedItems = blob.FetchBlob("unlockedItems");

            // Writes the count first, then each code under its index string. This is the same
            // layout that Initialize and the client's Restore read.
            unlockedItems.SetLong("count", _unlockedItems.Count);
            int i = 0;
            foreach (string unlockedItem in _unlockedItems)
            {
                unlockedItems.SetString(IntegerStrings.ToString(i), unlockedItem);
                i++;
            }
            NeedsStoring = false;
        }

        public void RegisterNewItem(Item item, ShippingUnlockNotificationShow showUnlockNotif)
        {
            string code = item.GetItemCode();
            if (_unlockedItems.Contains(code)) return;
            PricingComponent pricing = item.GetComponents().GetOrDefault<PricingComponent>();
            // A new unlock must appear in the catalogue and be buyable. It must also be
            // searchable, unless its kind is PetTotem.
            if (pricing == null || !pricing.AppearsInCatalogue || !pricing.Buyable) return;
            if (!item.Configuration.Searchable && item.Kind != "dornenor.item.PetTotem") return;
            _unlockedItems.Add(code);
            // Queues a clone of the item rather than the caller's instance.
            _unlockedItemsUpdated.Add(new Pair<Item, ShippingUnlockNotificationShow>(item.Clone(null), showUnlockNotif));
            // Once unlocked, the code leaves the lucky pool so it cannot be drawn again.
            _luckyBoxItems.RemoveAll(x => x.GetItemCode() == code);
            NeedsStoring = true;
            Console.WriteLine("Adding " + code + " to unlocks.");
        }

        public List<Pair<Item, ShippingUnlockNotificationShow>> GetNewUnlocks()
        {
            // Copies the pending list and then clears it, so each unlock is returned by exactly
            // one call.
            List<Pair<Item, ShippingUnlockNotificationShow>> returning = new List<Pair<Item, ShippingUnlockNotificationShow>>(_unlockedItemsUpdated);
            _unlockedItemsUpdated.Clear();
            return returning;
        }

        public bool IsItemUnlocked(Item item)
        {
            return _unlockedItems.Contains(item.GetItemCode());
        }
        public bool IsItemUnlocked(string code)
        {
            return _unlockedItems.Contains(code);
        }

        public Item GrabLuckyItem()
        {
            // An empty pool returns Item.NullItem instead of drawing.
            if (_luckyBoxItems.Count <= 0) return Item.NullItem;
            Item item = GameContext.RandomSource.Pick(_luckyBoxItems).Copy();
            // Registering the drawn copy removes it from the pool and queues a shown notification.
            // If RegisterNewItem rejects it, it stays in the pool and can be drawn again.
            RegisterNewItem(item, ShippingUnlockNotificationShow.Show);
            return item;
        }
    }
}
