/*
 * Loads every ".recipe" asset in parallel on the worker into a RecipeConfiguration and indexes
 * them by code, throwing when two files share a code. Once all recipes are loaded, it registers
 * their categories with the category database and caches the starter recipes. Callers can then
 * look recipes up by code, give the starter set to a recipe book, or build a filtered list of
 * recipe items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Utilities;

namespace Dornenor.Crafting {

	public sealed class RecipeDatabase {
		private readonly Dictionary<string, RecipeConfiguration> _recipeDefinitions = new Dictionary<string, RecipeConfiguration>();
		private readonly TextFilterMatcher _textMatcher = new TextFilterMatcher();
		private readonly List<RecipeConfiguration> _starterRecipes = new List<RecipeConfiguration>();

		public RecipeConfiguration GetRecipeDefinition(string code) {
			RecipeConfiguration definition;
			if (this._recipeDefinitions.TryGetValue(code, out definition)) {
				return definition;
			}

			throw new ArgumentException("Unknown recipe: " + code);
		}

		/// <summary>
		/// Returns a new array, so callers can change it without touching the database; the order
		/// follows the dictionary's enumeration.
		/// </summary>
		public RecipeConfiguration[] GetAllRecipeDefinitions() {
			var configurations = new RecipeConfiguration[this._recipeDefinitions.Count];
			var entries = 0;
			foreach (var entry in this._recipeDefinitions) {
				configurations[entries++] = entry.Value;
			}
			return configurations;
		}

		public void Dispose() {
			this.Clear();
		}

		private void Clear() {
			foreach (var entry in this._recipeDefinitions) {
				entry.Value.Dispose();
			}
			this._recipeDefinitions.Clear();
			this._starterRecipes.Clear();
		}

		/// <summary>
		/// Categories and starter recipes are gathered only after every future has finished, so
		/// duplicate detection has run before anything is registered.
		/// </summary>
		public void Initialize(bool validate) {
			this.Clear();

			var items = GameContext.AssetBundleManager.FindByExtension(".recipe");

			var definitions = new List<Future<RecipeConfiguration>>();

			foreach (var item in items) {
				var fileCapture = item;
				definitions.Add(GameContext.Worker.Execute(() => {
					try {
						var blob = Core.BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);

						var configuration = new RecipeConfiguration(blob, fileCapture, validate);

						Blob.Deallocate(ref blob);

						return configuration;
					} catch (Exception e) {
						throw new Modding.ContentBuildException("Exception while parsing recipe file: ", fileCapture, e);
					}
				}));
			}

			foreach (var future in definitions) {
				GameContext.Worker.PumpWhileWaiting(future);
				var configuration = future.Result();
				if (this._recipeDefinitions.ContainsKey(configuration.Code)) {
					throw new Exception("Duplicate recipe with code: " + configuration.Code
						+ " files: " + configuration.Resource
						+ " and: " + this._recipeDefinitions[configuration.Code].Resource);
				}

				this._recipeDefinitions.Add(configuration.Code, configuration);
			}

			foreach (var entry in this._recipeDefinitions) {
				GameContext.CategoryDatabase.AddCategories(entry.Value.Categories);
			}

			foreach (var entry in this._recipeDefinitions) {
				if (entry.Value.Starter) {
					this._starterRecipes.Add(entry.Value);
				}
			}
		}

		/// <summary>
		/// The result of TryLearnRecipe is ignored.
		/// </summary>
		public void LearnAllStarterRecipes(RecipeBook targetBook) {
			foreach (var starter in this._starterRecipes) {
				targetBook.TryLearnRecipe(starter);
			}
		}

		/// <summary>
		/// Appends to outList one spawned recipe item for each recipe that passes every filter in
		/// turn: searchable (unless ignoreSearchable), in at least one filter category, unlocked
		/// when unlocksOnly is set, and matching the text filter. Empty category or text sets apply
		/// no restriction. The spawned item must also pass IncludeInFilter for buyableOnly and
		/// luckyBox.
		/// </summary>
		public void GetRecipesByFilter(List<Item> outList, HashSet<string> categoryFilter, HashSet<string> colorFilter, HashSet<string> textFilter,
			Translation.TranslationMapper catMap, bool ignoreSearchable, bool buyableOnly, bool unlocksOnly, bool luckyBox) {
			var langauge = ClientContext.LanguageDatabase;

			foreach (var entry in this._recipeDefinitions) {
				var recipe = entry.Value;
				if (!recipe.Searchable && !ignoreSearchable) {
					continue;
				}
				if (categoryFilter.Count > 0) {
					var addEntry = false;
					foreach (var cat in categoryFilter) {
						if (recipe.Categories.Contains(cat)) {
							addEntry = true;
							break;
						}
					}
					if (!addEntry) {
						continue;
					}
				}
				if (unlocksOnly && !ClientContext.UnlockDatabase.Contains(recipe.Code)) {
					continue;
				}
				if (textFilter.Count == 0 || this._textMatcher.Match(textFilter, recipe.Categories, catMap, recipe.GetTranslatedName(langauge))) {
					// A temporary spec naming the recipe is used only to spawn the item and is
					// deallocated straight after.
					var spec = BlobAllocator.Blob(true);
					spec.SetString("kind", "dornenor.item.Recipe");
					spec.SetString("recipe", recipe.Code);
					var item = GameContext.ItemDatabase.SpawnItem(spec, null);
					Blob.Deallocate(ref spec);
					if (!item.IncludeInFilter(buyableOnly, luckyBox)) {
						continue;
					}
					outList.Add(item);
				}
			}
		}
	}
}
