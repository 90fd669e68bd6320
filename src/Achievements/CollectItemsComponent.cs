/*
 * Tracks an achievement that needs a fixed list of specific items, each crossed off when a
 * progress event of the configured kind reports a matching item. The constructor spawns the
 * required items into a working list of outstanding items and keeps clones as the fixed
 * requirement list used for display and progress. MatchAndRegisterProgress removes one matching
 * outstanding entry per event. Store writes the outstanding list and trims stale numbered entries;
 * Restore rebuilds it and, on the server, drops saved entries that match no requirement, setting a
 * flag so the next type-matching event reports progress.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
namespace Dornenor.Achievements
{
    public sealed class CollectItemsComponent : IAchievementComponent
    {
        /// <summary>
        /// Outstanding items; shrinks as matches arrive, and an empty list means completed.
        /// </summary>
        private readonly List<Item> _items;
        /// <summary>
        /// Full requirement list in config order; its length is the denominator of GetProgress.
        /// </summary>
        private readonly Item[] _originalReqs;
        private bool _completed;
        private readonly AchievementType _type;
        /// <summary>
        /// Only when true does Restore prune saved items that match no requirement.
        /// </summary>
        private readonly bool _server;
        /// <summary>
        /// Set by Restore after pruning; makes the next type-matching event report progress even if
        /// its item matches nothing, then cleared.
        /// </summary>
        private bool _forceProgress;
        private enum AchievementType
        {
            collectItems,
            placeItems,
            craftItems
        }

        public CollectItemsComponent(Blob config, bool validate, bool server)
        {
            this._server = server;
            List<BlobEntry> list = config.GetList("items");
            this._items = new List<Item>();
            this._originalReqs = new Item[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                Item item = GameContext.ItemDatabase.SpawnItem(list[i].Blob(), null);
                // Without validate, an unparsable entry stays in both lists as Item.NullItem.
                if (validate && item == Item.NullItem)
                {
                    throw new Exception("Failed to parse CollectItemsComponent item:" + list[i].Blob());
                }

                this._items.Add(item);
                this._originalReqs[i] = item.Clone(null);
            }

            this._type = (AchievementType)Enum.Parse(typeof(AchievementType), config.GetString("type"));
        }

        public bool Completed()
        {
            return this._completed;
        }

        public string Kind()
        {
            return "collectItems";
        }

        public bool MatchAndRegisterProgress(Entity avatar, Blob progress)
        {
            if (this._completed)
            {
                return false;
            }

            AchievementType achievementType;
            if (!Enum.TryParse(progress.GetString("type"), out achievementType) || achievementType != this._type)
            {
                return false;
            }

            Item item = GameContext.ItemDatabase.SpawnItem(progress.GetBlob("item"), null);
            bool result = this._forceProgress;
            for (int i = 0; i < this._items.Count; i++)
            {
                // Only the first matching entry is removed per event, so two identical
                // requirements need two matching events.
                if (this._items[i].Same(item))
                {
                    this._items.RemoveAt(i);
                    result = true;
                    break;
                }
            }

            // Also true with zero requirements, so such a component completes on the first
            // type-matching event.
            if (this._items.Count <= 0)
            {
                this._completed = true;
            }

            // The forced flag is consumed by any event that passed the type check.
            this._forceProgress = false;
            return result;
        }

        public void Store(Blob blob)
        {
            Blob state = blob.FetchBlob("collectItems");
            state.SetBool("completed", this._completed);
            Blob items = state.FetchBlob("items");
            // -1 when no count was saved yet, which skips the trimming loop.
            int storedCount = (int)items.GetLong("count", -1L);
            // Deletes numbered entries past the current length: e.g. saved count 3 and 1
            // outstanding deletes "2" and then "1".
            while (storedCount > this._items.Count)
            {
                storedCount--;
                items.Delete(IntegerStrings.ToString(storedCount));
            }

            for (int i = 0; i < this._items.Count; i++)
            {
                this._items[i].Store(items.FetchBlob(IntegerStrings.ToString(i)));
            }

            items.SetLong("count", this._items.Count);
            state.SetBool("forceProgress", this._forceProgress);
        }

        public void Restore(Blob blob)
        {
            this._completed = blob.GetBool("completed");
            // A missing key defaults to false.
            this._forceProgress = blob.GetBool("forceProgress", false);
            Blob items = blob.GetBlob("items");
            // A missing count is read as zero, which empties the working list below.
            int count = (int)items.GetLong("count", 0L);
            // Resizes the working list to the saved count; added slots are null until SpawnItem
            // fills them.
            while (count < this._items.Count)
            {
                this._items.RemoveAt(this._items.Count - 1);
            }

            while (count > this._items.Count)
            {
                this._items.Add(null);
            }

            for (int i = 0; i < count; i++)
            {
                // The existing working entry, or null for a slot added above, is passed as the
                // second argument.
                Item item = GameContext.ItemDatabase.SpawnItem(items.GetBlob(IntegerStrings.ToString(i)), this._items[i]);
                bool removed = false;
                if (this._server)
                {
                    bool noLongerRequired = true;
                    // A saved item is kept only if it is Same as some requirement.
                    foreach (Item required in this._originalReqs)
                    {
                        if (item.Same(required))
                        {
                            noLongerRequired = false;
                            break;
                        }
                    }

                    if (noLongerRequired)
                    {
                        this._forceProgress = true;
                        this._items.RemoveAt(i);
                        // A pruned last entry is simply deleted; otherwise the last entry's data
                        // is copied into slot i and the last slot deleted, keeping saved entries
                        // numbered 0..count-1.
                        if ((i == 0 && count == 1) || i == count - 1)
                        {
                            items.Delete(IntegerStrings.ToString(i));
                        }
                        else
                        {
                            items.GetBlob(IntegerStrings.ToString(i)).AssignFrom(items.GetBlob(IntegerStrings.ToString(count - 1)));
                            items.Delete(IntegerStrings.ToString(count - 1));
                        }

                        count--;
                        items.SetLong("count", count);
                        // Index i is read again, since its slot now holds the entry moved from the
                        // end.
                        i--;
                        removed = true;
                    }
                }

                if (!removed)
                {
                    this._items[i] = item;
                }
            }
        }

        public bool RevalidateCurrentProgress(Entity avatar)
        {
            return this._completed;
        }

        public void StoreProgressForDisplay(Entity avatar, Blob blob)
        {
            Blob display = blob.FetchBlob("collectItems");
            for (int i = 0; i < this._originalReqs.Length; i++)
            {
                Blob entry = display.FetchBlob(IntegerStrings.ToString(i));
                Blob itemBlob = entry.FetchBlob("item");
                itemBlob.SetString("code", this._originalReqs[i].GetItemCode());
                bool outstanding = false;
                // A requirement shows as obtained only when no outstanding item is Same as it, so
                // duplicates all show outstanding until every copy is matched.
                foreach (Item item in this._items)
                {
                    if (item.Same(this._originalReqs[i]))
                    {
                        outstanding = true;
                    }
                }

                entry.SetBool("obtained", !outstanding);
            }
        }

        public int GetProgress()
        {
            // Clamped to 0..requirement count; e.g. 4 requirements with 1 outstanding gives 3.
            return (this._originalReqs.Length - this._items.Count).Clamp(0, this._originalReqs.Length);
        }
    }
}
