using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
namespace Dornenor.Achievements
{
    /// <summary>
    /// Completes when the inventory holds at least the required count of every listed item at the
    /// same time.
    /// </summary>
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
                // Only the code is copied into a temporary blob, so the item is spawned from its
                // code alone. A missing count means zero is required.
                Blob blob = BlobAllocator.Blob(true);
                Blob blob2 = list[i].Blob();
                blob.SetString("code", blob2.GetString("code"));
                this._items[i] = new ItemEntry(GameContext.ItemDatabase.SpawnItem(blob, null), (int)blob2.GetLong("count", 0L));
                Blob.Deallocate(ref blob);
                if (validate && this._items[i].Item == Item.NullItem)
                {
                    throw new Exception("Failed to parse OwnsItemsComponent item:" + blob2.GetString("code"));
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

            // Only collect and discard events trigger a check, because only they change what the
            // inventory holds.
            if (!progress.GetString("type").Equals("collectItems") && !progress.GetString("type").Equals("discardItems"))
            {
                return false;
            }

            bool flag = false;
            // A full check runs only when at least one listed item is present, and the return
            // value reports that presence.
            for (int i = 0; i < this._items.Length; i++)
            {
                if (avatar.Inventory.CountNumberOf(this._items[i].Item) > 0)
                {
                    flag = true;
                    break;
                }
            }

            if (flag)
            {
                bool flag2 = true;
                ItemEntry[] items = this._items;
                for (int j = 0; j < items.Length; j++)
                {
                    ItemEntry itemEntry = items[j];
                    if (avatar.Inventory.CountNumberOf(itemEntry.Item) < itemEntry.RequiredCount)
                    {
                        flag2 = false;
                        break;
                    }
                }

                // Can reset to false, but the early return above means a completed state is never
                // rechecked here.
                this._completed = flag2;
            }

            return flag;
        }

        public void Store(Blob blob)
        {
            Blob blob2 = blob.FetchBlob("ownItems");
            blob2.SetBool("completed", this._completed);
        }

        public void Restore(Blob blob)
        {
            this._completed = blob.GetBool("completed");
        }

        /// <summary>
        /// Recounts the inventory, so completion can be lost if items are later removed.
        /// </summary>
        public bool RevalidateCurrentProgress(Entity avatar)
        {
            bool flag = true;
            ItemEntry[] items = this._items;
            for (int i = 0; i < items.Length; i++)
            {
                ItemEntry itemEntry = items[i];
                if (avatar.Inventory.CountNumberOf(itemEntry.Item) < itemEntry.RequiredCount)
                {
                    flag = false;
                    break;
                }
            }

            this._completed = flag;
            return this._completed;
        }

        public void StoreProgressForDisplay(Entity avatar, Blob blob)
        {
            Blob blob2 = blob.FetchBlob("ownItems");
            for (int i = 0; i < this._items.Length; i++)
            {
                Blob blob3 = blob2.FetchBlob(IntegerStrings.ToString(i));
                this._items[i].Item.Store(blob3.FetchBlob("item"));
                blob3.SetLong("required", (long)this._items[i].RequiredCount);
                blob3.SetLong("owned", (long)avatar.Inventory.CountNumberOf(this._items[i].Item));
            }
        }

        /// <summary>
        /// Reports one step at most: 1 when completed, 0 otherwise.
        /// </summary>
        public int GetProgress()
        {
            if (!this._completed)
            {
                return 0;
            }

            return 1;
        }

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
