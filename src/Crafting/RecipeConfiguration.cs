/*
 * Builds one crafting recipe from a configuration blob. Ingredients and the result are spawned as
 * items through the item database, and each step is resolved to a reaction definition paired with
 * a quantity. Optional voxel icons and their collision boxes are loaded synchronously and scaled.
 * A component is created for each general builder whose key the blob contains, and an
 * ItemConfiguration is built from the finished recipe. The translation methods later format
 * templates chosen by the recipe type and grouping strings.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Dornenor.Translation;
using Dornenor.Voxel;

namespace Dornenor.Crafting {
	public sealed class RecipeConfiguration {
		public string Code { get; private set; }
		public string Resource { get; private set; }
		/// <summary>
		/// Each pair holds a reaction definition and how many times it applies; a step written as a
		/// plain string counts once.
		/// </summary>
		public Pair<ReactionDefinition, int>[] Steps { get; private set; }
		public ItemStack[] Ingredients { get; private set; }
		public Item Result { get; private set; }
		public int ResultCount { get; private set; }
		public RecipeType Type { get; private set; }
		public string Grouping { get; private set; }
		public Drawable Icon { get; private set; }
		public Drawable LearntIcon { get; private set; }
		public Drawable LearntIconCompact { get; private set; }
		public float IconScale { get; private set; }
		public Vector3F InHandRotation { get; private set; }
		public CollisionBoxF[] CollisionBoxes { get; private set; }
		public bool Starter { get; private set; }
		public bool Searchable { get; private set; }
		public HashSet<string> Categories { get; private set; }
		public Components Components { get; private set; }
		public int StackSizeLimit { get; private set; }
		public string DescriptionImage { get; private set; }
		public bool CanBeGifted { get; private set; }
		public int Priority { get; private set; }
		public ItemConfiguration ItemConfiguration { get; private set; }

		public RecipeConfiguration(Blob blob, string resource, bool validate) {
			this.Code = blob.GetString("code");
			this.Resource = resource;
			// Parsing ignores case; an unknown type name makes Enum.Parse throw, so the recipe
			// fails to load.
			this.Type = (RecipeType)Enum.Parse(typeof(RecipeType), blob.GetString("type"), true);
			this.Grouping = blob.GetString("grouping");
			var ingredients = blob.GetList("ingredients");
			this.Ingredients = new ItemStack[ingredients.Count];
			for (var i = 0; i < ingredients.Count; i++) {
				var inputItem = GameContext.ItemDatabase.SpawnItem(ingredients[i].Blob(), null);
				// Quantity defaults to 1 when the ingredient blob omits it.
				var inputCount = (int)ingredients[i].Blob().GetLong("quantity", 1L);
				if (inputItem == null) throw new Exception("Invalid CraftItem defined as ingredient for recipe: " + this.Code);
				this.Ingredients[i] = new ItemStack(inputItem, inputCount);
			}
			var steps = blob.GetList("steps");
			this.Steps = new Pair<ReactionDefinition, int>[steps.Count];
			for (var i = 0; i < steps.Count; i++) {
				// A step is either a blob with a reaction code and a quantity, which has no
				// default here, or a bare reaction code string.
				if (steps[i].Kind == BlobEntryKind.Blob) {
					var stepBlob = steps[i].Blob();
					this.Steps[i] = new Pair<ReactionDefinition, int>(GameContext.ReactionDatabase.GetReactionDefinition(stepBlob.GetString("reaction")), (int)stepBlob.GetLong("quantity"));
				} else this.Steps[i] = new Pair<ReactionDefinition, int>(GameContext.ReactionDatabase.GetReactionDefinition(steps[i].GetString()), 1);
			}
			// The result comes from result.item, and result.count defaults to 1; a result that
			// spawns as Item.NullItem aborts loading.
			var output = GameContext.ItemDatabase.SpawnItem(blob.GetBlob("result").GetBlob("item"), null);
			if (output == Item.NullItem) throw new Exception("Invalid Item defined as result for recipe: " + this.Code);
			this.Result = output;
			this.ResultCount = (int)blob.GetBlob("result").GetLong("count", 1L);
			// Recipes without a priority get int.MaxValue.
			this.Priority = (int)blob.GetLong("priority", int.MaxValue);
			// Icons and collision boxes are scaled by this factor, and compact icons are scaled
			// again by the compact factor.
			this.IconScale = 0.5f;
			// Without an icon entry, Icon, LearntIcon, LearntIconCompact and CollisionBoxes stay
			// null.
			if (blob.Contains("icon")) {
				this.Icon = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, blob.GetString("icon")).Scale(this.IconScale).CompressMatrix();
				this.CollisionBoxes = VoxelResourceLoader.FetchCollisionBoxesSync(GameContext.Resources, blob.GetString("icon"));
				CollisionBoxF.Scale(this.CollisionBoxes, this.IconScale);
				if (blob.Contains("learntIcon")) {
					this.LearntIcon = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, blob.GetString("learntIcon")).Scale(this.IconScale).CompressMatrix();
					// When a learnt icon is given, its collision boxes replace those just loaded
					// for the plain icon.
					this.CollisionBoxes = VoxelResourceLoader.FetchCollisionBoxesSync(GameContext.Resources, blob.GetString("learntIcon"));
					CollisionBoxF.Scale(this.CollisionBoxes, this.IconScale);
					this.LearntIconCompact = this.LearntIcon.Scale(Constants.CompactDrawableScalingFactor).CompressMatrix();
				} else {
					// Without a learnt icon, the plain icon serves both states and only the
					// compact copy is derived from it.
					this.LearntIcon = this.Icon;
					this.LearntIconCompact = this.Icon.Scale(Constants.CompactDrawableScalingFactor).CompressMatrix();
				}
			}
			this.Starter = blob.GetBool("starter", false);
			this.Searchable = blob.GetBool("searchable", true);
			Categories = new HashSet<string>();
			if (blob.Contains("categories")) {
				foreach (var category in blob.GetList("categories")) {
					Categories.Add(category.GetString());
				}
			}
			// The recipe category is always added after any listed ones, and the set drops
			// duplicates.
			Categories.Add("recipe");
			this.Components = new Components();
			foreach (var pair in GameContext.GeneralComponentBuilders) {
				Blob component;
				// Only builders whose key appears in the blob add a component, so a blob with none
				// of those keys leaves Components empty.
				if (blob.TryGetBlob(pair.Key, out component)) this.Components.SetTypeless(pair.Value.Instance(component));
			}
			this.InHandRotation = blob.GetBlob("inHandRotation").GetVector3F();
			this.StackSizeLimit = (int)blob.GetLong("stackSizeLimit", (long)Constants.DefaultRecipeStackSizeLimit);
			this.DescriptionImage = blob.GetString("descriptionImage", "");
			this.CanBeGifted = blob.GetBool("canBeGifted", true);
			// Built after every other property is set, since it receives this configuration.
			ItemConfiguration = new ItemConfiguration(this);
			if (!validate) return;
			var item = output;
			// With validation on, a result carrying a QuestItemComponent is rejected unless
			// careAboutQuestResults is set to false.
			if(blob.GetBool("careAboutQuestResults", true) && item.GetComponents().Contains<Dornenor.Items.ItemComponents.QuestItemComponent>())
			{
				throw new Exception("Reaction contains a result which is a quest item (" + item.GetItemCode() + "). Use \"careAboutQuestResults\" : false, if intended.");
			}
		}

		/// <summary>
		/// Components is nulled after disposal, so a second call does nothing.
		/// </summary>
		public void Dispose() {
			if (Components != null) {
				Components.Dispose();
				Components = null;
			}
		}

		/// <summary>
		/// The type template gets the result name as argument 0 and, as argument 1, the learned
		/// text plus a space when a player facade exists and has learnt this recipe, otherwise an
		/// empty string.
		/// </summary>
		public string GetTranslatedName(LanguageDatabase lang) {
			var resultName = this.Result.GetItemTranslation(lang);
			var resultTemplate = lang.GetTranslationString("dornenor.crafting.type." + this.Type);
			var learnt = false;
			if(ClientContext.PlayerFacade != null) 
				learnt = ClientContext.PlayerFacade.IsRecipeLearnt(this.Code);
			return string.Format(resultTemplate, resultName, learnt ? lang.GetTranslationString("Dornenor.Crafting.learned") + " " : "");
		}

		public string GetTranslatedDescription(LanguageDatabase lang) {
			var resultName = this.Result.GetItemTranslation(lang);
			// The description template for the type gets only the result name, as argument 0.
			var resultTemplate = lang.GetTranslationString("dornenor.crafting.type.desc." + this.Type);
			return string.Format(resultTemplate, resultName);
		}

		public string GetTranslatedGrouping(LanguageDatabase lang) {
			// A null grouping concatenates as an empty string, so the bare prefix key is looked
			// up.
			return lang.GetTranslationString("recipeBook.grouping."+this.Grouping);
		}
	}
}
