/*
 * Drives the hoe swing for a player entity on top of the chargeable tool base. While charging, it
 * waits for the main control to be released. It then uses the looked-at tile, the charge and the
 * held HoeTool to compute the tiles to till. A non-empty region makes the tool hit and plays a
 * swing chosen by charge. An empty region shows a wrong-tool notice and ends the action. After the
 * hit, the action passes through Recovery and Recovery2, which ease the speed multiplier back
 * toward normal before the end emote.
 */
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Items.Farming.Hoe;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.EntityActions
{
    internal sealed class HoeEntityAction : ChargeableToolEntityActionBase
    {
        public HoeEntityAction()
        {
            // Recovery and Recovery2 are reached only through the RunAnimation calls below: Hit
            // leads to Recovery, and Recovery leads to Recovery2.
            RegisterState("Recovery", Recovery, false, EndUpdate);
            RegisterState("Recovery2", Recovery2, true, EndUpdate);
        }

        public static string KindCode() => "dornenor.entityAction.Hoe";
        public override string Kind() => KindCode();

        /// <summary>
        /// Returns the active item as a HoeTool, or logs and returns null when the held item is
        /// anything else; Recovery cancels the action on null.
        /// </summary>
        public override ChargeableTool FetchTool(Entity entity)
        {
            var hoeTool = entity.Inventory.ActiveItem().Item as HoeTool;
            if (hoeTool != null)
            {
                return hoeTool;
            }
            Logger.WriteLine("Not holding an axeTool during a axeTool action");

            return null;
        }

        protected override string FetchToolBaseName() => "Hoe";

        protected override string FetchToolSoundName() => "item.Tool";

        /// <summary>
        /// The base update runs first on every call. The rest acts only on the frame the main
        /// control is released (UpClick), or ends the action when that control is neither released
        /// nor held.
        /// </summary>
        public override void ChargeUpdate(Entity entity, EntityUniverseFacade facade)
        {
            base.ChargeUpdate(entity, facade);
            var player = entity.PlayerEntityLogic;

            var tool = entity.Inventory.ActiveItem().Item as HoeTool;
            // A missing hoe or a non-player entity cancels the action, because the code below
            // needs both the tool and the player's look data.
            if (tool == null || player == null)
            {
                Logger.WriteLine("Not holding a Hoe during a Hoe action or no player entity");
                Cancel(entity);
                return;
            }

            if (entity.Controller.ControlState(ControlAxis.Main).UpClick)
            {
                Vector3I hitDirection;
                Vector3I hitLocation;

                if (player.LookingAtTile(out hitLocation, out hitDirection))
                {
                    // Charge is adjusted from the main control state and capped by the tool's own
                    // MaxCharge.
                    var charge = AdjustCharge(entity, entity.Controller.ControlState(ControlAxis.Main), tool.MaxCharge());

                    // GenerateEffectRegion fills this map with the tiles the swing would till; its
                    // count decides between hitting and refusing.
                    var dugGround = new Vector3IMap<Tile>();
                    tool.GenerateEffectRegion(entity, hitLocation, hitDirection, player.TileCursorHitPoint(), entity.Physics.Position, facade, charge, dugGround);

                    Vector3I anchor;
                    // The tile-above check and the failure notice both read from the anchor
                    // position, not from the raw hit location.
                    facade.FindTileAnchor(hitLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out anchor);

                    //Check if we can actually hoe; if we can't deny the Hoe.
                    if(dugGround.Count > 0)
                    {
                        Tile tileAbove;

                        // If the farming database does not accept the tile above the anchor as
                        // lying over tillable ground, a notice names that tile; the hit below
                        // still runs afterwards.
                        if(facade.ReadTile(anchor + Vector3I.Up, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileAbove))
                        {
                            if (entity.PlayerEntityLogic != null && !GameContext.FarmingDatabase.IsValidMaterialAboveTillable(tileAbove))
                            {
                                // Compound filler pieces are resolved to their core tile first, so
                                // the notice names the whole tile; if the core lookup fails, no
                                // notice is shown.
                                if (tileAbove.Configuration.CompoundFiller)
                                {
                                    Vector3I pos;
                                    if (facade.FindReadCompoundTileCore(anchor + Vector3I.Up, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out pos, out tileAbove))
                                    {
                                        entity.PlayerEntityLogic.ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.HoeFailBreakTile", facade.Step, NotificationParams.CreateFromTranslation(TileConfiguration.GetNameTranslationString(tileAbove.Configuration.Code)), false));
                                    }
                                }
                                else
                                {
                                    entity.PlayerEntityLogic.ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.HoeFailBreakTile", facade.Step, NotificationParams.CreateFromTranslation(TileConfiguration.GetNameTranslationString(tileAbove.Configuration.Code)), false));
                                }
                            }
                        }

                        // Hit location and hit face are stored as action cookies before the tool
                        // hit is applied.
                        entity.Logic.ActionFacade.SetActionCookieVec3I("hitLocation", hitLocation);
                        entity.Logic.ActionFacade.SetActionCookieVec3I("hitAdjacent", hitDirection);

                        tool.Hit(entity, facade, charge);
                        // The swing emote is picked by charge clamped to 1..3: charge 0 plays
                        // charge1Swing, charge 2 plays charge2Swing, and charge 5 plays
                        // charge3Swing; Hit is the next state.
                        RunAnimation(entity, "dornenor.emote.Hoe.charge" + charge.Clamp(1, 3) + "Swing", "Hit");
                    }
                    else
                    {
                        Tile tile;
                        if (facade.ReadTile(anchor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile))
                        {
                            // With an empty region, players who enabled wrong-tool notices are
                            // told either that the tile is already tilled or that it cannot be
                            // hoed; the action ends either way.
                            if (player.ShowWrongToolNotifs)
                            {
                                Notification notif = null;

                                if (GameContext.FarmingDatabase.IsMaterialTilled(tile.Configuration))
                                {
                                    notif = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.AlreadyHoed", player.PlayerEntity.Step, NotificationParams.EmptyParams, true);
                                }
                                else
                                {
                                    notif = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.HoeFail", player.PlayerEntity.Step, NotificationParams.EmptyParams, true);
                                }

                                player.ShowNotification(notif);
                            }
                        }

                        RunAnimation(entity, "dornenor.emote.Hoe.end", "End");
                    }
                }
                else
                {
                    RunAnimation(entity, "dornenor.emote.Hoe.end", "End");
                }

            }
            else if (!entity.Controller.ControlState(ControlAxis.Main).Down)
            {
                RunAnimation(entity, "dornenor.emote.Hoe.end", "End");
            }
        }

        /// <summary>
        /// Follows the swing emote, whose next state is Hit, and starts the recovery emote that
        /// leads to Recovery.
        /// </summary>
        public override void Hit(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, "dornenor.emote.Hoe.recovery", "Recovery");
        }

        private void Recovery2(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, "dornenor.emote.Hoe.end", "End");
        }

        /// <summary>
        /// Cancels the action if the hoe is no longer held.
        /// </summary>
        private void Recovery(Entity entity, EntityUniverseFacade facade)
        {
            var tool = FetchTool(entity);
            if (tool == null)
            {
                Cancel(entity);
            }
            else
            {
                var speedMult = GetSpeedMult(entity);
                // Moves a non-negative speed multiplier halfway toward 1: 0.5 becomes 0.75, 0
                // becomes 0.5, and 1 stays 1. Negative values are left unchanged.
                if (speedMult >= 0) SetSpeedMult(entity, speedMult + (1f - speedMult) / 2f);

                RunAnimation(entity, "dornenor.emote.Hoe.recovery2", "Recovery2");
            }
        }
    }
}
