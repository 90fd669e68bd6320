/*
 * Hoe item that tills the solid, hoeable tiles along a line whose reach depends on charge, then
 * hands each dirt tile to its tile state logic. Control queues the hoe entity action. Hit later
 * works out the target, builds the effect region through GenerateEffectRegion, and calls HoeDirt
 * on every dirt tile in that region. The region filter compares the tool's strength with the
 * strength each tile's HoeableComponent requires.
 */
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.EntityActions;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Items.Farming.Hoe {
	internal sealed class HoeTool : ChargeableTool {
		private readonly HoeToolBuilder _builder;

		public HoeTool(HoeToolBuilder builder) : base(builder.Kind()) {
			this._builder = builder;
		}

		/// <summary>
		/// Reacts to DownClick of the main control rather than Down.
		/// </summary>
		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			if (main.DownClick) {
				entity.Logic.ActionFacade.NextAction(HoeEntityAction.KindCode());
			}
		}

		public override ItemRenderer FetchRenderer() {
			return this._builder.Renderer;
		}

		public override void GenerateEffectRegion(Entity entity, Vector3I cursor, Vector3I adjacent, Vector3D hitPoint, Vector3D position, EntityUniverseFacade universe, int charge, Vector3IMap<Tile> result) {
			// cursor is replaced by the anchor of the tile under it, so a click on any part of a
			// multi-block tile starts from the same point.
			universe.FindTileAnchor(cursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out cursor);
			var lyst = Allocator.Vector3ILystAllocator.Allocate();
			// Fills lyst with the candidate positions; charge is passed straight through to the
			// line builder.
			Dornenor.AutoTiling.TileProcessLogic.TileEffectRegionLineMode(hitPoint, position, cursor, Vector3I.Up, charge, lyst);
			for (var i = 0; i < lyst.Count; i++) {
				Tile tile;
				// Each position is resolved to its compound tile core, which is written into
				// cursor and used as the key. Several positions on one compound tile therefore
				// collapse into a single entry.
				if (!universe.FindReadCompoundTileCore(lyst[i], TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out cursor, out tile)) {
					continue;
				}
				if (!tile.Configuration.Open) {
					var component = universe.ResolveTileComponent<HoeableComponent>(tile);
					// A solid tile is left out if it has no HoeableComponent or needs more
					// strength than this tool has.
					if (component != null && component.StrengthRequired() <= this.Strength()) {
						result[cursor] = tile;
					}
				}
			}
			// Cleared before release so the pooled list goes back empty.
			lyst.Clear();
			Allocator.Vector3ILystAllocator.Release(ref lyst);
		}

		public override void Hit(Entity entity, EntityUniverseFacade facade, int charge) {
			// Both cookies must be present. If either is missing, the tile the entity is looking
			// at is used instead, and with nothing in view the hit does nothing.
			if (!entity.Logic.ActionFacade.GetActionCookieVec3I("hitLocation", out var target) || !entity.Logic.ActionFacade.GetActionCookieVec3I("hitAdjacent", out var adjacent)) {
				if (!entity.Logic.ItemFacade.LookingAtTile(out target, out adjacent)) {
					return;
				}
			}
			var result = new Vector3IMap<Tile>();
			// The hit point is the target tile's centre, and the line is built from the entity's
			// current position.
			this.GenerateEffectRegion(entity, target, adjacent, target.ToTileCenterVector3D(), entity.Physics.Position, facade, charge, result);
			var tilledCount = 0;
			foreach (var pair in result) {
				var location = pair.Key;
				// Tiles in the region whose state logic is not dirt logic are skipped.
				if (!(facade.FetchTileStateEntityLogic(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) is Dornenor.TileStates.IDirtLogic dirtLogic)) {
					continue;
				}
				// tilledCount is passed as an index, starting at 0 and
				// only rising for dirt tiles.
				dirtLogic.HoeDirt(entity, facade, tilledCount++);
			}
		}

		/// <summary>
		/// Equal only to another hoe that the base comparison also accepts.
		/// </summary>
		public override bool Same(Item item) {
			return item is HoeTool && base.Same(item);
		}

		public override bool HasAssociatedToolComponent(Components components) {
			return components.Contains<HoeableComponent>();
		}
	}
}
