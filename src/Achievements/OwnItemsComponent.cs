/*
 * Completes an achievement when the avatar's inventory holds at least the configured count of
 * every listed item. It counts no events itself: collect and discard events trigger a fresh
 * inventory check, and RevalidateCurrentProgress repeats the check without conditions, so
 * completion can be cleared there. Only the completed flag is persisted, and display data reads
 * live inventory counts.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
namespace Dornenor.Achievements
{
    public sealed class OwnItemsComponent : IAchievementComponent
    {
        private readonly ItemEntry[] _items;
        private bool _completed;
        public OwnItemsComponent(Blob config, bool validate)
        {
            List<BlobEntry> list = config.GetList("items");
            this._items = new ItemEntry[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // Only "code" is copied into a temporary blob, so other fields of the config entry
                // don't shape the spawned item; the blob is freed right after.
                Blob blob = BlobAllocator.Blob(true);
                Blob entry = list[i].Blob();
                blob.SetString("code", entry.GetString("code"));
                // A missing count gives a requirement of zero, which any inventory meets.
                this._items[i] = new ItemEntry(GameContext.ItemDatabase.SpawnItem(blob, null), (int)entry.GetLong("count", 0L));
                Blob.Deallocate(ref blob);
                if (validate && this._items[i].Item == Item.NullItem)
                {
                    throw new Exception("Failed to parse OwnsItemsComponent item:" + entry.GetString("code"));
                }
            }
        }

        public string Kind()
        {
            return "ownItems";
        }

        public bool Completed()
        {
            return this._completed;
        }

        public bool MatchAndRegisterProgress(Entity avatar, Blob progress)
        {
            if (this._completed)
            {
                return false;
            }

            if (!progress.GetString("type").Equals("collectItems") && !progress.GetString("type").Equals("discardItems"))
            {
                return false;
            }

            // The full check runs only when at least one listed item is present in the inventory.
            bool anyPresent = false;
            for (int i = 0; i < this._items.Length; i++)
            {
                if (avatar.Inventory.CountNumberOf(this._items[i].Item) > 0)
                {
                    anyPresent = true;
                    break;
                }
            }

            if (anyPresent)
            {
                bool allOwned = true;
                ItemEntry[] items = this._items;
                for (int j = 0; j < items.Length; j++)
                {
                    ItemEntry itemEntry = items[j];
                    if (avatar.Inventory.CountNumberOf(itemEntry.Item) < itemEntry.RequiredCount)
                    {
                        allOwned = false;
                        break;
                    }
                }

                // Can only turn the flag on, since a completed component returned earlier.
                this._completed = allOwned;
            }

            // Reports progress whenever any listed item is held, even if the set is still
            // incomplete.
            return anyPresent;
        }

        public void Store(Blob blob)
        {
            Blob state = blob.FetchBlob("ownItems");
            state.SetBool("completed", this._completed);
        }

        public void Restore(Blob blob)
        {
            this._completed = blob.GetBool("completed");
        }

        public bool RevalidateCurrentProgress(Entity avatar)
        {
            bool allOwned = true;
            ItemEntry[] items = this._items;
            for (int i = 0; i < items.Length; i++)
            {
                ItemEntry itemEntry = items[i];
                if (avatar.Inventory.CountNumberOf(itemEntry.Item) < itemEntry.RequiredCount)
                {
                    allOwned = false;
                    break;
                }
            }

            // Unlike MatchAndRegisterProgress, this can reset completion to false when items are
            // gone.
            this._completed = allOwned;
            return this._completed;
        }

        public void StoreProgressForDisplay(Entity avatar, Blob blob)
        {
            Blob display = blob.FetchBlob("ownItems");
            for (int i = 0; i < this._items.Length; i++)
            {
                Blob entry = display.FetchBlob(IntegerStrings.ToString(i));
                this._items[i].Item.Store(entry.FetchBlob("item"));
                entry.SetLong("required", (long)this._items[i].RequiredCount);
                // Owned count is read live from the inventory, not from saved state.
                entry.SetLong("owned", (long)avatar.Inventory.CountNumberOf(this._items[i].Item));
            }
        }

        public int GetProgress()
        {
            if (!this._completed)
            {
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Pairs the item to count with its minimum required number.
        /// </summary>
        private struct ItemEntry
        {
            public readonly Item Item;
            public readonly int RequiredCount;
            public ItemEntry(Item item, int count)
            {
                this.Item = item;
                this.RequiredCount = count;
            }
        }
    }
}
