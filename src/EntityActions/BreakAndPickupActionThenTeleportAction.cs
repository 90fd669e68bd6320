/*
 * Runs the interact action for quest tiles. After a begin animation, it uses the quest tile state
 * and, for players, gives drops or a placer item and then removes the tile. Start only gates on
 * ScanForPickup, which checks that a compound core is found and removable with unbreakable
 * overridden. Break does the full checks and the work, and Pickup moves to End only when Break
 * succeeds. As in the force-pickup action, holding Alt without Main during End restarts the
 * action.
 */
using System;
using Plukit.Base;
using Dornenor.Destruction;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Tiles;
using Dornenor.TileStates;

namespace Dornenor.EntityActions
{
	internal sealed class BreakAndPickupActionThenTeleportAction : EntityActionDriver
	{
		public BreakAndPickupActionThenTeleportAction()
		{
			this.RegisterState("Pickup", new Action<Entity, EntityUniverseFacade>(this.Pickup), false, null, false);
			this.RegisterState("End", new Action<Entity, EntityUniverseFacade>(this.End), false, new Action<Entity, EntityUniverseFacade>(this.EndUpdate), false);
		}

		private void EndUpdate(Entity entity, EntityUniverseFacade facade)
		{
			if (!entity.Controller.ControlState(ControlAxis.Alt).Down) return;
			if (!entity.Controller.ControlState(ControlAxis.Main).Down) this.Start(entity, facade);
		}

		public static string KindCode()
		{
			return "dornenor.entityAction.BreakAndPickupThenTeleport";
		}

		public override string Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			if (this.ScanForPickup(entity, facade)) this.RunAnimation(entity, "dornenor.emote.UndockItem.begin", "Pickup"); else entity.Logic.ActionFacade.NoNextAction();
		}

		public void Pickup(Entity entity, EntityUniverseFacade facade)
		{
			if (!this.Break(entity, facade)) entity.Logic.ActionFacade.NoNextAction(); else this.RunAnimation(entity, "dornenor.emote.UndockItem.end", "End");
		}

		public bool Break(Entity entity, EntityUniverseFacade facade)
		{
			Vector3I dir;
			Vector3I tile;
			Vector3I tileKey;

			if (!entity.Logic.ItemFacade.LookingAtTile(out tile, out dir)) return false;
			Tile coreTile;
			if (!facade.FindReadCompoundTileCore(tile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileKey, out coreTile)) return false;
			// OverrideUnbreakable lets an unbreakable tile pass the removal check, while totem
			// protection is still checked and reported to the player.
			if (!facade.CanRemoveTile(entity, tileKey, TileAccessFlags.OverrideUnbreakable | TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection, ChunkFetchKind.PlayerAction, EntityId.NullEntityId)) return false;
			// The tile state is fetched at the looked-at position, not the core key, and anything
			// other than a quest tile state aborts before any change.
			if (!facade.TryFetchTileStateEntityLogic(tile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out TileStateEntityLogic tileState)) return false;
			if (!(tileState is QuestTileStateEntityLogic logic)) return false;

			// Only player entities receive drops and remove the tile; any other entity just uses
			// the quest tile.
			if (entity.PlayerEntityLogic != null)
			{
				// A MagicTeleportComponent whose prerequisites fail stops the action before any
				// item is given.
				MagicTeleportComponent magicData = coreTile.Configuration.Components.GetOrDefault<MagicTeleportComponent>();
				if (magicData != null)
				{
					if (!magicData.PassesPreRequirements())
						return false;
				}

				// With a SpawnOnBreakComponent its interaction drops are handed out; otherwise one
				// placer item goes to the inventory. GiveItem returns what did not fit, so a
				// non-null remainder means the player is told the inventory is full and the tile
				// stays in place.
				SpawnOnBreakComponent com = coreTile.Configuration.Components.GetOrDefault<SpawnOnBreakComponent>();
				if (com != null)
				{
					com.GiveInteractionDrops(entity, facade, tile);
				}
				else
				{
					Item item = TilePlacerItemBuilder.FromMaterial(coreTile.Configuration);
					ItemStack stack = entity.Inventory.GiveItem(new ItemStack(item, 1), false);
					if (!stack.IsNull())
					{
						entity.PlayerEntityLogic.ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", entity.Step, NotificationParams.EmptyParams, false));
						return false;
					}
				}

				// The quest state is used before the tile is queued for destruction, and the
				// destruction entity skips both loot and the unbreakable flag.
				logic.UseItem(entity, facade, tile);
				DestructionEntityLogic destorylogic = DestructionEntityBuilder.Spawn(entity, tileKey, facade, "");
				destorylogic.SetIgnoreLoot();
				destorylogic.SetIgnoreUnbreakable();
				destorylogic.EnqueueDeferredDestructionQueue(entity.Step, tileKey, coreTile);
			}
			else
				logic.UseItem(entity, facade, tile);
			return true;
		}

		public void End(Entity entity, EntityUniverseFacade facade)
		{
			entity.Logic.ActionFacade.NoNextAction();
		}

		public bool ScanForPickup(Entity entity, EntityUniverseFacade facade)
		{
			Vector3I tileKey;
			if (entity.Logic.ItemFacade.LookingAtTile(out Vector3I hit, out Vector3I dir))
			{
				if (facade.FindReadCompoundTileCore(hit, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileKey, out Tile coreTile))
				{
					if (facade.CanRemoveTile(entity, tileKey, TileAccessFlags.OverrideUnbreakable, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
					{
						return true;
					}
				}
			}

			return false;
		}
	}
}
