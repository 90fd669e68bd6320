/*
 * Drives an action that takes up a tile whose configuration names this action as its interact
 * trigger, by handing it to a destruction entity. Start checks the looked-at tile through
 * ScanForPickup and plays the begin animation into the "Pickup" state. Pickup runs Break, which
 * checks the target again with totem protection and then spawns the destruction entity. The end
 * animation then leads to "End". EndUpdate is registered with the End state and calls Start again
 * when Alt is held without Main, so one pickup can chain into the next.
 */
using JetBrains.Annotations;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Destruction;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.EntityActions
{
	internal sealed class BreakAndPickupAction : EntityActionDriver
	{
		public BreakAndPickupAction()
		{
			// The state names registered here are the targets that RunAnimation hands over to once
			// each animation finishes.
			RegisterState("Pickup", Pickup);
			RegisterState("End", End, false, EndUpdate);
		}

		private void EndUpdate(Entity entity, EntityUniverseFacade facade)
		{
			// Restarts only while Alt is down and Main is up; if either test fails, the action
			// finishes normally.
			if (!entity.Controller.ControlState(ControlAxis.Alt).Down) return;
			if (entity.Controller.ControlState(ControlAxis.Main).Down) return;
			Start(entity, facade);
		}

		public static string KindCode()
		{
			return "dornenor.entityAction.BreakAndPickupAction";
		}

		public override string Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			// This check passes TileAccessFlags.None, so no protection notice is shown yet; the
			// protected check runs later in Break.
			if (ScanForPickup(entity, facade))
			{
				RunAnimation(entity, "dornenor.emote.UndockItem.begin", "Pickup");
			}
			else
			{
				// When nothing suitable is targeted, no animation starts and no next action is
				// queued.
				entity.Logic.ActionFacade.NoNextAction();
			}
		}

		public void Pickup(Entity entity, EntityUniverseFacade facade)
		{
			// Break reads the look target again instead of using a stored one, so the tile acted
			// on is whatever is in view when the begin animation ends.
			if (!Break(entity, facade))
			{
				entity.Logic.ActionFacade.NoNextAction();
				return;
			}

			RunAnimation(entity, "dornenor.emote.UndockItem.end", "End");
		}

		public bool Break(Entity entity, EntityUniverseFacade facade)
		{
			Vector3I tileCoreLocation;
			Vector3I normal;
			Vector3I location;
			if (!entity.Logic.ItemFacade.LookingAtTile(out location, out normal)) return false;
			Tile tile;
			// Resolves the looked-at cell to the core of its compound tile, so a multi-cell object
			// is checked and removed from a single anchor location.
			if (!facade.FindReadCompoundTileCore(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileCoreLocation, out tile)) return false;

			// Unlike the scan in Start, this check enforces totem protection and notifies the
			// player when it blocks removal.
			var flags = TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection;

			if (!facade.CanRemoveTile(entity, tileCoreLocation, flags, ChunkFetchKind.PlayerAction, EntityId.NullEntityId)) return false;
			// Refuses tiles whose interact trigger is not this action's kind code, even when
			// removal would be allowed.
			if (tile.Configuration.InteractActionTrigger != KindCode()) return false;

			var destructionEntityLogic = DestructionEntityBuilder.Spawn(entity, tileCoreLocation, facade, "");
			// The destruction entity first attempts the pickup, and then the tile's destruction is
			// queued against the current step at the core location.
			destructionEntityLogic.AttemptPickup();
			destructionEntityLogic.EnqueueDeferredDestructionQueue(entity.Step, tileCoreLocation, tile);

			return true;
		}

		public void End(Entity entity, EntityUniverseFacade facade)
		{
			entity.Logic.ActionFacade.NoNextAction();
		}
		
		/// <summary>
		/// Runs the same checks as Break in the same order, but without protection flags and
		/// without side effects; it returns true only if all four checks pass.
		/// </summary>
		public bool ScanForPickup(Entity entity, EntityUniverseFacade facade)
		{
			Vector3I normal;
			Vector3I location;
			if (entity.Logic.ItemFacade.LookingAtTile(out location, out normal))
			{
				Tile tile;
				Vector3I tileCoreLocation;
				if (facade.FindReadCompoundTileCore(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileCoreLocation, out tile))
				{
					if (facade.CanRemoveTile(entity, tileCoreLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
					{
						if (tile.Configuration.InteractActionTrigger == KindCode())
						{
							return true;
						}
					}
				}
			}
			return false;
		}
	}
}
