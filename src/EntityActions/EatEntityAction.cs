/*
 * Runs a hold-to-eat action whose progress lives in the "state", "timestep" and "charge" action
 * cookies. The begin emote leads into repeated loop emotes. Each Loop pass raises charge by one
 * while a per-tick update spawns crumbs and fails the action if the main control is released. Once
 * charge reaches EatTime, transformation effects and statuses from the food's components are
 * applied in that order. One held item is then replaced by its leftover, or by a copy of the held
 * item with the edible part swapped out.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.EntityActions
{
    internal sealed class EatEntityAction : EntityActionDriver
    {
        public EatEntityAction()
        {
            // Begin reuses LoopAnim, so the first loop emote starts as soon as the begin emote
            // finishes.
            RegisterState("Begin", LoopAnim, true);
            RegisterState("Loop", Loop, true, LoopUpdate);
            RegisterState("End", End, true);
            RegisterState("EndFail", EndFail, true);
        }

        /// <summary>
        /// Each call queues Loop to run after one loop emote and replays the food's sound if it has
        /// one.
        /// </summary>
        public void LoopAnim(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, "dornenor.emote.Eat.loop", "Loop");

            ConsumableComponent component;
            if (!TryGetConsumableComponent(entity, out component) ||
                string.IsNullOrEmpty(component.Sound))
            {
                return;
            }

            BaseEffects.PlaySound(entity, component.Sound, -1);
        }

        public void LoopUpdate(Entity entity, EntityUniverseFacade facade)
        {
            // Runs every tick in Loop; a release plays the end emote into EndFail, so nothing is
            // eaten.
            if (!entity.Controller.ControlState(ControlAxis.Main).Down)
            {
                RunAnimation(entity, "dornenor.emote.Eat.end", "EndFail");
            }
            else
            {
                ConsumableComponent component;
                // Food without a consumable component gives no crumbs, but eating goes on.
                if (!TryGetConsumableComponent(entity, out component)) { return; }

                var head = entity.Logic.Heading().ToVector();

                BaseEffects.BreakTileEffect(entity, "", component.Particles,
                    entity.Physics.Position + (head * Constants.MouthVectorMultFromHead) + Constants.MouthOffsetFromHead,
                    component.Colour);
            }
        }

        /// <summary>
        /// Gives false and a null component when the held stack has no craft item, the craft item
        /// has no edible, or the edible lacks a ConsumableComponent.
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
            // A missing cookie reads as 0 and becomes 1 on the first pass.
            var charge = (int)entity.Logic.ActionFacade.GetActionCookie("charge", 0);
            charge++;
            entity.Logic.ActionFacade.SetActionCookie("charge", charge);

            var activeItem = entity.Inventory.ActiveItem();
            var craft = activeItem.Item as CraftItem;
            if (craft == null)
            {
                RunAnimation(entity, "dornenor.emote.Eat.end", "EndFail");
                return;
            }

            var edible = craft.FindEdible();
            // Losing the edible or releasing the main control fails the action before the charge
            // test.
            if (edible == null || !entity.Controller.ControlState(ControlAxis.Main).Down)
            {
                RunAnimation(entity, "dornenor.emote.Eat.end", "EndFail");
                return;
            }

            // Example: with EatTime 4, passes 1 to 3 call LoopAnim again and pass 4 eats.
            if (charge >= edible.Configuration.EatTime)
            {
                var logic = entity.PlayerEntityLogic;

                CraftItem left = null;

                if (edible.Configuration.LeftOver != null)
                {
                    left = GameContext.ItemDatabase.SpawnItem(edible.Configuration.LeftOver, null) as CraftItem;
                }

                var transformComponent = edible.GetComponents().GetOrDefault<AppliesTransformationComponent>();
                if (transformComponent != null)
                {
                    // Removal only acts on a transformed player; otherwise the action ends in End
                    // with the food kept and no statuses applied.
                    if (transformComponent.Remove)
                    {
                        if (!logic.StatusManager.HasEffect(PlayerStatusEffects.Transformed))
                        {
                            RunAnimation(entity, "dornenor.emote.Eat.end", "End");
                            return;
                        }

                        // A named trigger gates removal on a true village global of that name; the
                        // food is eaten whether or not removal happened.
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
                        // A transformation is attempted only when the named global is true; when
                        // it is attempted and fails, the food is kept.
                        if (!transformComponent.AllowTransformationTrigger.IsNullOrEmpty())
                        {
                            bool trigger;
                            if (ServerContext.VillageDirector.Village.Globals.TryGetValue(transformComponent.AllowTransformationTrigger, out trigger)
                                && trigger)
                            if (!logic.TrySetTransformation(transformComponent.Outfit, transformComponent.Design, transformComponent.Forced))
                            {
                                RunAnimation(entity, "dornenor.emote.Eat.end", "End");
                                return;
                            }
                        }
                        else if (!logic.TrySetTransformation(transformComponent.Outfit, transformComponent.Design, transformComponent.Forced))
                        {
                            RunAnimation(entity, "dornenor.emote.Eat.end", "End");
                            return;
                        }
                    }
                }

                // Statuses are added first and removed second, so a status in both lists is
                // removed.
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

                // ReferenceEquals tests object identity: when the edible is a different object
                // from the held craft item, a copy of the held item with the edible replaced by
                // left is produced.
                if (!ReferenceEquals(craft, edible))
                {
                    logic.ItemFacade.ConsumeOneActiveItemAndProduceItem(new ItemStack(craft.CopyAndReplaceOneItemWithAnother(edible, left), 1), facade);
                }
                else if (left != null)
                {
                    logic.ItemFacade.ConsumeOneActiveItemAndProduceItem(new ItemStack(left, 1), facade);
                }
                else
                {
                    // ItemStack.Null as the product consumes one item and gives nothing back.
                    logic.ItemFacade.ConsumeOneActiveItemAndProduceItem(ItemStack.Null, facade);
                }

                RunAnimation(entity, "dornenor.emote.Eat.end", "End");
                return;
            }

            LoopAnim(entity, facade);
        }

        /// <summary>
        /// EndFail and End both clear the next action and reset state through OnCancel.
        /// </summary>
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
            // -1 marks that no charge is in progress until Start writes 0.
            entity.Logic.ActionFacade.SetActionCookie("charge", -1);
        }

        public override string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.Eat";
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            RunAnimation(entity, "dornenor.emote.Eat.begin", "Begin");
            entity.Logic.ActionFacade.SetActionCookie("charge", 0);
        }
    }
}
