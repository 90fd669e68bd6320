/*
 * Builds fetch quests from what a villager likes. On its first Generate call, a builder loads a
 * set of rejected item categories from the daily quest config. Generate then makes up to five
 * attempts to pick an item. Each attempt chooses at random between a specific liked item and a
 * random item from a liked category, and discards any candidate in a rejected category. If every
 * attempt fails, Generate returns null; otherwise it returns a FetchQuestDefinition for one unit
 * of the chosen item. Restore rebuilds a saved definition from a blob.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Behavior.Regards;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Activities
{
    public class FetchQuestDefinitionBuilder : IQuestDefinitionBuilder
    {
        /// <summary>
        /// Null until the first Generate call fills it; the set is then kept for the life of the
        /// builder.
        /// </summary>
        private HashSet<string> _rejectCategories;

        public QuestDefinition Generate(
            long id,
            IDirectorUniverseFacade facade,
            Villager v)
        {
            if (_rejectCategories == null)
            {
                _rejectCategories = new HashSet<string>();
                var b = BlobResourceLoader.FetchBlob(GameContext.Resources, "dornenor/village/DailyQuest.config");
                foreach (var cat in b.FetchList("rejectCategories")) _rejectCategories.Add(cat.GetString());
                // The config blob is released once its category strings have been copied into the
                // set.
                Blob.Deallocate(ref b);
            }
            // A one-element array, so it can be passed straight to FetchQuestDefinition as the
            // list of stacks.
            var item = new[] { new ItemStack() };
                int tries = 0;
            while(tries < 5) {
                // Values above 5 take the liked-item path, and all others take the liked-category
                // path.
                int picker = GameContext.RandomSource.Next(10);

                //60-40
                if (picker > 5) item[0] = GetLikedItem(v);
                else item[0] = GetLikedConceptItem(v);


                // A null pick (no like of that kind, or no item spawned) just counts as a failed
                // try.
                if (!item[0].IsNull())
                {
                    if (item[0].Item.GetCategories().HasIntersection(_rejectCategories))
                    {
                        // Rejected items are cleared, so running out of tries leaves a null stack
                        // behind.
                        item[0] = ItemStack.Null;
                    }
                    else
                    {
                        break;
                    }
                }
                ++tries;
            }

            // Still null after five failed tries, so no quest is built for this villager.
            if (item[0].IsNull())
            {
                return null;
            }
            return new FetchQuestDefinition(
                id,
                Kind(),
                v.Id,
                facade.DayNightCycle().Day + GameContext.RandomSource.Next(2),
                "dornenor.treasure.quest.Rewards",
                item);
        }

        public ItemStack GetLikedItem(Villager v)
        {
            // Picks one of the villager's likes of the ItemConcept kind; if its concept is not an
            // ItemConcept, the result is also ItemStack.Null.
            var liked = v.PickRandomLike(ItemConcept.KindCode);
            if (liked.HasValue)
            {
                var item = liked.Value.Concept as ItemConcept;
                if (item != null)
                    return new ItemStack(item.Item.Clone(null), 1);
            }
            return ItemStack.Null;
        }

        public ItemStack GetLikedConceptItem(Villager v)
        {
            var liked = v.PickRandomLike(CategoryConcept.KindCode);
            if (!liked.HasValue) return ItemStack.Null;
            var concept = liked.Value.Concept as CategoryConcept;
            if (concept == null) return ItemStack.Null;

            // Spawns a random item or tile matching the liked concept's categories; the first
            // element of the returned pair becomes the stack's item.
            var item = GameContext.ItemDatabase.SpawnRandomItemOrTileWithCategories(
                GameContext.RandomSource,
                concept.Categories,
                true);
            var stack = new ItemStack(item.A, 1);

            // Maps a null stack to ItemStack.Null.
            return stack.IsNull() ? ItemStack.Null : stack;
        }

        public void Dispose() { }

        public string Kind()
        {
            return "dornenor.activities.FetchQuest";
        }

        public QuestDefinition Restore(Blob blob)
        {
            var def = new FetchQuestDefinition();
            def.Restore(blob);
            return def;
        }
    }
}
