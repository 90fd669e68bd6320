/*
 * Loads every ".reaction" asset in parallel on the worker, turns each into a ReactionDefinition
 * and indexes them by code, rejecting duplicate codes. It also collects keyword-to-icon pairs from
 * ".craftingImage" assets. Each definition clones the item spec blobs it keeps, so the source blob
 * can be deallocated right after parsing, and Dispose must later release those clones. Reactions
 * with at least one tool are item crafts and are found by tool matching. Reactions without tools
 * are dock crafts and are found by matching their RecipeStep to a dock's crafting keyword.
 * Initialize clears any earlier state first, so it can be called again.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Annotations;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Docks;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Modding;
using Dornenor.TileStates;
using Dornenor.TileStates.Docks;

namespace Dornenor.Crafting {
	/// <summary>
	/// One item line of a reaction. The constructor clones the spec blob so the entry stays valid
	/// after the caller's blob is deallocated, and Dispose releases that clone.
	/// </summary>
	public struct ReactionItemEntry {
		public Blob ItemBlob;
		public int Quantity;

		public bool GivesColour;

		public ReactionItemEntry(Blob item, int quantity, bool givesColour) {
			this.ItemBlob = item.Clone();
			this.Quantity = quantity;
			this.GivesColour = givesColour;
		}

		public void Dispose() {
			Blob.Deallocate(ref this.ItemBlob);
		}
	}

	/// <summary>
	/// One result line of a reaction. RandomMinMax holds meaningful values only when RandomQuantity
	/// is true; otherwise it is the default (0, 0) pair. ReactionTreasure is an empty string when
	/// the result names no treasure.
	/// </summary>
	public struct ReactionResultItemEntry {
		public Blob ItemBlob;
		public int Quantity;
		public KeyValuePair<int, int> RandomMinMax;
		public bool RandomQuantity;
		public String ReactionTreasure;
		public ReactionResultItemEntry(Blob item, int quantity, KeyValuePair<int, int> randomMinMax, bool randomQuantity, String reactionTreasure) {
			this.ItemBlob = item.Clone();
			this.Quantity = quantity;
			this.RandomMinMax = randomMinMax;
			this.RandomQuantity = randomQuantity;
			this.ReactionTreasure = reactionTreasure;
		}

		public void Dispose() {
			Blob.Deallocate(ref this.ItemBlob);
		}
	}

	/// <summary>
	/// Parsed form of one reaction file. Every property has a private setter and is fixed by the
	/// constructor, except the public CraftAnimation field.
	/// </summary>
	public sealed class ReactionDefinition {
		public string Code {
			get;
			private set;
		}

		public string Resource {
			get;
			private set;
		}

		public bool IsItemCraft {
			get;
			private set;
		}

		public bool DeprecatedChainCraft {
			get;
			private set;
		}

		[CanBeNull]
		public long? CraftDuration {
			get;
			private set;
		}

		[CanBeNull]
		public string EffectTrigger {
			get;
			private set;
		}

		[CanBeNull]
		public string TriggerDockAction {
			get;
			private set;
		}

		[CanBeNull]
		public string DisplayNotification {
			get;
			private set;
		}

		[CanBeNull]
		public string TriggerDockActionOnCompletion {
			get;
			private set;
		}

		[CanBeNull]
		public string Effect {
			get;
			private set;
		}

		public string RecipeStep {
			get;
			private set;
		}

		[CanBeNull]
		public List<ReactionItemEntry> Tools {
			get;
			private set;
		}

		[CanBeNull]
		public List<ReactionItemEntry> Requirements {
			get;
			private set;
		}

		[CanBeNull]
		public List<ReactionItemEntry> Reagents {
			get;
			private set;
		}

		[CanBeNull]
		public List<ReactionResultItemEntry> Results {
			get;
			private set;
		}

		[CanBeNull]
		public List<ReactionItemEntry> Give {
			get;
			private set;
		}

		public bool ConsumeTool {
			get;
			private set;
		}

		public bool AnyTool {
			get;
			private set;
		}

		public bool Hidden {
			get;
			private set;
		}

		public bool TriggerDurationCraftManually {
			get;
			private set;
		}

		public bool Automated {
			get;
			private set;
		}

		public float AutomationDelay {
			get;
			private set;
		}

		public string InteractVerb {
			get;
			private set;
		}

		public string ProcessDrawable {
			get;
			private set;
		}

		public CraftAnimationDefinition CraftAnimation = null;

		public string SetsGlobal {
			get;
			private set;
		}

		public bool SetsGlobalValue {
			get;
			private set;
		}

		/// <summary>
		/// The five item lists are always created here, so they are never null even though they are
		/// marked CanBeNull. With validate set, bad data throws; without it, the constructor falls
		/// back to a usable value or skips the check.
		/// </summary>
		public ReactionDefinition(Blob blob, bool validate, string resource) {
			this.Tools = new List<ReactionItemEntry>();
			this.Requirements = new List<ReactionItemEntry>();
			this.Reagents = new List<ReactionItemEntry>();
			this.Results = new List<ReactionResultItemEntry>();
			this.Give = new List<ReactionItemEntry>();

			this.Resource = resource;

			// "code" and "recipeStep" are read without a default, so the file must supply them.
			this.Code = blob.GetString("code");
			this.Effect = blob.GetString("effect", "");
			if (!this.Effect.IsNullOrEmpty()) GameContext.EffectDatabase.CheckEffect(this.Effect);
			this.ConsumeTool = blob.GetBool("consumeTool", false);
			this.AnyTool = blob.GetBool("anyTool", false);
			this.Hidden = blob.GetBool("hidden", false);
			this.TriggerDurationCraftManually = blob.GetBool("triggerDurationCraftManually", false);
			this.Automated = blob.GetBool("automated", false);
			this.AutomationDelay = (float)blob.GetDouble("automationDelay", 0);
			this.DeprecatedChainCraft = blob.GetBool("deprecatedChainCraft", false);

			// A non-positive duration is rejected when validating; otherwise it becomes null. For
			// example, "duration": 0 with validate false leaves the reaction with no duration at
			// all.
			if (blob.Contains("duration")) {
				this.CraftDuration = blob.GetLong("duration");
				if (this.CraftDuration <= 0) {
					if (validate) {
						throw new Exception("CraftDuration must be greater than 0 if defined.");
					}
					this.CraftDuration = null;
				}
			}
			// A manually triggered duration craft cannot run without a duration, so outside
			// validation it gets Constants.DefaultReactionDuration.
			if (this.TriggerDurationCraftManually && this.CraftDuration == null) {
				if (validate) {
					throw new Exception("A duration is required if craft is a manually triggered duration craft.");
				}
				this.CraftDuration = Core.Constants.DefaultReactionDuration;
			}

			// The animation is built from the craft duration, so a "craftAnimation" block on a
			// reaction that has no duration is ignored.
			if (blob.Contains("craftAnimation") && this.CraftDuration != null) {
				this.CraftAnimation = new CraftAnimationDefinition(blob.GetBlob("craftAnimation"), this.CraftDuration.Value);
			}

			this.EffectTrigger = blob.GetString("effectTrigger", "");
			if (!this.EffectTrigger.IsNullOrEmpty()) GameContext.EffectDatabase.CheckEffect(this.EffectTrigger);
			this.TriggerDockAction = blob.GetString("triggerDockAction", "");
			this.TriggerDockActionOnCompletion = blob.GetString("triggerDockActionOnCompletion", "");
			this.DisplayNotification = blob.GetString("displayNotification", "");
			this.RecipeStep = blob.GetString("recipeStep");
			this.InteractVerb = blob.GetString("interactVerb", Core.Constants.ControlHintVerbInteract);
			this.ProcessDrawable = blob.GetString("processDrawable", "");
			this.SetsGlobal = blob.GetString("setsGlobal", "");
			// SetsGlobalValue is read, with no default, only when a global name is given;
			// otherwise it stays false.
			if (!String.IsNullOrEmpty(this.SetsGlobal)) this.SetsGlobalValue = blob.GetBool("setsGlobalValue");

			// "quantity" (default 1) and "givesColour" are read and then removed from the entry
			// blob, so the stored spec holds only the item fields used for matching and spawning.
			// The requirements and reagents loops below follow the same steps.
			if (blob.Contains("tools")) {
				foreach (var entry in blob.FetchList("tools")) {
					var itemblob = entry.Blob();
					var quantity = (int)itemblob.GetLong("quantity", 1);
					itemblob.Delete("quantity");
					var givesColour = itemblob.GetBool("givesColour", false);
					itemblob.Delete("givesColour");
					this.Tools.Add(new ReactionItemEntry(itemblob, quantity, givesColour));
					if (validate) {
						// Validation spawns the spec through the item database; getting
						// Item.NullItem back means the spec does not resolve to an item.
						var item = GameContext.ItemDatabase.SpawnItem(itemblob, null);
						if (item == Item.NullItem) {
							throw new Exception("Invalid tool in reaction: " + this.Code);
						}
					}
				}
			}
			if (blob.Contains("requirements")) {
				foreach (var entry in blob.FetchList("requirements")) {
					var itemblob = entry.Blob();
					var quantity = (int)itemblob.GetLong("quantity", 1);
					itemblob.Delete("quantity");
					var givesColour = itemblob.GetBool("givesColour", false);
					itemblob.Delete("givesColour");
					this.Requirements.Add(new ReactionItemEntry(itemblob, quantity, givesColour));
					if (validate) {
						var item = GameContext.ItemDatabase.SpawnItem(itemblob, null);
						if (item == Item.NullItem) {
							throw new Exception("Invalid requirement in reaction: " + this.Code);
						}
					}
				}
			}
			if (blob.Contains("reagents")) {
				foreach (var entry in blob.FetchList("reagents")) {
					var itemblob = entry.Blob();
					var quantity = (int)itemblob.GetLong("quantity", 1);
					itemblob.Delete("quantity");
					var givesColour = itemblob.GetBool("givesColour", false);
					itemblob.Delete("givesColour");
					this.Reagents.Add(new ReactionItemEntry(itemblob, quantity, givesColour));
					if (validate) {
						var item = GameContext.ItemDatabase.SpawnItem(itemblob, null);
						if (item == Item.NullItem) {
							throw new Exception("Invalid reagent in reaction: " + this.Code);
						}
					}
				}
			}
			if (blob.Contains("results")) {
				// Defaults to true, so a result that is a quest item fails validation unless the
				// file opts out.
				var careAboutQuest = blob.GetBool("careAboutQuestResults", true);
				foreach (var entry in blob.FetchList("results")) {
					var itemblob = entry.Blob();
					var quantity = (int)itemblob.GetLong("quantity", 1);
					itemblob.Delete("quantity");

					// An entry such as "randomQuantity": { "minInclusive": 1, "maxInclusive": 3 }
					// yields the pair (1, 3). Both bounds are read without defaults.
					var randomQuantity = itemblob.Contains("randomQuantity");
					var randomMinMax = new KeyValuePair<int, int>();
					if (randomQuantity) {
						var random = itemblob.GetBlob("randomQuantity");
						randomMinMax = new KeyValuePair<int, int>(
							(int)random.GetLong("minInclusive"),
							(int)random.GetLong("maxInclusive")
						);
					}
					// The key is deleted whether or not it was present, so the stored spec never
					// carries it.
					itemblob.Delete("randomQuantity");

					var reactionTreasure = itemblob.GetString("reactionTreasure", "");
					itemblob.Delete("reactionTreasure");

					this.Results.Add(new ReactionResultItemEntry(itemblob, quantity, randomMinMax, randomQuantity, reactionTreasure));

					if (validate) {
						// Results that name a reactionTreasure are not spawned here, so neither
						// the item check nor the quest check applies to them.
						if (reactionTreasure.IsNullOrEmpty()) {
							var item = GameContext.ItemDatabase.SpawnItem(itemblob, null);
							if (item == Item.NullItem) {
								throw new Exception("Invalid result in reaction: " + this.Code);
							}
							if (careAboutQuest && item.GetComponents().Contains<QuestItemComponent>()) {
								throw new Exception("Reaction contains a result which is a quest item (" + item.GetItemCode() + "). Use \"careAboutQuestResults\" : false, if intended.");
							}
						}
					}
				}
			}

			if (blob.Contains("give")) {
				foreach (var entry in blob.FetchList("give")) {
					var itemblob = entry.Blob();
					var quantity = (int)itemblob.GetLong("quantity", 1);
					itemblob.Delete("quantity");
					// "givesColour" is neither read nor removed for give entries, so each Give
					// entry has GivesColour false.
					this.Give.Add(new ReactionItemEntry(itemblob, quantity, false));
					if (validate) {
						var item = GameContext.ItemDatabase.SpawnItem(itemblob, null);
						if (item == Item.NullItem) {
							throw new Exception("Invalid give item in reaction: " + this.Code);
						}
					}
				}
			}

			// This decides which query finds the reaction: GetToolReactionDefinitions takes only
			// item crafts, and the dock query takes only non-item crafts.
			if (this.Tools.Count > 0) {
				this.IsItemCraft = true;
			}
		}

		/// <summary>
		/// Returns true when the item matches any requirement or reagent spec. Tools, results and
		/// give entries are not checked, and Item.NullItem always gives false.
		/// </summary>
		public bool UsesItem(Item item) {
			if (item == Item.NullItem) {
				return false;
			}
			foreach (var requirement in this.Requirements) {
				if (item.MatchesSpecification(requirement.ItemBlob)) {
					return true;
				}
			}
			foreach (var reagent in this.Reagents) {
				if (item.MatchesSpecification(reagent.ItemBlob)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Releases every cloned spec blob in all five lists; the entries' blobs are not usable
		/// afterwards.
		/// </summary>
		public void Dispose() {
			foreach (var entry in this.Tools) {
				entry.Dispose();
			}
			foreach (var entry in this.Requirements) {
				entry.Dispose();
			}
			foreach (var entry in this.Reagents) {
				entry.Dispose();
			}
			foreach (var entry in this.Results) {
				entry.Dispose();
			}
			foreach (var entry in this.Give) {
				entry.Dispose();
			}
		}
	}

	public sealed class ReactionDatabase {
		/// <summary>
		/// Reactions by code, and crafting keyword to icon name.
		/// </summary>
		private readonly Dictionary<string, ReactionDefinition> _reactionDefinitions = new Dictionary<string, ReactionDefinition>();
		private readonly Dictionary<string, string> _keywordImages = new Dictionary<string, string>();

		/// <summary>
		/// The blob is deallocated as soon as the constructor returns, which works because the
		/// definition keeps only clones of its entry blobs.
		/// </summary>
		private static ReactionDefinition ParseReactions(string resource, bool validate) {
			var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, resource);

			var definition = new ReactionDefinition(blob, validate, resource);

			Blob.Deallocate(ref blob);

			return definition;
		}

		public void Dispose() {
			this.Clear();
		}

		private void Clear() {
			foreach (var reaction in this._reactionDefinitions) {
				reaction.Value.Dispose();
			}

			this._reactionDefinitions.Clear();
			this._keywordImages.Clear();
		}

		/// <summary>
		/// Order matters: Clear releases the old definitions, then icons and reactions are loaded,
		/// and only then can the process-drawable check look reactions up by dock keyword.
		/// </summary>
		public void Initialize(bool validate) {
			this.Clear();

			foreach (var imagePair in GameContext.Worker.Foreach(GameContext.AssetBundleManager.FindByExtension(".craftingImage"),
				(file) => {
					try {
						var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, file);

						var pair = new Pair<string, string>(blob.GetString("keyword"), blob.GetString("icon"));

						Blob.Deallocate(ref blob);

						return pair;
					} catch (Exception e) {
						throw new ContentBuildException("Exception while parsing crafting image file: ", file, e);
					}
				}, 0, true)) {
				// When two image files give the same keyword, the first pair returned by the
				// worker is kept and later ones are ignored.
				if (!this._keywordImages.ContainsKey(imagePair.A)) this._keywordImages.Add(imagePair.A, imagePair.B);
			}

			var items = GameContext.AssetBundleManager.FindByExtension(".reaction");

			var definitions = new List<Future<ReactionDefinition>>();

			foreach (var item in items) {
				// A per-iteration copy, so each queued lambda parses its own file and not the
				// loop's last value.
				var fileCapture = item;
				definitions.Add(GameContext.Worker.Execute(() => {
					try {
						return ParseReactions(fileCapture, validate);
					} catch (Exception e) {
						throw new ContentBuildException("Exception while parsing reaction file: ", fileCapture, e);
					}
				}));
			}

			// Futures are awaited in the order they were queued. A duplicate code throws and names
			// both source files.
			foreach (var future in definitions) {
				GameContext.Worker.PumpWhileWaiting(future);
				var definition = future.Result();
				if (this._reactionDefinitions.ContainsKey(definition.Code)) {
					throw new Exception("Duplicate code found for reaction: " + definition.Code + " files: " + definition.Resource + " and " + this._reactionDefinitions[definition.Code].Resource);
				}

				this._reactionDefinitions.Add(definition.Code, definition);
			}
			if (!validate) {
				return;
			}
			// Only when validating, each dock's craft reactions are checked so that any
			// ProcessDrawable they name exists on that dock. The list is reused and cleared for
			// each dock.
			var reactionDefinitions = new Lyst<ReactionDefinition>();
			foreach (var dock in GameContext.DockDatabase.GetDockDefinitions()) {
				reactionDefinitions.Clear();
				this.GetDockCraftReactionDefinitions(dock.CraftingKeyword, reactionDefinitions);
				foreach (var reactionDefinition in reactionDefinitions) {
					if (string.IsNullOrEmpty(reactionDefinition.ProcessDrawable)) continue;
					DockConfiguration.ProcessDrawable drawable;
					if (!dock.TryGetProcessDrawable(reactionDefinition.ProcessDrawable, out drawable)) {
						throw new Exception("Reaction " + reactionDefinition.Code + " has no such process drawable for " +
							dock.Code + ": " + reactionDefinition.ProcessDrawable);
					}
				}
			}
		}

		/// <summary>
		/// Throws on an unknown code instead of returning null.
		/// </summary>
		public ReactionDefinition GetReactionDefinition(string code) {
			ReactionDefinition definition;
			if (!this._reactionDefinitions.TryGetValue(code, out definition)) {
				throw new Exception("Missing reaction: " + code);
			}
			return definition;
		}

		/// <summary>
		/// Returns the live dictionary, not a copy, so changes made by callers alter the database.
		/// </summary>
		public Dictionary<string, ReactionDefinition> GetAllReactionDefinitions() {
			return _reactionDefinitions;
		}

		/// <summary>
		/// Appends, without clearing results, every visible item craft that this item can drive. An
		/// AnyTool reaction accepts any item. Otherwise the break stops at the first matching tool,
		/// so a reaction is added at most once.
		/// </summary>
		public void GetToolReactionDefinitions(CraftItem item, Lyst<ReactionDefinition> results) {
			foreach (var definition in this._reactionDefinitions) {
				if (!definition.Value.Hidden && definition.Value.IsItemCraft) {
					if (definition.Value.AnyTool) {
						results.Add(definition.Value);
					} else {
						foreach (var tool in definition.Value.Tools) {
							if (item.MatchesSpecification(tool.ItemBlob)) {
								results.Add(definition.Value);
								break;
							}
						}
					}
				}
			}

		}

		public void GetDockCraftReactionDefinitions(DockTileStateEntityLogic dock, Lyst<ReactionDefinition> results) {
			var craftingType = dock.GetTileConfig().DockDefinition.CraftingKeyword;
			this.GetDockCraftReactionDefinitions(craftingType, results);
		}

		/// <summary>
		/// An empty or null keyword finds nothing. Otherwise it collects visible non-item crafts
		/// whose RecipeStep equals the keyword exactly, appending to results.
		/// </summary>
		private void GetDockCraftReactionDefinitions(string craftingType, Lyst<ReactionDefinition> results) {
			if (craftingType.IsNullOrEmpty()) {
				return;
			}
			foreach (var definition in this._reactionDefinitions) {
				if (!definition.Value.Hidden && !definition.Value.IsItemCraft && definition.Value.RecipeStep == craftingType) {
					results.Add(definition.Value);
				}
			}
		}

		public bool TryGetKeywordIcon(string keyword, out string icon) {
			return this._keywordImages.TryGetValue(keyword, out icon);
		}
	}
}
