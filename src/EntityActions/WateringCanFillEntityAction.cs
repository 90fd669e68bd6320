/*
 * Refills the held watering can from a dispenser after the main control has been held through a
 * number of loop passes. Start looks for a targeted dispenser. If one is found, it records its
 * position and entity id in action cookies and starts the dispenser's effect; otherwise it stores
 * a dispenser cookie of -1. The begin animation leads to Begin and then Loop, which replays the
 * hold animation and counts passes in the "filljar" cookie. Each exit from Loop calls StopEffect,
 * and Dispense performs the refill.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Items.Farming.WateringCan;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.TileStates;
using Boolean = System.Boolean;
using String = System.String;

namespace Dornenor.EntityActions
{
    sealed class WateringCanFillEntityAction : EntityActionDriver
    {
        /// <summary>
        /// The number of Loop passes before a refill. filljar starts at 0 in Start, passes 1 to 9
        /// replay the hold animation, and pass 10 reaches the limit, dispenses and resets the
        /// counter to 0.
        /// </summary>
        private const int FillJarChargeLimit = 10;
        private const int InteractChargeLimit = 10;
        /// <summary>
        /// Used when the dispenser component names no effect. Start and StopEffect both fall back
        /// to it, so the effect that is stopped is the one that was started.
        /// </summary>
        private const String DefaultDispenserEffect = "dornenor.effect.cooking.Sink";

        public WateringCanFillEntityAction()
        {
            RegisterState("Begin", Begin, true, null, false);
            RegisterState("Loop", Loop, true, null, false);
            RegisterState("End", End, true, null, false);
        }

        public void Begin(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, "dornenor.emote.DockItem.hold", "Loop");
        }

        /// <summary>
        /// Resolves the dispenser in three steps: the player logic, the targeted tile, and a tile
        /// state with a dispenser component. Any failure returns null. When the tile fetch succeeds
        /// but the component check fails, entityLogic keeps the fetched logic even though null is
        /// returned, which is why Start checks both values.
        /// </summary>
        public DispenserComponent GetDispenser(Entity entity, EntityUniverseFacade facade, out TileStateEntityLogic entityLogic)
        {
            var playerEntityLogic = entity.PlayerEntityLogic;
            entityLogic = null;

            if (playerEntityLogic == null)
            {
                return null;
            }

            Vector3I location;
            Vector3I faceLocation;

            if (!playerEntityLogic.ItemFacade.LookingAtTile(out location, out faceLocation))
            {
                return null;
            }

            if (!facade.TryFetchTileStateEntityLogic(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out entityLogic))
            {
                return null;
            }

            DispenserComponent dispenserComponent;

            if (!entityLogic.HasDispenserComponent(facade, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out dispenserComponent))
            {
                return null;
            }

            return dispenserComponent;
        }

        /// <summary>
        /// Confirms the player is still targeting the dispenser recorded by Start. The tile must
        /// have a dispenser component, and its entity id, compared against the "dispenser" cookie
        /// cast to EntityId, must match. On either mismatch both outs are cleared.
        /// </summary>
        private Boolean Attending(Entity entity, EntityUniverseFacade facade, out TileStateEntityLogic logic, out DispenserComponent comp)
        {
            logic = null;
            comp = null;
            Vector3I location;
            Vector3I faceLocation;

            if (!entity.PlayerEntityLogic.ItemFacade.LookingAtTile(out location, out faceLocation))
            {
                return false;
            }

            if (!facade.TryFetchTileStateEntityLogic(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out logic))
            {
                return false;
            }

            if (!logic.HasDispenserComponent(facade, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out comp))
            {
                logic = null;
                comp = null;
                return false;
            }

            if (logic.Entity.Id != (EntityId)entity.PlayerEntityLogic.ActionFacade.GetActionCookie("dispenser", 0L))
            {
                logic = null;
                comp = null;
                return false;
            }

            return true;
        }

        public void Loop(Entity entity, EntityUniverseFacade facade)
        {
            TileStateEntityLogic logic = null;
            DispenserComponent comp = null;
            var dispenser = entity.PlayerEntityLogic.ActionFacade.GetActionCookie("dispenser", 0L);

            // A cookie of -1 means Start found no dispenser, so the Attending check is skipped.
            // Filling then proceeds with logic and comp still null.
            if (dispenser != -1 && !Attending(entity, facade, out logic, out comp))
            {
                StopEffect(entity, facade, null, null);
                RunAnimation(entity, "dornenor.emote.CutFood.end", "End");
                return;
            }

            // A release stops the fill before the counter advances, so that pass does not
            // dispense.
            if (!entity.Controller.ControlState(ControlAxis.Main).Down)
            {
                StopEffect(entity, facade, logic, comp);
                RunAnimation(entity, "dornenor.emote.CutFood.end", "End");
                return;
            }

            // The count survives between passes only in the action cookie; each pass reads it,
            // increments it and writes it back.
            var canset = (int)entity.Logic.ActionFacade.GetActionCookie("filljar", 0L);
            canset++;
            entity.Logic.ActionFacade.SetActionCookie("filljar", canset);

            if (canset >= FillJarChargeLimit)
            {
                // Dispense runs first. If it cancels because no watering can is held, the effect
                // stop, the counter reset and the end animation in this branch still run.
                Dispense(entity, facade);
                StopEffect(entity, facade, logic, comp);
                entity.Logic.ActionFacade.SetActionCookie("filljar", 0L);
                RunAnimation(entity, "dornenor.emote.DockItem.end", "End");
                return;
            }

            RunAnimation(entity, "dornenor.emote.DockItem.hold", "Loop");
        }

        private void StopEffect(Entity entity, EntityUniverseFacade facade, TileStateEntityLogic dtse, DispenserComponent comp)
        {
            // Without a resolved pair, the dispenser is looked up again from the stored position
            // and id. A missing position, a -1 id, a failed fetch, a missing component or a
            // different entity at that position each return without stopping anything.
            if (dtse == null || comp == null)
            {
                Vector3I dispenserPosition;

                if (!entity.PlayerEntityLogic.ActionFacade.GetActionCookieVec3I("dispenserPos", out dispenserPosition))
                {
                    return;
                }

                var entityId = entity.PlayerEntityLogic.ActionFacade.GetActionCookie("dispenser", 0L);

                if (entityId == -1L)
                {
                    return;
                }

                if (!facade.TryFetchTileStateEntityLogic(dispenserPosition, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out dtse))
                {
                    return;
                }

                if (!dtse.HasDispenserComponent(facade, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out comp))
                {
                    return;
                }

                if (dtse.Entity.Id.Id != entityId)
                {
                    return;
                }
            }

            var effect = DefaultDispenserEffect;
            if (!comp.Effect.IsNullOrEmpty()) effect = comp.Effect;

            // Dispenser tile states run effects through their EffectQueue, and other tile states
            // through their entity's Effects, matching how Start began the effect.
            if (dtse is DispenserTileStateEntityLogic)
                ((DispenserTileStateEntityLogic)dtse).EffectQueue.Stop(effect);
            else
                dtse.Entity.Effects.Stop(effect);
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            OnCancel(entity);
        }

        public override string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.WateringCan.FillStart";
        }

        /// <summary>
        /// NoNextAction is added after the base cleanup. End routes through here, so the normal
        /// finish also leaves no follow-up action queued.
        /// </summary>
        protected override void OnCancel(Entity entity)
        {
            base.OnCancel(entity);
            entity.Logic.ActionFacade.NoNextAction();
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            TileStateEntityLogic entityLogic;
            var comp = GetDispenser(entity, facade, out entityLogic);

            // A -1 cookie makes Loop skip the Attending check and makes StopEffect return early;
            // the begin animation below still plays.
            if (entityLogic == null || comp == null)
            {
                entity.Logic.ActionFacade.SetActionCookie("dispenser", -1L);
            }
            else
            {
                entity.Logic.ActionFacade.SetActionCookie("filljar", 0L);
                // These cookies let StopEffect find this dispenser again and let Attending tell it
                // apart from any other tile.
                entity.Logic.ActionFacade.SetActionCookieVec3I("dispenserPos", entityLogic.Location);
                entity.Logic.ActionFacade.SetActionCookie("dispenser", entityLogic.Entity.Id.Id);

                var effect = DefaultDispenserEffect;
                if (comp != null && !String.IsNullOrEmpty(comp.Effect)) effect = comp.Effect;

                if (entityLogic is DispenserTileStateEntityLogic)
                    ((DispenserTileStateEntityLogic)entityLogic).EffectQueue.Start(new EffectTrigger(effect));
                else
                    entityLogic.Entity.Effects.Start(new EffectTrigger(effect));
            }

            RunAnimation(entity, "dornenor.emote.DockItem.begin", "Begin");
        }

        public void Dispense(Entity entity, EntityUniverseFacade facade)
        {
            var item = entity.Inventory.ActiveItem().Item as WateringCan;

            if (item == null)
            {
                Logger.WriteLine("Not holding watering can during a refilling action");
                Cancel(entity);
                return;
            }

            var output = item.Refill(entity, facade);

            // A false result from Refill shows the wrong-use notification to the player; the
            // action itself is not cancelled.
            if (!output)
            {
                var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.WrongWateringCanUse", entity.Step, NotificationParams.EmptyParams, false);
                entity.PlayerEntityLogic.ShowNotification(notification);
            }
        }
    }
}
