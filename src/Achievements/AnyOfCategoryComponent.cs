/*
 * Tracks an achievement that adds up quantities from progress events of one configured kind whose
 * item passes a category filter, and completes once the running total reaches the configured
 * quantity. The constructor reads the filter sets, display category, quantity, optional giver
 * restriction and kind from a config blob. MatchAndRegisterProgress checks kind, then giver, then
 * categories, and adds the event's quantity. Store and Restore persist the completed flag and the
 * running total. StoreProgressForDisplay writes the categories and counts for display. Once
 * completed, later events are ignored.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;
namespace Dornenor.Achievements
{
    public sealed class AnyOfCategoryComponent : IAchievementComponent
    {
        /// <summary>
        /// Item must share at least one of these categories, unless the set contains "any", which
        /// accepts every item without inspecting it.
        /// </summary>
        private readonly HashSet<string> _possibleCategories;
        /// <summary>
        /// Every category in this set must be present on the item; an empty set imposes nothing.
        /// </summary>
        private readonly HashSet<string> _requiredCategories;
        /// <summary>
        /// An item carrying any of these categories is rejected, whatever the other two sets say.
        /// </summary>
        private readonly HashSet<string> _notCategories;
        private readonly string _displayCategory;
        /// <summary>
        /// Target total from config "quantity"; completion happens when _completedCount reaches it.
        /// </summary>
        private readonly int _totalReqCount;
        /// <summary>
        /// Running total of matched quantities; it counts up, though it is persisted under the key
        /// "remainingCount".
        /// </summary>
        private int _completedCount;
        private bool _completed;
        /// <summary>
        /// Empty means no restriction; otherwise the progress "givenBy" string must equal it
        /// exactly.
        /// </summary>
        private readonly string _givenByRestriction;
        private readonly AchievementType _type;
        /// <summary>
        /// Member names must match the "type" strings in config and progress blobs, since they are
        /// parsed by name.
        /// </summary>
        private enum AchievementType
        {
            collectItems,
            sellItems,
            discardItems,
            plantItems,
            orderItems,
            placeItems,
            craftItems
        }

        public AnyOfCategoryComponent(Blob config, bool validate)
        {
            this._possibleCategories = new HashSet<string>();
            this._requiredCategories = new HashSet<string>();
            this._notCategories = new HashSet<string>();
            foreach (BlobEntry entry in config.GetList("orCategories"))
            {
                this._possibleCategories.Add(entry.GetString());
            }

            foreach (BlobEntry entry in config.FetchList("andCategories"))
            {
                this._requiredCategories.Add(entry.GetString());
            }

            foreach (BlobEntry entry in config.FetchList("notCategories"))
            {
                this._notCategories.Add(entry.GetString());
            }

            this._displayCategory = config.GetString("displayCategory", "");
            this._totalReqCount = (int)config.GetLong("quantity");
            this._givenByRestriction = config.GetString("givenByRestriction", "");
            this._completedCount = 0;
            // Enum.Parse throws when the config "type" is not one of the enum names.
            this._type = (AchievementType)Enum.Parse(typeof(AchievementType), config.GetString("type"));
        }

        public bool Completed()
        {
            return this._completed;
        }

        public string Kind()
        {
            return "anyOfCategory";
        }

        public bool MatchAndRegisterProgress(Entity avatar, Blob progress)
        {
            if (this._completed)
            {
                return false;
            }

            AchievementType achievementType;
            // Events of an unknown or different type are ignored and report no progress.
            if (!Enum.TryParse(progress.GetString("type"), out achievementType) || achievementType != this._type)
            {
                return false;
            }

            if (!this._givenByRestriction.IsNullOrEmpty() && progress.GetString("givenBy", "") != this._givenByRestriction)
            {
                return false;
            }

            bool counted = false;
            // A missing quantity counts as 1; e.g. an event with quantity 5 toward a target of 10
            // leaves the total at 5.
            int quantity = (int)progress.GetLong("quantity", 1L);
            if (this._possibleCategories.Contains("any"))
            {
                this._completedCount += quantity;
                counted = true;
            }
            else
            {
                ItemStack itemStack = GameContext.ItemDatabase.SpawnItemStack(progress.GetBlob("item"), null);
                // Example: or {fruit}, and {food}, not {rotten}: an item with {fruit, food}
                // counts, {fruit} alone fails the subset check, and {fruit, food, rotten} is
                // rejected first.
                if (!itemStack.Item.GetCategories().HasIntersection(this._notCategories) && itemStack.Item.GetCategories().HasIntersection(this._possibleCategories) && this._requiredCategories.IsSubsetOf(itemStack.Item.GetCategories()))
                {
                    this._completedCount += quantity;
                    counted = true;
                }
            }

            // Runs even when nothing was counted, so a target of zero or less completes on the
            // first event that passes the type and giver checks.
            if (this._completedCount >= this._totalReqCount)
            {
                this._completed = true;
            }

            // Reports whether this event was counted, not whether the achievement completed.
            return counted;
        }

        public void Store(Blob blob)
        {
            Blob state = blob.FetchBlob(this.Kind());
            state.SetBool("completed", this._completed);
            state.SetLong("remainingCount", this._completedCount);
        }

        public void Restore(Blob blob)
        {
            // Reads keys at the top of the given blob, whereas Store writes them under a child
            // named by Kind().
            this._completed = blob.GetBool("completed");
            this._completedCount = (int)blob.GetLong("remainingCount");
        }

        public bool RevalidateCurrentProgress(Entity avatar)
        {
            // No recheck against the avatar; the stored flag is returned as is.
            return this._completed;
        }

        public void StoreProgressForDisplay(Entity avatar, Blob blob)
        {
            Blob kindBlob = blob.FetchBlob(this.Kind());
            // All display data goes under child "0" of the kind child.
            Blob display = kindBlob.FetchBlob(IntegerStrings.ToString(0));
            int categoryIndex = 0;
            // A configured display category overrides the or-list; an "any" list shows as a single
            // "any" entry.
            if (this._displayCategory.IsNullOrEmpty())
            {
                if (this._possibleCategories.Contains("any"))
                {
                    display.FetchBlob(IntegerStrings.ToString(0)).SetString("category", "any");
                    display.SetLong("categoryCount", 1L);
                }
                else
                {
                    // HashSet enumeration order is unspecified, so the numbering of these entries
                    // is not tied to config order.
                    foreach (string value in this._possibleCategories)
                    {
                        display.FetchBlob(IntegerStrings.ToString(categoryIndex++)).SetString("category", value);
                    }

                    display.SetLong("categoryCount", this._possibleCategories.Count);
                }
            }
            else
            {
                display.FetchBlob(IntegerStrings.ToString(0)).SetString("category", this._displayCategory);
                display.SetLong("categoryCount", 1L);
            }

            display.SetString("type", this._type.ToString());
            display.SetLong("remainingCount", (long)this._completedCount);
            display.SetLong("totalCount", (long)this._totalReqCount);
        }

        public int GetProgress()
        {
            // Capped at the target, so an overshoot such as 12 of 10 reports 10.
            return Math.Min(this._completedCount, this._totalReqCount);
        }
    }
}
