/*
 * Runs a hold-to-drink action as timed states kept in the entity's action cookies. Start plays the
 * begin emote and sets "charge" to 0. Begin and every unfinished Loop replay the loop emote, and
 * each Loop call adds one to charge. While looping, the per-tick update watches the main control
 * and emits particles at the mouth. When charge reaches the edible's EatTime, the item's
 * transformation and status components are applied, one held item is consumed or swapped for its
 * leftover, and the action ends in End; otherwise it fails to EndFail.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.EntityActions
{
    internal sealed class DrinkEntityAction : EntityActionDriver
    {
        /// <summary>
        /// All four states are cancellable, but only Loop has a per-tick update, so the control
        /// release is checked every tick only while looping.
        /// </summary>
        public DrinkEntityAction()
        {
            RegisterState("Begin", LoopAnim, true);
            RegisterState("Loop", Loop, true, LoopUpdate);
            RegisterState("End", End, true);
            RegisterState("EndFail", EndFail, true);
        }

        /// <summary>
        /// Serves as the Begin handler and as the repeat step of Loop, so each call queues one more
        /// Loop call after one loop emote.
        /// </summary>
        public void LoopAnim(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, "dornenor.emote.Drink.loop", "Loop");
            ConsumableComponent component;
            // Sound is optional: a held item with no consumable component or an empty Sound still
            // animates, silently.
            if (!TryGetConsumableComponent(entity, out component) || string.IsNullOrEmpty(component.Sound)) { return; }
            BaseEffects.PlaySound(entity, component.Sound, -1);
        }

        public void LoopUpdate(Entity entity, EntityUniverseFacade facade)
        {
            if (!entity.Controller.ControlState(ControlAxis.Main).Down)
            {
                RunAnimation(entity, "dornenor.emote.Eat.end", "EndFail");
            }
            else
            {
                ConsumableComponent component;
                if (!TryGetConsumableComponent(entity, out component)) { return; }

                var head = entity.Logic.Heading().ToVector();

                // The heading vector is scaled by MouthVectorMultFromHead and then offset by
                // MouthOffsetFromHead from the entity position, which puts the particles at the
                // mouth.
                BaseEffects.BreakTileEffect(entity, "", component.Particles,
                    entity.Physics.Position + (head * Constants.MouthVectorMultFromHead) + Constants.MouthOffsetFromHead,
                    component.Colour);
            }
        }

        /// <summary>
        /// Follows held stack to craft item, to its edible, to the edible's ConsumableComponent;
        /// any missing link gives false and a null component.
        /// </summary>
        static private bool TryGetConsumableComponent(Entity entity, out ConsumableComponent component)
        {
            component = null;

            var stack = entity.Inventory.ActiveItem();
            var craft = stack.Item as CraftItem;
            if (craft == null)
            {
                return false;
            }

            var edible = craft.FindEdible();
            if (edible == null)
            {
                return false;
            }

            component = edible.Configuration.Components.GetOrDefault<ConsumableComponent>();
            return component != null;
        }

        public void Loop(Entity entity, EntityUniverseFacade facade)
        {
            // Charge counts Loop passes, not ticks: Start writes 0, so with EatTime 3 the first
            // two passes replay the loop and the third one drinks.
            var charge = (int)entity.Logic.ActionFacade.GetActionCookie("charge", 0);
            charge++;
            entity.Logic.ActionFacade.SetActionCookie("charge", charge);

            var activeItem = entity.Inventory.ActiveItem();
            var craft = activeItem.Item as CraftItem;
            if (craft == null)
            {
                RunAnimation(entity, "dornenor.emote.Drink.end", "EndFail");
                return;
            }

            var edible = craft.FindEdible();
            // Rechecked on every pass because the held item or the control may have changed while
            // the emote played.
            if (edible == null || !entity.Controller.ControlState(ControlAxis.Main).Down)
            {
                RunAnimation(entity, "dornenor.emote.Drink.end", "EndFail");
                return;
            }

            if (charge >= edible.Configuration.EatTime)
            {
                var logic = entity.PlayerEntityLogic;

                CraftItem left = null;

                // The leftover is spawned first so it can go into the replacement item below; a
                // spawned item that is not a CraftItem leaves left null.
                if (edible.Configuration.LeftOver != null)
                {
                    left = GameContext.ItemDatabase.SpawnItem(edible.Configuration.LeftOver, null) as CraftItem;
                }

                var transformComponent = edible.GetComponents().GetOrDefault<AppliesTransformationComponent>();
                if (transformComponent != null)
                {
                    // A removing drink needs an active transformation; without one the action ends
                    // in End and nothing is applied or consumed.
                    if (transformComponent.Remove)
                    {
                        if (!logic.StatusManager.HasEffect(PlayerStatusEffects.Transformed))
                        {
                            RunAnimation(entity, "dornenor.emote.Drink.end", "End");
                            return;
                        }

                        // With a trigger name, removal happens only if that village global exists
                        // and is true; the drink is consumed either way.
                        if (!transformComponent.AllowTransformationTrigger.IsNullOrEmpty())
                        {
                            bool trigger;
                            if (ServerContext.VillageDirector.Village.Globals.TryGetValue(transformComponent.AllowTransformationTrigger, out trigger)
                                && trigger)
                            {
                                logic.RemoveTransformation();
                            }
                        }
                        else
                        {
                            logic.RemoveTransformation();
                        }
                    }
                    else
                    {
                        // A failed TrySetTransformation ends the action with the drink kept; when
                        // the trigger global is missing or false, no transformation is tried and
                        // the drink is still consumed.
                        if (!transformComponent.AllowTransformationTrigger.IsNullOrEmpty())
                        {
                            bool trigger;
                            if (ServerContext.VillageDirector.Village.Globals.TryGetValue(transformComponent.AllowTransformationTrigger, out trigger)
                                && trigger)
                                if (!logic.TrySetTransformation(transformComponent.Outfit, transformComponent.Design, transformComponent.Forced))
                                {
                                    RunAnimation(entity, "dornenor.emote.Drink.end", "End");
                                    return;
                                }
                        }
                        else if (!logic.TrySetTransformation(transformComponent.Outfit, transformComponent.Design, transformComponent.Forced))
                        {
                            RunAnimation(entity, "dornenor.emote.Drink.end", "End");
                            return;
                        }
                    }
                }

                // Additions run before removals, so a status named in both lists ends up removed.
                var statusComponent = edible.GetComponents().GetOrDefault<AppliesStatusComponent>();
                if (statusComponent != null)
                {
                    foreach (var status in statusComponent.GetStatuses())
                    {
                        logic.StatusManager.AddStatus(status);
                    }

                    foreach (var status in statusComponent.GetRemoves())
                    {
                        logic.StatusManager.RemoveStatus(status);
                    }
                }

                // If the edible is a separate part of the held craft item, the held item becomes a
                // copy with that part replaced by left, which may be null; otherwise it becomes
                // the leftover or nothing.
                if (!craft.Same(edible))
                {
                    logic.ItemFacade.ConsumeOneActiveItemAndProduceItem(new ItemStack(craft.CopyAndReplaceOneItemWithAnother(edible, left), 1), facade);
                }
                else if (left != null)
                {
                    logic.ItemFacade.ConsumeOneActiveItemAndProduceItem(new ItemStack(left, 1), facade);
                }
                else
                {
                    logic.ItemFacade.ConsumeOneActiveItemAndProduceItem(ItemStack.Null, facade);
                }

                RunAnimation(entity, "dornenor.emote.Drink.end", "End");
                return;
            }

            LoopAnim(entity, facade);
        }

        public void EndFail(Entity entity, EntityUniverseFacade facade)
        {
            entity.Logic.ActionFacade.NoNextAction();
            OnCancel(entity);
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            entity.Logic.ActionFacade.NoNextAction();
            OnCancel(entity);
        }

        protected override void OnCancel(Entity entity)
        {
            base.OnCancel(entity);
            // -1 marks no drink in progress until Start writes 0 again.
            entity.Logic.ActionFacade.SetActionCookie("charge", -1);
        }

        public override string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.Drink";
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, "dornenor.emote.Drink.begin", "Begin");
            entity.Logic.ActionFacade.SetActionCookie("charge", 0);
        }
    }
}
