/*
 * Implements the hammer as a chargeable tool that breaks a charge-sized region of hammerable
 * tiles. A main-button click queues the hammer entity action. Hit takes the struck tile from
 * action cookies or from the entity's view, asks GenerateEffectRegion for the affected tiles, and
 * hands each removable one to a single destruction entity with staggered step delays.
 * GenerateEffectRegion borrows a pooled index list and clears and releases it before returning.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.AutoTiling;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Destruction;
using Dornenor.Draw;
using Dornenor.EntityActions;
using Dornenor.FarmAnimals;
using Dornenor.Items.Gathering.Net;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Tiles;

namespace Dornenor.Items.Construction
{
	sealed class HammerTool : ChargeableTool
	{
		readonly HammerToolBuilder _builder;

		public HammerTool(HammerToolBuilder builder)
			: base(builder.Kind())
			=> _builder = builder;

		public override void Control(
			Entity entity,
			EntityUniverseFacade facade,
			ControlState main,
			ControlState alt)
		{
			if (main.DownClick)
				entity.Logic.ActionFacade.NextAction(HammerEntityAction.KindCode());
		}

		public override ItemRenderer FetchRenderer() => _builder.Renderer;

		public override void GenerateEffectRegion(
			Entity entity,
			Vector3I cursor,
			Vector3I adjacent,
			Vector3D hitPoint,
			Vector3D position,
			EntityUniverseFacade universe,
			int charge,
			Vector3IMap<Tile> result)
		{
			// Charge is clamped to 0..3, and charge 3 jumps to radius 4, so the possible radii are
			// 0, 1, 2 and 4.
			charge = charge.Clamp(0, 3);
			var indexes = Allocator.Vector3ILystAllocator.Allocate();
			if (charge == 3)
				TileProcessLogic.TileEffectRegionRelativeRadius3D(hitPoint, position, cursor, adjacent - cursor, charge + 1, indexes);
			else
				TileProcessLogic.TileEffectRegionRelativeRadius3D(hitPoint, position, cursor, adjacent - cursor, charge, indexes);
			for (int index = 0; index < indexes.Count; ++index) {
				Vector3I location;
				Tile tile;
				// Indexes on one compound tile resolve to its core location, so writing by
				// location below stores each compound tile once; open tiles are skipped.
				if (!universe.FindReadCompoundTileCore(indexes[index], TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out location, out tile) ||
						tile.Configuration.Open)
					continue;
				HammerableComponent hammerable = universe.ResolveTileComponent<HammerableComponent>(tile);
				// A tile needs a HammerableComponent whose required strength does not exceed this
				// tool's Strength().
				if (hammerable == null || hammerable.StrengthRequired() > Strength())
					continue;
				result[location] = tile;
			}
			indexes.Clear();
			Allocator.Vector3ILystAllocator.Release(ref indexes);
		}

		public override void Hit(Entity entity, EntityUniverseFacade facade, int charge)
		{
			Vector3I hitLocation;
			Vector3I hitAdjacent;

			// If either cookie is missing, both positions come from the tile the entity is looking
			// at, and the hit is dropped when it looks at none.
			if (!entity.Logic.ActionFacade.GetActionCookieVec3I("hitLocation", out hitLocation) ||
					!entity.Logic.ActionFacade.GetActionCookieVec3I("hitAdjacent", out hitAdjacent))
				if (!entity.Logic.ItemFacade.LookingAtTile(out hitLocation, out hitAdjacent))
					return;

			Vector3IMap<Tile> regionResult = Allocator.TileVector3IMap.Allocate();
			GenerateEffectRegion(entity, hitLocation, hitAdjacent,
				hitLocation.ToTileCenterVector3D(), entity.Physics.Position, facade, charge, regionResult);

			long stepDelay = 0L;
			DestructionEntityLogic destEnt = null;
			foreach (KeyValuePair<Vector3I, Tile> keyValuePair in regionResult) {
				if (!facade.CanRemoveTile(entity, keyValuePair.Key, TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection,
						ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
					continue;
				if (NetTool.TryCatch(entity, facade, keyValuePair.Key))
					continue;
				// One destruction entity, spawned at the first removable tile, carries the queue
				// for the whole region.
				if (destEnt == null)
					destEnt = DestructionEntityBuilder.Spawn(entity, keyValuePair.Key, facade, Configuration.HitSound);
				destEnt.EnqueueDeferredDestructionQueue(entity.Step + stepDelay, keyValuePair.Key, keyValuePair.Value);
				// Each further tile is queued HammerDelayDuration steps after the previous one, so
				// three tiles break at Step, Step+d and Step+2d.
				stepDelay += Core.Constants.HammerDelayDuration;
			}
			regionResult.Clear();
			Allocator.TileVector3IMap.Release(ref regionResult);
		}

        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade,
            Vector3I location, TileConfiguration lookedAtTile, out string verb)
        {
            verb = null;
            // Unbreakable tiles never offer a verb, and verb stays null when false is returned
            // this way.
            return !lookedAtTile.CanonicalConfiguration.Unbreakable && base.TryResolveMainInteractVerb(entity, facade, location, lookedAtTile, out verb);
        }

		public override bool Same(Item item) => item is HammerTool && base.Same(item);

		public override bool HasAssociatedToolComponent(Components components) => components.Contains<HammerableComponent>();
	}
}
