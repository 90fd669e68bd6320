/*
 * An item that stands for a recipe. The recipe is found by the code stored under "recipe" and
 * supplies the item's code, configuration, name and description. A main click by an entity with
 * player logic tries to teach the recipe. Success shows a learnt notification and consumes one of
 * the active inventory item. If the recipe is already known, a known notification is shown, and
 * the item is still consumed only when its configuration has a quest component.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Crafting;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Tiles;
using Dornenor.Translation;

namespace Dornenor.Items
{
	internal sealed class RecipeItem : Item
	{
		private RecipeConfiguration _recipeConfig;

		private readonly RecipeItemBuilder _builder;

		/// <summary>
		/// Passing a null configuration makes Restore look up the recipe and adopt its
		/// ItemConfiguration.
		/// </summary>
		public RecipeItem(RecipeItemBuilder builder, Blob blob) : base(builder.Kind())
		{
			_builder = builder;
			Restore(null, blob);
		}

		public override string GetItemCode()
		{
			return _recipeConfig.Code;
		}

		public override string GetItemTranslation(LanguageDatabase lang)
		{
			return _recipeConfig.GetTranslatedName(lang);
		}

		public override string GetItemDescription(LanguageDatabase lang)
		{
			return _recipeConfig.GetTranslatedDescription(lang);
		}

		public override void Store(Blob blob)
		{
			base.Store(blob);
			blob.SetString("recipe", _recipeConfig.Code);
		}

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
		{
		}

		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
		{
			if (main.DownClick) {
				var logic = entity.PlayerEntityLogic;
				// Entities without player logic get no effect from the click.
				if (logic == null) {
					return;
				}

				if (entity.RecipeBook.TryLearnRecipe(_recipeConfig)) {
					var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.recipeLearnt", entity.Step, NotificationParams.CreateFromItem(_recipeConfig.Result));
					logic.ShowNotification(notification);
					// Consumes one of whatever item is currently active in the inventory.
					entity.Inventory.ConsumeItem(new ItemStack(entity.Inventory.ActiveItem().Item, 1), "");
				} else {
					if (this.Configuration.Components.Contains<QuestItemComponent>())
						entity.Inventory.ConsumeItem(new ItemStack(entity.Inventory.ActiveItem().Item, 1), "");
					var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.recipeKnown", entity.Step, NotificationParams.EmptyParams);
					logic.ShowNotification(notification);
				}
			}
		}

		public RecipeConfiguration GetRecipe()
		{
			return _recipeConfig;
		}

		protected override void AssignFrom(Item item)
		{
			var itm = (RecipeItem)item;
			// Unlike the tool items, AssignFrom copies Configuration as well as the recipe.
			Configuration = itm.Configuration;
			_recipeConfig = itm._recipeConfig;
		}

		public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
		{
			return false;
		}

		public override ItemRenderer FetchRenderer()
		{
			return _builder.Renderer;
		}

		public static string KindCode()
		{
			return "dornenor.item.Recipe";
		}

		public override void Restore(ItemConfiguration configuration, Blob blob)
		{
			var recipeCode = blob.GetString("recipe");

			// The recipe is re-fetched when no configuration is given or the stored code differs
			// from the current recipe's. Otherwise the current recipe is kept along with the given
			// configuration.
			if (configuration == null || _recipeConfig.Code != recipeCode) {
				_recipeConfig = GameContext.RecipeDatabase.GetRecipeDefinition(recipeCode);
				configuration = _recipeConfig.ItemConfiguration;
			}
			base.Restore(configuration, blob);
		}

		public override bool Same(Item item)
		{
			var casted = item as RecipeItem;
			if (casted == null) {
				return false;
			}

			// Two recipe items match only when they hold the same recipe configuration object;
			// references are compared, not codes.
			if (!ReferenceEquals(_recipeConfig, casted._recipeConfig)) {
				return false;
			}

			return true;
		}

		public override bool HasAssociatedToolComponent(Components components)
		{
			return false;
		}

		public override bool AlwaysUseMainInteractVerb()
		{
			return true;
		}

		public override string InteractVerb()
		{
			return Constants.ControlHintVerbMemorise;
		}
	}
}
