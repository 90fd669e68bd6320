/*
 * Lets an entity pick up the compound tile it is looking at, but only when that tile's
 * configuration names this action as its interact trigger. Start checks the target with
 * ScanForPickup and plays the undock-begin animation, which leads into the Pickup state. Pickup
 * calls Break, which checks the tile again including totem protection, spawns a destruction entity
 * that removes the tile without loot, and drops one of the tile's placer items. The End state
 * finishes the action, and while it updates, holding Alt without Main starts another pickup.
 */
using System;
using Plukit.Base;
using Dornenor.Destruction;
using Dornenor.Entities;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.EntityActions
{
    internal sealed class BreakAndPickupActionForcePickup : EntityActionDriver
    {
        /// <summary>
        /// Start and Pickup name these states as the next step after their animations, and only End
        /// has a per-update callback.
        /// </summary>
        public BreakAndPickupActionForcePickup() 
        {
            this.RegisterState("Pickup", new Action<Entity, EntityUniverseFacade>(this.Pickup), false, null, false);
            this.RegisterState("End", new Action<Entity, EntityUniverseFacade>(this.End), false, new Action<Entity, EntityUniverseFacade>(this.EndUpdate), false);
        }
         
        /// <summary>
        /// A new Start needs Alt held and Main released. If Alt is released, or both buttons are
        /// held, nothing happens, so holding Alt repeats the pickup on the next targeted tile.
        /// </summary>
        private void EndUpdate(Entity entity, EntityUniverseFacade facade)
        {
            if (!entity.Controller.ControlState(ControlAxis.Alt).Down) return;
            if (!entity.Controller.ControlState(ControlAxis.Main).Down) this.Start(entity, facade);
        }

        public static string KindCode() 
        {
            return "dornenor.entityAction.BreakAndPickupActionForcePickup";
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

        /// <summary>
        /// Returns false without changing the world if any check fails: no tile in view, no
        /// compound core, removal refused (this pass also checks totem protection and notifies the
        /// player), or a trigger other than this kind code. Its removal test is stricter than
        /// ScanForPickup's, so a tile that passed the scan can still fail here.
        /// </summary>
        public bool Break(Entity entity, EntityUniverseFacade facade)
        {
            Vector3I dir;
            Vector3I tile;
            Vector3I tileKey;

            if (!entity.Logic.ItemFacade.LookingAtTile(out tile, out dir)) return false;
            Tile coreTile;
            if (!facade.FindReadCompoundTileCore(tile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileKey, out coreTile)) return false;
            if (!facade.CanRemoveTile(entity, tileKey, TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection, ChunkFetchKind.PlayerAction, EntityId.NullEntityId)) return false;
            if (coreTile.Configuration.InteractActionTrigger != KindCode()) return false;

            // Loot is suppressed on the destruction entity, and removal is queued at the entity's
            // current step, so the only item produced is the one spawned below.
            DestructionEntityLogic logic = DestructionEntityBuilder.Spawn(entity, tileKey, facade, "");
            logic.AttemptPickup();
            logic.SetIgnoreLoot();
            logic.EnqueueDeferredDestructionQueue(entity.Step, tileKey, coreTile);

            // Exactly one placer item built from the tile's configuration is dropped at the center
            // of the looked-at tile rather than the core key, flagged with spawn jitter and a
            // pickup attempt.
            Item item = TilePlacerItemBuilder.FromMaterial(coreTile.Configuration);
            ItemEntityBuilder.SpawnDroppedItem(entity, facade, new ItemStack(item, 1), tile.ToTileCenterVector3D(), Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup, -1, 0.0);

            return true;
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            entity.Logic.ActionFacade.NoNextAction();
        }

        /// <summary>
        /// Makes the same checks as Break but without the totem protection flags, and only decides
        /// whether the begin animation should start.
        /// </summary>
        public bool ScanForPickup(Entity entity, EntityUniverseFacade facade)
        {
            Vector3I tileKey;
            if (entity.Logic.ItemFacade.LookingAtTile(out Vector3I hit, out Vector3I dir))
            {
                if (facade.FindReadCompoundTileCore(hit, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileKey, out Tile coreTile))
                {
                    if (facade.CanRemoveTile(entity, tileKey, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                    {
                        if (coreTile.Configuration.InteractActionTrigger == KindCode())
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
