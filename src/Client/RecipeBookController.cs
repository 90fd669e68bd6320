/*
 * Drives the recipe book panel of a web overlay for the player's cooking or crafting recipes. The
 * constructor binds overlay callbacks by name. Show and UpdateGrouping both call CreateDataBlob,
 * which builds a blob of recipes filtered by grouping and search text, sends it as JSON through
 * "setUpRecipeData" and refills _displayedRecipes. Indices coming back from the overlay (viewed
 * recipe, active recipe) are positions in that list, so it must match the last data sent. Opening
 * happens in two phases: Show sets _open and asks the overlay to open, then the overlay's
 * "onShowRecipeBook" callback sets _active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Plukit.Base;
using Dornenor.Crafting;
using Dornenor.Items;
using Dornenor.Rendering;
using Dornenor.Translation;
using Dornenor.Utilities;

namespace Dornenor.Client {
	public class RecipeBookController {
		/// <summary>
		/// _open is set by Show before the overlay confirms, and _active only when the overlay
		/// calls back, so either flag alone keeps input captured and the game paused.
		/// </summary>
		private bool _open;
		private bool _active;
		private RecipeBookMode _mode;
		/// <summary>
		/// An empty string means no grouping filter in CreateDataBlob.
		/// </summary>
		private string _activeGrouping = "";
		private bool _viewPortResizedNotification;
		/// <summary>
		/// Cleared only by Reset, so the unlearnt-recipe prompt is shown at most once between
		/// resets.
		/// </summary>
		private bool _unlearntRecipePromptShown;
		private bool _checkedForRecipesSinceOpened;

		/// <summary>
		/// Recipes in the exact order sent to the overlay; overlay indices are looked up here.
		/// </summary>
		private readonly List<RecipeConfiguration> _displayedRecipes = new List<RecipeConfiguration>();

		/// <summary>
		/// Parallel to _translatedGroupings: filled only when CreateDataBlob builds groupings, and
		/// cleared again at its end.
		/// </summary>
		private readonly List<string> _groupings = new List<string>();
		private readonly List<string> _translatedGroupings = new List<string>();

		/// <summary>
		/// Lowercased words typed in the search box; empty means no text filtering.
		/// </summary>
		private readonly HashSet<string> _textFilter = new HashSet<string>();
		private readonly HashSet<string> _categoryFilter = new HashSet<string>();
		private readonly TextFilterMatcher _textMatcher = new TextFilterMatcher();

		private Item _activeRecipeProduct = Item.NullItem;
		/// <summary>
		/// Stays 1 when no recipe is viewed.
		/// </summary>
		private int _activeRecipeProductCount = 1;
		private Vector2F _activeRecipeProductOffset = Vector2F.Zero;
		private bool _textFilterSelected;

		public enum RecipeBookMode {
			Cooking,
			Crafting
		}

		public void NotifyViewPortResized() {
			_viewPortResizedNotification = true;
		}

		public Vector2F ActiveRecipeProductOffset() {
			return _activeRecipeProductOffset;
		}

		private void SetTextFilterSelected(string args) {
			// bool.Parse accepts only "true" or "false" (any case) and throws on anything else.
			_textFilterSelected = bool.Parse(args);
		}

		public bool IsTextFilterFocused() {
			return _textFilterSelected;
		}

		public RecipeBookController() {
			Bind();
		}

		public bool CaptureInput() {
			return _open || _active;
		}

		public bool PauseGame() {
			return _open || _active;
		}

		private void Bind() {
			var overlay = ClientContext.WebOverlayRenderer;
			overlay.Bind("onHideRecipeBook", OnHide);
			overlay.Bind("onShowRecipeBook", OnShow);
			overlay.Bind("hideAll_RecipeBook", HideAll);
			overlay.Bind("updateRecipeBookGrouping", UpdateGrouping);
			overlay.Bind("setActiveRecipe", OnSetActiveRecipe);
			overlay.Bind("setRecipeBookFilterSelected", SetTextFilterSelected);
			overlay.Bind("recipeBookFilterTextUpdate", OnTextUpdate);
			overlay.Bind("setViewedRecipe", SetViewedRecipe);
			overlay.Bind("setPreviewOffset", SetPreviewOffset);
		}

		public Item GetActiveRecipeProduct() {
			return _activeRecipeProduct;
		}

		public int GetActiveRecipeProductCount() {
			return _activeRecipeProductCount;
		}

		private void SetPreviewOffset(string args) {
			// x and y arrive as integers in JSON and become the float offset; the blob is returned
			// to the allocator afterwards.
			var blob = BlobAllocator.Blob(true);
			blob.ReadJson(args);
			var x = blob.GetLong("x");
			var y = blob.GetLong("y");
			_activeRecipeProductOffset = new Vector2F(x, y);
			Blob.Deallocate(ref blob);
		}

		private void SetViewedRecipe(string args) {
			// int.Parse throws on non-numeric input; an out-of-range index such as -1 clears the
			// preview to NullItem with count 1.
			var index = int.Parse(args);

			if (index < 0 || index >= _displayedRecipes.Count) {
				_activeRecipeProduct = Item.NullItem;
				_activeRecipeProductCount = 1;
			}
			else {
				var recipe = _displayedRecipes[index];

				_activeRecipeProduct = recipe.Result;
				_activeRecipeProductCount = recipe.ResultCount;
			}
		}

		private void OnTextUpdate(string args) {
			var blob = BlobAllocator.Blob(true);
			blob.ReadJson(args);
			_textFilter.Clear();
			// Example: "  Iron  Sword\t" gives {"iron", "sword"}; the set drops repeated words,
			// and whitespace-only text leaves the filter empty.
			_textFilter.AddAll(blob.GetString("text").Trim().ToLowerInvariant().Split(new[] { " ", "\t" }, StringSplitOptions.RemoveEmptyEntries));
			Blob.Deallocate(ref blob);

			// Rebuilds the list under the current grouping so the new filter takes effect.
			UpdateGrouping(_activeGrouping);
		}

		private void OnSetActiveRecipe(string index) {
			var i = int.Parse(index);
			// Indices outside the displayed list are ignored.
			if (_displayedRecipes.Count <= i || i < 0)
				return;
			var rec = _displayedRecipes[i];

			var activeRecipe = ClientContext.OverlayController.ActiveRecipe;

			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", "setActiveRecipe");
			// Clicking the already active recipe toggles it off; the change is sent as a command
			// rather than applied here.
			if (activeRecipe.ActiveRecipe != null && activeRecipe.ActiveRecipe.Code.Equals(rec.Code))
				blob.SetBool("remove", true);
			else
				blob.SetString("code", rec.Code);
			ClientContext.OverlayController.AddCommand(blob);
		}

		/// <summary>
		/// Applies the change directly to the active-recipe controller, then tells the overlay
		/// which displayed index to highlight, or -1 when the recipe is null or not listed.
		/// </summary>
		public void SetActiveRecipe(RecipeConfiguration recipe, int? index = null) {
			var activeRecipe = ClientContext.OverlayController.ActiveRecipe;

			// Nothing to clear and nothing to set, so no overlay call is made.
			if (activeRecipe.ActiveRecipe == null && recipe == null) return;

			if (activeRecipe.ActiveRecipe != null && recipe == null)
				activeRecipe.RemoveActiveRecipe();
			else {
				// Same code already active: returns before notifying the overlay.
				if (activeRecipe.ActiveRecipe != null && activeRecipe.ActiveRecipe.Code.Equals(recipe.Code)) return;

				activeRecipe.SetActiveRecipe(recipe);
			}

			var ind = -1;

			if (recipe != null) {
				// A supplied index is used as given; otherwise the displayed list is searched by
				// code.
				if (index != null)
					ind = index.Value;
				else {
					for (var i = 0; i < _displayedRecipes.Count; i++) {
						if (_displayedRecipes[i].Code.Equals(recipe.Code)) {
							ind = i;
							break;
						}
					}
				}
			}

			ClientContext.WebOverlayRenderer.Call("updateRecipeBookActiveRecipe", IntegerStrings.ToString(ind));
		}

		private void UpdateGrouping(string args) {
			var overlay = ClientContext.WebOverlayRenderer;
			// args becomes the grouping filter; "" shows all groups. False is passed below so the
			// grouping list is not re-sent.
			_activeGrouping = args;
			var blob = BlobAllocator.Blob(true);
			CreateDataBlob(blob, _mode, false);
			overlay.Call("setUpRecipeData", blob.ToString());
			Blob.Deallocate(ref blob);

			var activeRecipe = ClientContext.OverlayController.ActiveRecipe.ActiveRecipe;
			// Rebuilding can move the active recipe, so its new index is sent to be highlighted
			// again.
			var index = activeRecipe != null ? _displayedRecipes.FindIndex(x => x.Code.Equals(activeRecipe.Code)) : -1;
			if (index >= 0)
				ClientContext.WebOverlayRenderer.Call("updateRecipeBookActiveRecipe", IntegerStrings.ToString(index));
		}

		private void HideAll(string obj) {
			Hide(true);
		}

		private void OnShow(string arg) {
			_active = true;
		}

		public bool IsOpen() {
			return _open;
		}

		public void Show() {
			Show(_mode, false);
		}

		public void Show(RecipeBookMode mode, bool switchingMode) {
			// Already open in this mode does nothing; opening in another mode while open rebuilds
			// the data.
			if (_open && _mode == mode) return;

			// Each open starts with no grouping or text filter.
			_activeGrouping = "";
			_textFilter.Clear();

			var overlay = ClientContext.WebOverlayRenderer;
			var blob = BlobAllocator.Blob(true);
			// True so the overlay also receives the grouping list for this mode.
			CreateDataBlob(blob, mode, true);
			overlay.Call("setUpRecipeData", blob.ToString());
			Blob.Deallocate(ref blob);

			var activeRecipe = ClientContext.OverlayController.ActiveRecipe.ActiveRecipe;
			var index = activeRecipe != null ? _displayedRecipes.FindIndex(x => x.Code.Equals(activeRecipe.Code)) : -1;
			if (index >= 0)
				ClientContext.WebOverlayRenderer.Call("updateRecipeBookActiveRecipe", IntegerStrings.ToString(index));

			// _mode is set only after the data is built, since CreateDataBlob works from the mode
			// argument.
			_mode = mode;
			_open = true;

			overlay.Call("openRecipeBook", mode.ToString(), switchingMode.ToString());
		}

		public void Update() {
			var overlay = ClientContext.WebOverlayRenderer;
			// Any number of resizes between two Update calls produce a single overlay call.
			if (_viewPortResizedNotification) {
				_viewPortResizedNotification = false;
				overlay.Call("updateRecipeBookPreviewOffset");
			}
		}

		/// <summary>
		/// Writes each shown recipe under keys "0" to "count-1", then "count", an optional
		/// "noRecipes" message, the grouping lists when requested, and two label texts. Keys match
		/// the positions in _displayedRecipes.
		/// </summary>
		private void CreateDataBlob(Blob blob, RecipeBookMode mode, bool updateGroupings) {
			var count = 0;
			List<RecipeConfiguration> displayedRecipes;

			if (mode == RecipeBookMode.Cooking)
				displayedRecipes = ClientContext.PlayerFacade.CookingRecipes;
			else if (mode == RecipeBookMode.Crafting)
				displayedRecipes = ClientContext.PlayerFacade.CraftingRecipes;
			else
				throw new Exception("No such recipe book mode: " + mode);

			// Null means player data is not loaded yet; under a debugger this throws, otherwise an
			// empty list yields count 0 and the noRecipes text.
			if (displayedRecipes == null) {
				if (Debugger.IsAttached)
					throw new Exception();

				Logger.WriteLine("Recipe book openend before player data was ready.");
				displayedRecipes = new List<RecipeConfiguration>();
			}

			_displayedRecipes.Clear();

			var lang = ClientContext.LanguageDatabase;

			// Sorts in place by Priority ascending, ties broken by translated result name.
			displayedRecipes.Sort((a, b) => {
				var cmp = a.Priority.CompareTo(b.Priority);

				return cmp != 0 ? cmp : a.Result.GetItemTranslation(lang).CompareTo(b.Result.GetItemTranslation(lang));
			});

			var translationMapper = ClientContext.LanguageDatabase.GetCategoryTranslationMapper();

			var controller = ClientContext.OverlayController.ActiveRecipe;

			// Swaps the active recipe into position 0; the recipe previously first takes its old
			// place, e.g. [A,B,C,D] with C active becomes [C,B,A,D].
			if (controller.ActiveRecipe != null) {
				var index = controller.ActiveRecipe;
				if (displayedRecipes.Contains(index)) {
					var pos = displayedRecipes.IndexOf(index);
					var prev = displayedRecipes[0];
					displayedRecipes[0] = displayedRecipes[pos];
					displayedRecipes[pos] = prev;
				}
			}

			foreach (var rec in displayedRecipes) {
				var grouping = rec.Grouping;

				if (updateGroupings)
					if (!_groupings.Contains(grouping)) {
						_groupings.Add(grouping);
						_translatedGroupings.Add(rec.GetTranslatedGrouping(lang));
					}

				// The active recipe bypasses both filters, so it stays listed whatever the
				// grouping or search text.
				if (rec != controller.ActiveRecipe) {
					if (_activeGrouping != "")
						if (grouping != _activeGrouping)
							continue;

					if (_textFilter.Count > 0)
						if (!_textMatcher.Match(_textFilter, _categoryFilter, translationMapper, rec.GetTranslatedName(lang)))
							continue;
				}

				_displayedRecipes.Add(rec);

				// Child blobs are keyed by a running count of shown recipes, not by position in
				// the source list.
				var recipeBlob = blob.FetchBlob(IntegerStrings.ToString(count++));

				var resultCount = rec.ResultCount;

				string prependResult;

				// Example: ResultCount 3 for Bread gives "3x Bread".
				if (resultCount > 1)
					prependResult = resultCount + "x " + rec.Result.GetItemTranslation(lang);
				else
					prependResult = rec.Result.GetItemTranslation(lang);

				recipeBlob.SetString("name", prependResult);
				recipeBlob.SetString("resultKind", rec.GetTranslatedGrouping(lang));
				recipeBlob.SetString("description", rec.Result.GetItemDescription(lang));
				var translatedIngredients = recipeBlob.FetchList("ingredients");
				for (var i = 0; i < rec.Ingredients.Length; i++) {
					var newIngredient = BlobAllocator.ListEntry();
					var s = rec.Ingredients[i].Item.GetItemTranslation(lang);
					// Counts above 1 use the translated multiples pattern with the count and name
					// as arguments 0 and 1.
					if (rec.Ingredients[i].Count > 1)
						newIngredient.SetString(string.Format(ClientContext.LanguageDatabase.GetTranslationString("crafting.action.task.multiples"), rec.Ingredients[i].Count, s));
					else
						newIngredient.SetString(s);
					translatedIngredients.Add(newIngredient);
				}

				var translatedSteps = recipeBlob.FetchList("steps");
				for (var i = 0; i < rec.Steps.Length; i++) {
					var emptyEntry = BlobAllocator.ListEntry();
					var b = emptyEntry.Blob();
					// Steps with an empty RecipeStep are skipped and never added to the list.
					if (rec.Steps[i].A.RecipeStep.IsNullOrEmpty()) continue;
					string keyword;
					var action = BuildActionString(rec.Steps[i].A, out keyword);
					b.SetString("action", keyword);

					// B above 1 wraps the action in the makeMultiple pattern with B as the repeat
					// count.
					if (rec.Steps[i].B > 1)
						b.SetString("task", string.Format(lang.GetTranslationString("crafting.action.task.makeMultiple"), action, rec.Steps[i].B));
					else
						b.SetString("task", action);
					string icon;
					// Icon is set only when the reaction database has one for this keyword.
					if (GameContext.ReactionDatabase.TryGetKeywordIcon(rec.Steps[i].A.RecipeStep, out icon)) {
						b.SetString("icon", icon);
					}
					translatedSteps.Add(emptyEntry);
				}
			}

			blob.SetLong("count", count);

			if (count <= 0) blob.SetString("noRecipes", ClientContext.LanguageDatabase.GetTranslationString("recipeBook.noRecipes"));

			// Only "groupings" carries a count; "translatedGroupings" shares its keys.
			if (updateGroupings) {
				var grpBlob = blob.FetchBlob("groupings");
				var transBlob = blob.FetchBlob("translatedGroupings");
				for (var i = 0; i < _groupings.Count; i++) {
					grpBlob.SetString(IntegerStrings.ToString(i), _groupings[i]);
					transBlob.SetString(IntegerStrings.ToString(i), _translatedGroupings[i]);
				}

				grpBlob.SetLong("count", _groupings.Count);
				_groupings.Clear();
				_translatedGroupings.Clear();
			}

			blob.SetString("refineText", lang.GetTranslationString("dornenor.recipeBook.refine"));
			blob.SetString("searchText", lang.GetTranslationString("dornenor.recipeBook.search"));
		}

		/// <summary>
		/// Returns the task sentence with "##keyword##" left as a placeholder, and gives the
		/// translated keyword through action, so the two are stored separately.
		/// </summary>
		public string BuildActionString(ReactionDefinition reaction, out string action) {
			action = ClientContext.LanguageDatabase.GetTranslationString("crafting.action.keyword." + reaction.RecipeStep);

			// item:
			// {"code=code of item", "quantity=1"}
			// item type with multiple items
			// {S:item {"contains": [{"code=code of item", "quantity=1"}]}}
			// tile:
			// {"tile=id of tile", "quantity=1"}

			var items = new List<KeyValuePair<string, int>>();

			// A reagent with a "contains" list expands into one entry per contained item with its
			// own quantity (default 1), and the reagent's Quantity is not used. Otherwise the
			// reagent's code, or its tile when code is empty, is paired with the reagent's
			// Quantity.
			for (var i = 0; i < reaction.Reagents.Count; i++) {
				var blob = reaction.Reagents[i].ItemBlob;

				// if item contains other items
				if (blob.Contains("contains")) {
					var contains = blob.GetList("contains");
					for (var j = 0; j < contains.Count; j++) {
						var id = contains[j].Blob().GetString("code", "");
						if (id.IsNullOrEmpty()) id = contains[j].Blob().GetString("tile");
						var n = (int)contains[j].Blob().GetLong("quantity", 1);
						items.Add(new KeyValuePair<string, int>(id, n));
					}
				}
				else {
					var id = blob.GetString("code", "");
					if (id.IsNullOrEmpty()) id = blob.GetString("tile");
					items.Add(new KeyValuePair<string, int>(id, reaction.Reagents[i].Quantity));
				}
			}

			// No items gives just the placeholder; one uses oneItem; two uses multiItem.
			switch (items.Count) {
			case 0:
				return "##keyword##";
			case 1: {
					var item = ClientContext.LanguageDatabase.GetTranslationString(items[0].Key + ".name");
					if (items[0].Value > 1)
						item = string.Format(ClientContext.LanguageDatabase.GetTranslationString("crafting.action.task.multiples"), items[0].Value, item);
					return string.Format(ClientContext.LanguageDatabase.GetTranslationString("crafting.action.task.oneItem"),
						"##keyword##", item);
				}
			case 2: {
					var item = ClientContext.LanguageDatabase.GetTranslationString(items[0].Key + ".name");
					if (items[0].Value > 1)
						item = string.Format(ClientContext.LanguageDatabase.GetTranslationString("crafting.action.task.multiples"), items[0].Value, item);
					var item2 = ClientContext.LanguageDatabase.GetTranslationString(items[1].Key + ".name");
					if (items[1].Value > 1)
						item2 = string.Format(ClientContext.LanguageDatabase.GetTranslationString("crafting.action.task.multiples"), items[1].Value, item2);
					return string.Format(ClientContext.LanguageDatabase.GetTranslationString("crafting.action.task.multiItem"),
						"##keyword##", item, item2);
				}
			}

			// Three or more: every item except the last is folded in with listedItems, and the
			// last is joined with multiItem. E.g. [a,b,c] gives multiItem(keyword,
			// listedItems(a,b), c).
			var first = ClientContext.LanguageDatabase.GetTranslationString(items[0].Key + ".name");
			if (items[0].Value > 1)
				first = String.Format(ClientContext.LanguageDatabase.GetTranslationString("crafting.action.task.multiples"), items[0].Value, first);
			for (var i = 1; i < items.Count - 1; i++) {
				var item = ClientContext.LanguageDatabase.GetTranslationString(items[i].Key + ".name");
				if (items[i].Value > 1)
					item = String.Format(ClientContext.LanguageDatabase.GetTranslationString("crafting.action.task.multiples"), items[i].Value, item);
				first = String.Format(ClientContext.LanguageDatabase.GetTranslationString("crafting.action.task.listedItems"), first, item);
			}
			var second = ClientContext.LanguageDatabase.GetTranslationString(items[items.Count - 1].Key + ".name");
			if (items[items.Count - 1].Value > 1)
				second = String.Format(ClientContext.LanguageDatabase.GetTranslationString("crafting.action.task.multiples"), items[items.Count - 1].Value, second);
			return string.Format(ClientContext.LanguageDatabase.GetTranslationString("crafting.action.task.multiItem"),
				"##keyword##", first, second);
		}

		public void Hide(bool leaving) {
			// Only _open is cleared here; _active stays set until the overlay calls back
			// onHideRecipeBook.
			if (!_open) return;

			_open = false;

			var overlay = ClientContext.WebOverlayRenderer;
			overlay.Call("closeRecipeBook", leaving.ToString());
		}

		private void OnHide(string arg) {
			// Hide callbacks are ignored unless the overlay had confirmed showing.
			if (!_active) return;

			_open = false;
			_active = false;

			// _unlearntRecipePromptShown still blocks the prompt until Reset.
			_checkedForRecipesSinceOpened = false;
		}

		public void Refresh() {
			// Captured before Reset clears it; Show then rebuilds in the stored mode because _open
			// is false.
			var open = _open;

			Reset();

			if (open) Show();
		}

		public void Reset() {
			_open = false;
			_active = false;
			_unlearntRecipePromptShown = false;
		}

		public void CheckForUnlearntRecipes() {
			// Both flags are set together when the prompt appears.
			if (_unlearntRecipePromptShown || _checkedForRecipesSinceOpened) return;
			if (!ClientContext.PlayerFacade.HasUnlearntRecipesInInventory()) return;
			ClientContext.OverlayController.UnlearntRecipesPromptController.Show();
			_unlearntRecipePromptShown = true;
			_checkedForRecipesSinceOpened = true;
		}
	}
}
