/*
 * Pulls a tile whose configuration names this action as its interact trigger. Start scans the
 * looked-at tile, saves its core location in the "pullWeed" cookie, emits particles tinted with
 * one of the tile's face colours, and plays the start animation into Pickup. Pickup reads the
 * saved location rather than the current look target, checks it again through GetPickupTile, and
 * calls Break. Break spawns a destruction entity with the tile's pull sound group. The recovery
 * animation leads to Recovery, then the end animation leads to End. While in End, EndUpdate calls
 * Start again if Alt is held without Main.
 */
using JetBrains.Annotations;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Destruction;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.EntityActions
{
    public sealed class PullWeedAction : EntityActionDriver
    {
        public PullWeedAction()
        {
            RegisterState("Pickup", Pickup);
            RegisterState("End", End, false, EndUpdate);
            RegisterState("Recovery", Recovery);
        }

        private void EndUpdate(Entity entity, EntityUniverseFacade facade)
        {
            // Chaining needs Alt down and Main up; otherwise the End state finishes as usual.
            if (!entity.Controller.ControlState(ControlAxis.Alt).Down) return;
            if (entity.Controller.ControlState(ControlAxis.Main).Down) return;
            Start(entity, facade);
        }

        public void Recovery(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, "dornenor.emote.PickFlower.end", "End");
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.PullWeedAction";
        }

        public override string Kind()
        {
            return KindCode();
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            Vector3I location;
            string soundGroup;
            Tile pickupTile;
            Microsoft.Xna.Framework.Color faceColor;
            if (ScanForPickup(entity, facade, out location, out pickupTile, out soundGroup, out faceColor))
            {
                // The core location is stored so that Pickup acts on this exact tile even if the
                // look target changes during the animation.
                entity.Logic.ActionFacade.SetActionCookieVec3I("pullWeed", location);
                // The particles are placed at the tile's centre and use the colour chosen during
                // the scan.
                BaseEffects.EmitParticles(entity, location.ToTileCenterVector3D(), "dornenor.particle.harvest.PullPlant", faceColor);
                RunAnimation(entity, "dornenor.emote.PickFlower.start", "Pickup");
            }
            else
            {
                entity.Logic.ActionFacade.NoNextAction();
            }
        }

        private bool ScanForPickup(Entity entity, EntityUniverseFacade facade, out Vector3I pickupTileCoreLocation, out Tile pickupTile, out string soundGroup, out Microsoft.Xna.Framework.Color faceColor)
        {
            // The out values are set to defaults first, so a failed scan returns an empty sound
            // group, a default location and tile, and CornflowerBlue.
            soundGroup = "";
            pickupTileCoreLocation = default(Vector3I);
            pickupTile = default(Tile);
            faceColor = Microsoft.Xna.Framework.Color.CornflowerBlue;

            Vector3I normal;
            Vector3I location;
            if (entity.Logic.ItemFacade.LookingAtTile(out location, out normal))
            {
                Tile tile;
                Vector3I tileCoreLocation;
                if (facade.FindReadCompoundTileCore(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileCoreLocation, out tile))
                {
                    var flags = TileAccessFlags.CheckTotemProtection;
                    // The protection notice is requested only when Alt reports DownClick;
                    // otherwise totem protection is still checked, but silently.
                    if (entity.Controller.ControlState(ControlAxis.Alt).DownClick)
                    {
                        flags |= TileAccessFlags.NotifyPlayerOnTotemProtection;
                    }

                    if (facade.CanRemoveTile(entity, tileCoreLocation, flags, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                    {
                        if (tile.Configuration.InteractActionTrigger == KindCode())
                        {
                            soundGroup = tile.Configuration.PullSoundGroup;
                            pickupTileCoreLocation = tileCoreLocation;
                            pickupTile = tile;
                            // The particle colour comes from index 2 of the tile's face colour
                            // array.
                            faceColor = tile.Configuration.FaceColor[2];
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks a stored core location again with protection and notification flags, and returns
        /// the tile and its pull sound group if this action still applies.
        /// </summary>
        private bool GetPickupTile(Entity entity, EntityUniverseFacade facade, Vector3I location, out Tile pickupTile, out string soundGroup)
        {
            soundGroup = "";
            Vector3I tileCoreLocation;
            // The stored location is already a core location, but it is resolved again so the tile
            // read is current.
            if (facade.FindReadCompoundTileCore(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileCoreLocation, out pickupTile))
            {
                var flags = TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection;
                if (facade.CanRemoveTile(entity, tileCoreLocation, flags, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                {
                    if (pickupTile.Configuration.InteractActionTrigger == KindCode())
                    {
                        soundGroup = pickupTile.Configuration.PullSoundGroup;
                        return true;
                    }
                }
            }
            return false;
        }

        public void Pickup(Entity entity, EntityUniverseFacade facade)
        {
            Vector3I location;
            // If the cookie is missing, the action cancels instead of acting on a default
            // location.
            if (!entity.Logic.ActionFacade.GetActionCookieVec3I("pullWeed", out location))
            {
                Cancel(entity);
                return;
            }

            Tile pickupTile;
            string soundGroup;
            if (!GetPickupTile(entity, facade, location, out pickupTile, out soundGroup))
            {
                Cancel(entity);
                return;
            }

            // Break checks removal rights once more; if that check fails, nothing is spawned, but
            // the recovery animation still plays.
            Break(entity, facade, location, pickupTile, soundGroup);
            RunAnimation(entity, "dornenor.emote.PickFlower.recovery", "Recovery");
        }

        public void Break(Entity entity, EntityUniverseFacade facade, Vector3I pickupTileCoreLocation, Tile pickupTile, string soundGroup)
        {
            var flags = TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection;

            if (facade.CanRemoveTile(entity, pickupTileCoreLocation, flags, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
            {
                // Unlike BreakAndPickupAction, the tile's pull sound group is passed to the
                // destruction entity.
                var destructionEntityLogic = DestructionEntityBuilder.Spawn(entity, pickupTileCoreLocation, facade, soundGroup);
                destructionEntityLogic.AttemptPickup();
                destructionEntityLogic.EnqueueDeferredDestructionQueue(entity.Step, pickupTileCoreLocation, pickupTile);
            }
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            entity.Logic.ActionFacade.NoNextAction();
        }
    }
}
