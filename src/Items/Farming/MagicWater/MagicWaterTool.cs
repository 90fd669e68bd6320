/*
 * Item that makes a plant grow at once on the dirt tile its holder looks at. Control queues the
 * magic water entity action. Water is the step that finds the looked-at tile anchor and asks that
 * tile's dirt logic to grow the plant instantly. Identity and components come from the item
 * configuration restored from a blob.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.EntityActions;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Items.Farming.MagicWater {
	internal sealed class MagicWaterTool : Item {
		private readonly MagicWaterToolBuilder _builder;

		public MagicWaterTool(MagicWaterToolBuilder builder, ItemConfiguration config, Blob blob) : base("dornenor.item.MagicWater") {
			this._builder = builder;
			// Restore runs here, so Configuration is set as soon as the item exists.
			this.Restore(config, blob);
		}

		public override string GetItemCode() {
			return this.Configuration.Code;
		}

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade) { }

		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			// Uses Down, not DownClick, so the action is requested whenever Control runs with the
			// control held down.
			if (main.Down) entity.Logic.ActionFacade.NextAction(MagicWaterEntityAction.KindCode());
		}

		public bool Water(Entity entity, EntityUniverseFacade facade) {
			// Returns false when no tile anchor is in view or the anchor's state logic is not dirt
			// logic. Otherwise it returns the result of InstantlyGrowPlant, which receives this
			// item and index 0.
			if (!entity.Logic.ItemFacade.LookingAtTileAnchor(facade, out var anchor)) return false;
			if (facade.FetchTileStateEntityLogic(anchor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) is Dornenor.TileStates.IDirtLogic tileStateEntityLogic)
				return tileStateEntityLogic.InstantlyGrowPlant(entity, facade, 0, this, ChunkFetchKind.PlayerAction);
			return false;
		}

		protected override void AssignFrom(Item item) {
			var source = (MagicWaterTool)item;
			// Only the configuration is copied; this item holds no other mutable state.
			this.Configuration = source.Configuration;
		}

		public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews) {
			return false;
		}

		public override ItemRenderer FetchRenderer() {
			return this._builder.Renderer;
		}

		public override bool Same(Item item) {
			if (!(item is MagicWaterTool)) return false;
			// Two magic waters match when their item codes, taken from their configurations, are
			// equal.
			return item.GetItemCode() == this.GetItemCode();
		}

		public override Components GetComponents() {
			return this.Configuration.Components;
		}

		public override bool HasAssociatedToolComponent(Components components) {
			return false;
		}

		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb) {
			verb = null;
			// A verb is offered if the looked-at tile is waterable material or growable; either
			// one is enough.
			if (!GameContext.FarmingDatabase.IsMaterialWaterable(lookedAtTile) && !GameContext.PlantDatabase.IsGrowable(lookedAtTile)) return false;
			verb = this.InteractVerb();
			return true;
		}
	}
}
