/*
 * Holds the cooking and crafting recipes an entity has learnt, plus an optional active recipe, and
 * keeps them in the entity's "recipeBook" blob. Learning a recipe, changing the active recipe and
 * Clear each mark the book dirty. Store writes only when the book is dirty and bumps a revision
 * number, and Restore skips rebuilding when the stored revision equals the one in memory. Each
 * list is stored as recipe codes under index keys with its own count, and is restored through the
 * recipe database.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Crafting;

namespace Dornenor.Logic {
    public class RecipeBook {
        /// <summary>
        /// Recipes are matched by Code, not by reference, when checking or learning.
        /// </summary>
        public readonly List<RecipeConfiguration> UnlockedCookingRecipes;
        public readonly List<RecipeConfiguration> UnlockedCraftingRecipes;
        public RecipeConfiguration ActiveRecipe { get; private set; }

        /// <summary>
        /// Incremented on every real Store and compared in Restore, so a book does not reload a
        /// blob it has just stored itself.
        /// </summary>
        private long _revision = 0;
        private readonly Blob _blob;
        /// <summary>
        /// Starts true so the first Store writes even an empty book.
        /// </summary>
        private bool _needsStorage = true;

        public RecipeBook(Entity entity) {
            _blob = entity.Blob.FetchBlob("recipeBook");
            UnlockedCookingRecipes = new List<RecipeConfiguration>();
            UnlockedCraftingRecipes = new List<RecipeConfiguration>();
            ActiveRecipe = null;
        }

        /// <summary>
        /// Check if the player has learned the recipe (by code)
        /// </summary>
        public bool HasLearntRecipe(RecipeConfiguration recipe) {

            // Picks the list by recipe type; any type other than Cooking is looked up among the
            // crafting recipes.
            return recipe.Type == RecipeType.Cooking
                ? UnlockedCookingRecipes.FindIndex(x => x.Code.Equals(recipe.Code)) != -1
                : UnlockedCraftingRecipes.FindIndex(x => x.Code.Equals(recipe.Code)) != -1;
        }
        /// <summary>
        /// Try to learn the recipe
        /// </summary>
        /// <returns>True if the recipe has been learnt, false if it already knew the recipe</returns>
        public bool TryLearnRecipe(RecipeConfiguration recipe) {
            // A recipe already known by code is left alone and returns false without marking the
            // book dirty.
            if (recipe.Type == RecipeType.Cooking) {
                if (UnlockedCookingRecipes.FindIndex(x => x.Code.Equals(recipe.Code)) != -1) return false;
                UnlockedCookingRecipes.Add(recipe);
                _needsStorage = true;
                return true;
            }
            if (UnlockedCraftingRecipes.FindIndex(x => x.Code.Equals(recipe.Code)) != -1) return false;
            UnlockedCraftingRecipes.Add(recipe);
            _needsStorage = true;
            return true;
        }

        public void Store() {
            if (!_needsStorage) return;
            _needsStorage = false;
            _revision++;
            _blob.SetLong("revision", _revision);

            var recipeBlob = _blob.FetchBlob("cookingRecipes");
            
            // A shorter list leaves stale keys; for example, an old count of 4 with 2 recipes now
            // deletes "3" and "2" before rewriting "0" and "1".
            var oldCount = (int)_blob.GetLong("cookingCount", 0);
            
            while (oldCount > UnlockedCookingRecipes.Count) {
                oldCount--;
                recipeBlob.Delete(IntegerStrings.ToString(oldCount));
            }

            for(var i = 0; i < UnlockedCookingRecipes.Count; i++) {
                recipeBlob.SetString(IntegerStrings.ToString(i), UnlockedCookingRecipes[i].Code);
            }
            _blob.SetLong("cookingCount", UnlockedCookingRecipes.Count);
            
            recipeBlob = _blob.FetchBlob("craftingRecipes");
            
            oldCount = (int)_blob.GetLong("craftingCount", 0);
            
            while (oldCount > UnlockedCraftingRecipes.Count) {
                oldCount--;
                recipeBlob.Delete(IntegerStrings.ToString(oldCount));
            }

            for (var i = 0; i < UnlockedCraftingRecipes.Count; i++) {
                recipeBlob.SetString(IntegerStrings.ToString(i), UnlockedCraftingRecipes[i].Code);
            }
            _blob.SetLong("craftingCount", UnlockedCraftingRecipes.Count);

            // Removing the key when no recipe is active lets Restore tell the two cases apart with
            // Contains.
            if (ActiveRecipe != null) _blob.SetString("activeRecipe", ActiveRecipe.Code);
            else _blob.Delete("activeRecipe");
        }

        public void Restore() {
            // A missing revision reads as -1, which differs from the initial 0, so a fresh book
            // still restores.
            var revision = (int)_blob.GetLong("revision", -1);
            if (revision == _revision) return;
            _revision = revision;

            var cookingCount = (int)_blob.GetLong("cookingCount");
            var recipeBlob = _blob.FetchBlob("cookingRecipes");

            while (cookingCount < UnlockedCookingRecipes.Count) UnlockedCookingRecipes.RemoveAt(UnlockedCookingRecipes.Count - 1);
            while (cookingCount > UnlockedCookingRecipes.Count) UnlockedCookingRecipes.Add(null);
            
            // readIndex advances only on success, while each failure drops the last slot. For
            // example, with 3 stored codes and the second one unknown, slots 0 and 1 receive the
            // first and third recipes, and the list ends with 2 entries.
            var readIndex = 0;
            for (var i = 0; i < cookingCount; i++) {
                try {
                    var recipe = GameContext.RecipeDatabase.GetRecipeDefinition(recipeBlob.GetString(IntegerStrings.ToString(i)));
                    UnlockedCookingRecipes[readIndex++] = recipe;
                } catch (System.Exception e) {
                    Logger.LogException("Failed to restore unlocked cooking recipe, ignoring", e);
                    UnlockedCookingRecipes.RemoveAt(UnlockedCookingRecipes.Count - 1);
                    // Marking the book dirty makes the next Store rewrite the shortened list and
                    // its count.
                    _needsStorage = true;
                }
            }
            
            var craftingCount = (int)_blob.GetLong("craftingCount");
            recipeBlob = _blob.FetchBlob("craftingRecipes");
            
            while (craftingCount < UnlockedCraftingRecipes.Count) UnlockedCraftingRecipes.RemoveAt(UnlockedCraftingRecipes.Count - 1);
            while (craftingCount > UnlockedCraftingRecipes.Count) UnlockedCraftingRecipes.Add(null);

            // The crafting list uses the same padding and failure handling as the cooking list.
            readIndex = 0;
            for (var i = 0; i < craftingCount; i++) {
                try {
                    var recipe = GameContext.RecipeDatabase.GetRecipeDefinition(recipeBlob.GetString(IntegerStrings.ToString(i)));
                    UnlockedCraftingRecipes[readIndex++] = recipe;
                } catch (System.Exception e) {
                    Logger.LogException("Failed to restore unlocked crafting recipe, ignoring", e);
                    UnlockedCraftingRecipes.RemoveAt(UnlockedCraftingRecipes.Count - 1);
                    _needsStorage = true;
                }
            }

            if (_blob.Contains("activeRecipe")) {
                try {
                    // An active recipe whose code cannot be resolved is logged and cleared instead
                    // of aborting the restore.
                    ActiveRecipe = GameContext.RecipeDatabase.GetRecipeDefinition(_blob.GetString("activeRecipe"));
                } catch (System.Exception e) {
                    Logger.LogException("Failed to restore active recipe, ignoring", e);
                    ActiveRecipe = null;
                }
            }
            else {
                ActiveRecipe = null;
            }
        }

        public void RestoreFrom(Blob blob) {
            // Incoming data merges into the held blob, and Restore then rebuilds from it; a
            // matching revision makes that rebuild a no-op.
            _blob.MergeFrom(blob, false);
            Restore();
        }

        /// <summary>
        /// Clears memory only; the next Store removes the old entries from the blob.
        /// </summary>
        public void Clear() {
            UnlockedCookingRecipes.Clear();
            UnlockedCraftingRecipes.Clear();
            ActiveRecipe = null;
            _needsStorage = true;
        }

        public void SetActiveRecipe(RecipeConfiguration recipe) {
            // Compared by reference, so assigning the same instance again does not mark the book
            // dirty.
            if (ActiveRecipe == recipe) return;
            ActiveRecipe = recipe;
            _needsStorage = true;
        }
    }
}
