/*
 * Lets a player hold the alternate control at a dispenser tile to turn one held item with a
 * DispenserHelperComponent into its collected item. Start finds the looked-at dispenser, stores
 * its position and entity id in cookies and starts its effect. Loop then replays the hold emote
 * once per pass while the player still looks at that same dispenser and holds the control. With a
 * helper item held, the "filljar" charge rises each pass, and at the limit Dispense swaps one held
 * item for the collected one. Loop stops the dispenser effect on each of its exits.
 */
using System;
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates;

namespace Dornenor.EntityActions
{
    internal sealed class FillPotWaterEntityAction : EntityActionDriver
    {
        /// <summary>
        /// Counted in Loop passes, one per hold emote, not in ticks.
        /// </summary>
        private const int FillJarChargeLimit = 50;
        private const int InteractChargeLimit = 10;

        /// <summary>
        /// Used when the dispenser's component names no effect.
        /// </summary>
        private const string DefaultDispenserEffect = "dornenor.effect.cooking.Sink";

        public FillPotWaterEntityAction()
        {
            RegisterState("Begin", Begin, true);
            RegisterState("Loop", Loop, true);
            RegisterState("End", End, true);
        }

        public void Begin(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, "dornenor.emote.DockItem.hold", "Loop");
        }

        /// <summary>
        /// entityLogic can be set while null is returned: when the tile has a state entity but no
        /// dispenser component, Start still sees the logic and starts the default effect.
        /// </summary>
        public DispenserComponent GetDispenser(Entity entity, EntityUniverseFacade facade, out TileStateEntityLogic entityLogic)
        {
            var physicalEntityLogic = entity.PlayerEntityLogic;
            entityLogic = null;
            if (physicalEntityLogic == null)
            {
                return null;
            }

            Vector3I location;
            Vector3I normal;
            if (!physicalEntityLogic.ItemFacade.LookingAtTile(out location, out normal))
            {
                return null;
            }

            if (!facade.TryFetchTileStateEntityLogic(location, TileAccessFlags.None,
                ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out entityLogic))
            {
                return null;
            }

            DispenserComponent dispenserComponent;
            if (!entityLogic.HasDispenserComponent(facade,
                ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out dispenserComponent))
            {
                return null;
            }

            return dispenserComponent;
        }

        /// <summary>
        /// Only an item with a DispenserHelperComponent builds charge; with any other item the hold
        /// emote loops until the control is released or the player looks away.
        /// </summary>
        private bool FillingPot(Entity entity, EntityUniverseFacade facade)
        {
            var item = entity.Inventory.ActiveItem().Item;
            return item != null && item.GetComponents().Contains<DispenserHelperComponent>();
        }

        private bool Attending(Entity entity, EntityUniverseFacade facade, out TileStateEntityLogic logic, out DispenserComponent comp)
        {
            logic = null;
            comp = null;

            Vector3I dummy, target;
            if (!entity.PlayerEntityLogic.ItemFacade.LookingAtTile(out target, out dummy))
            {
                return false;
            }

            if (!facade.TryFetchTileStateEntityLogic(target, TileAccessFlags.None,
                ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out logic))
            {
                return false;
            }

            if (!logic.HasDispenserComponent(facade,
                ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out comp))
            {
                logic = null;
                comp = null;
                return false;
            }

            // Compares with the id Start stored, so looking at a different dispenser counts as
            // leaving; a missing cookie reads as id 0.
            if (logic.Entity.Id != (EntityId)entity.PlayerEntityLogic.ActionFacade.GetActionCookie("dispenser", 0L)
            )
            {
                logic = null;
                comp = null;
                return false;
            }


            return true;
        }

        public void Loop(Entity entity, EntityUniverseFacade facade)
        {
            TileStateEntityLogic logic;
            DispenserComponent comp;

            if (!Attending(entity, facade, out logic, out comp))
            {
                // With no current dispenser, StopEffect falls back to the stored position.
                StopEffect(entity, facade, null, null);
                RunAnimation(entity, "dornenor.emote.CutFood.end", "End");
            }
            else if (!entity.Controller.ControlState(ControlAxis.Alt).Down)
            {
                StopEffect(entity, facade, logic, comp);
                RunAnimation(entity, "dornenor.emote.CutFood.end", "End");
            }
            else
            {
                if (FillingPot(entity, facade))
                {
                    // Charge goes 1, 2 and so on, once per pass; with the limit of 50, the 50th
                    // pass dispenses.
                    var charge = (int)entity.Logic.ActionFacade.GetActionCookie("filljar", 0);
                    charge++;
                    entity.Logic.ActionFacade.SetActionCookie("filljar", charge);

                    if (charge >= FillJarChargeLimit)
                    {
                        Dispense(entity, facade);

                        StopEffect(entity, facade, logic, comp);
                        entity.Logic.ActionFacade.SetActionCookie("filljar", 0);

                        RunAnimation(entity, "dornenor.emote.DockItem.end", "End");
                        return;
                    }
                }
                RunAnimation(entity, "dornenor.emote.DockItem.hold", "Loop");
            }
        }

        /// <summary>
        /// With null arguments, rebuilds the dispenser from the "dispenserPos" and "dispenser"
        /// cookies, and stops nothing if the tile is gone, lacks a dispenser or now holds another
        /// entity.
        /// </summary>
        private void StopEffect(Entity entity, EntityUniverseFacade facade, TileStateEntityLogic dtse, DispenserComponent comp)
        {
            if (dtse == null || comp == null)
            {
                Vector3I position;
                
                if (!entity.PlayerEntityLogic.ActionFacade.GetActionCookieVec3I("dispenserPos", out position))
                {
                    return;
                }
                
                var id = entity.PlayerEntityLogic.ActionFacade.GetActionCookie("dispenser", 0L);
               
                if (!facade.TryFetchTileStateEntityLogic(position, TileAccessFlags.None,
                    ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out dtse))
                {
                    return;
                }

                if (!dtse.HasDispenserComponent(facade,
                    ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out comp))
                {
                    return;
                }

                if (dtse.Entity.Id.Id != id)
                {
                    return;
                }
            }

            // Picks the effect name the same way Start does, so the stop matches the trigger that
            // was started.
            var effect = DefaultDispenserEffect;
            if (!comp.Effect.IsNullOrEmpty())
            {
                effect = comp.Effect;
            }
            
            // A DispenserTileStateEntityLogic keeps its own EffectQueue, so the effect is stopped
            // on the same queue Start used.
            if (dtse is DispenserTileStateEntityLogic)
            {
                (dtse as DispenserTileStateEntityLogic).EffectQueue.Stop(effect);
            }
            else
            {
                dtse.Entity.Effects.Stop(effect);    
            }
        }

        /// <summary>
        /// OnCancel here also clears the next action.
        /// </summary>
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
            return "dornenor.entityAction.FillPotWater";
        }

        protected override void OnCancel(Entity entity)
        {
            base.OnCancel(entity);
            entity.Logic.ActionFacade.NoNextAction();
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            TileStateEntityLogic logic;
            var comp = GetDispenser(entity, facade, out logic);

            // Ends at once when no tile state entity is looked at; no cookies are written and no
            // effect is started.
            if (logic == null)
            {
                RunAnimation(entity, "dornenor.emote.CutFood.end", "End");
            }
            else
            {
                // The position and id stored here are what Attending and StopEffect later check
                // against.
                entity.Logic.ActionFacade.SetActionCookie("filljar", 0);
                entity.Logic.ActionFacade.SetActionCookieVec3I("dispenserPos", logic.Location);
                entity.Logic.ActionFacade.SetActionCookie("dispenser", logic.Entity.Id.Id);

                var effect = DefaultDispenserEffect;
                if (comp != null && !string.IsNullOrEmpty(comp.Effect)) {
                    effect = comp.Effect;
                }
                if (logic is DispenserTileStateEntityLogic) {
                    (logic as DispenserTileStateEntityLogic).EffectQueue.Start(new EffectTrigger(effect));
                }
                else {
                    logic.Entity.Effects.Start(new EffectTrigger(effect));
                }

                RunAnimation(entity, "dornenor.emote.DockItem.begin", "Begin");
            }
        }

        public void Dispense(Entity entity, EntityUniverseFacade facade)
        {
            var activeItem = entity.Inventory.ActiveItem();
            // Does nothing unless the active stack is non-null and has a DispenserHelperComponent.
            if (activeItem.IsNull())
            {
                return;
            }

            if (!activeItem.Item.GetComponents().Contains<DispenserHelperComponent>())
            {
                return;
            }

            var dispenserHelperComponent = activeItem.Item.GetComponents().Get<DispenserHelperComponent>();
            if (dispenserHelperComponent == null)
            {
                return;
            }

            // One held item is consumed before the collected item is made.
            entity.Inventory.ConsumeItem(new ItemStack(activeItem.Item, 1), "");

            // The blob carries only the CollectedItem code and is freed once SpawnItem has
            // returned.
            var blob = BlobAllocator.Blob(true);

            blob.SetString("code", dispenserHelperComponent.CollectedItem);
            var item = GameContext.ItemDatabase.SpawnItem(blob, null);

            Blob.Deallocate(ref blob);

            // The collected item is dropped at the player's position and flagged for a pickup
            // attempt.
            ItemEntityBuilder.SpawnDroppedItem(entity, facade, new ItemStack(item, 1), entity.Physics.Position,
                Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup, -1);
        }
    }
}
