/*
 * Seed item for one specific plant; its code, name, description, components and seasons all come
 * from that plant. Restore looks the plant up from the blob's plant code, Store writes the code
 * back, and Place hands the seed to the dirt logic of the target tile. Two seeds match when they
 * share a plant. MatchesSpecification compares a master blob's kind and plant code with this seed.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.EntityActions;
using Dornenor.Farming;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Tiles;
using Dornenor.TileStates;
using Dornenor.Translation;

namespace Dornenor.Items.Farming.Seed {
	public sealed class SeedTool : Item, IPlacingItem {
		/// <summary>
		/// Set by Restore from the blob and copied by AssignFrom. Most members read it without a
		/// null check.
		/// </summary>
		public PlantConfiguration Plant;

		private readonly SeedToolBuilder _builder;

		public SeedTool(SeedToolBuilder builder, ItemConfiguration config, Blob blob) : base("dornenor.item.Seed") {
			this._builder = builder;
			// Restore runs here, so Plant is set once the constructor returns.
			this.Restore(config, blob);
		}

		public override string GetItemCode() {
			// The plant code serves as the item code, so seeds of different plants count as
			// different items.
			return this.Plant.Code;
		}

		public override string GetItemTranslation(LanguageDatabase lang) {
			return this.Plant.GetTranslatedName(lang);
		}

		public override string GetItemDescription(LanguageDatabase lang) {
			return this.Plant.GetTranslatedDescription(lang);
		}

		public override void Store(Blob blob) {
			base.Store(blob);
			blob.SetString("plant", this.Plant.Code);
		}

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade) { }

		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			if (main.Down) entity.Logic.ActionFacade.NextAction(SeedEntityAction.KindCode());
		}

		protected override void AssignFrom(Item item) {
			var source = (SeedTool)item;
			this.Plant = source.Plant;
			this.Configuration = source.Configuration;
		}

		public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews) {
			return false;
		}

		public override ItemRenderer FetchRenderer() {
			return this._builder.Renderer;
		}

		public bool Place(Entity entity, Vector3I location, EntityUniverseFacade facade, bool firstPlacementAttempt) {
			// Planting is handed to the dirt logic; the last argument is true on later attempts
			// only.
			if (facade.FetchTileStateEntityLogic(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) is IDirtLogic dirtLogic)
				return dirtLogic.PlacePlantSeed(entity, facade, 0, this.Plant, this, !firstPlacementAttempt);

			var playerLogic = entity.PlayerEntityLogic;
			if (playerLogic == null) return false;
			// On a non-dirt target, players get the needTilledTile notice, and only on the first
			// attempt.
			if (firstPlacementAttempt) {
				var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.needTilledTile", entity.Step, NotificationParams.EmptyParams);
				playerLogic.ShowNotification(notification);
			}

			return false;
		}

		public override void Restore(ItemConfiguration config, Blob blob) {
			// The plant is looked up again only when its code changes. With the same code, the
			// given config is ignored and the current Configuration is kept.
			if (this.Plant == null || this.Plant.Code != blob.GetString("plant")) {
				this.Plant = GameContext.PlantDatabase.Get(blob.GetString("plant"));
				// Without a config, the plant's own item configuration is used.
				this.Configuration = config ?? this.Plant.ItemConfiguration;
			}
			base.Restore(this.Configuration, blob);
		}

		public override bool MatchesSpecification(Blob blob) {
			// A non-master blob throws.
			if (!blob.IsMaster()) {
				throw new System.Exception();
			}
			// The blob must carry this item's kind and the same plant code.
			if (!blob.Contains("kind") || blob.GetString("kind") != this.Kind) {
				return false;
			}
			return blob.GetString("plant") == this.GetItemCode();
		}

		public override bool Same(Item item) {
			if (!(item is SeedTool)) return false;
			// Plants are compared by reference, so both seeds must hold the same
			// PlantConfiguration instance.
			return this.Plant == ((SeedTool)item).Plant;
		}

		public override Components GetComponents() {
			return this.Plant.Components;
		}

		public override bool HasAssociatedToolComponent(Components components) {
			return false;
		}

		/// <summary>
		/// Available in exactly the seasons the plant lives in.
		/// </summary>
		public override bool AvailableInSeason(Season s) {
			return this.Plant.LivesInSeason(s);
		}

		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb) {
			verb = null;
			if (!facade.ReadTile(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out var tile)) return false;
			if (this.Plant == null || !this.Plant.CheckPlantability(entity, location, tile, facade)) return false;
			// The verb is a fixed key here rather than the one InteractVerb returns.
			verb = "controlHint.verb.Plant";
			return true;
		}
	}
}
