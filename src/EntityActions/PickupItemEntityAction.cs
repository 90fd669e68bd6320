/*
 * Picks up the dropped item the player is looking at, together with nearby drops of the same item.
 * Start uses ScanForPickup to find a target. If one is found, TakeItems runs at once and the
 * pickup animation goes through Pickup to End, which stops the chain; if none is found, no next
 * action is queued. TakeItems checks the target again, gathers entities within the dropped-item
 * pickup radius whose stack is the same item, and gives each takeable stack that at least partly
 * fits in the inventory. The inventory-full notification is sent at most once per call. The entity
 * list comes from a pool and is returned in a finally block.
 */
using Dornenor.Core;
using Dornenor.Entities;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Plukit.Base;

namespace Dornenor.EntityActions
{
    internal sealed class PickupItemEntityAction : EntityActionDriver
    {
        public PickupItemEntityAction()
        {
            this.RegisterState("Pickup", this.Pickup);
            this.RegisterState("End", this.End);
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.PickupItem";
        }

        public override string Kind()
        {
            return KindCode();
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            EntityId pickupEntity;
            if (this.ScanForPickup(entity, facade, out pickupEntity))
            {
                PickupItemEntityAction.TakeItems(entity, facade, pickupEntity);
                this.RunAnimation(entity, "dornenor.emote.PickupItem.begin", "Pickup");
            }
            else
            {
                entity.Logic.ActionFacade.NoNextAction();
            }
        }

        /// <summary>
        /// Succeeds only when the looked-at entity exists, has item logic and can be picked up. Any
        /// failure leaves the null id and returns false.
        /// </summary>
        private bool ScanForPickup(Entity entity, EntityUniverseFacade facade, out EntityId pickupEntity)
        {
            pickupEntity = EntityId.NullEntityId;

            EntityId found;
            if (entity.Logic.ItemFacade.LookingAtEntity(out found))
            {
                Entity item;
                if (facade.TryGetEntity(found, out item))
                {
                    var ilogic = item.ItemEntityLogic;
                    if (ilogic != null)
                    {
                        if (ilogic.CanBePickedUp())
                        {
                            pickupEntity = found;
                        }
                    }
                }
            }

            // The null entity id is the failure marker, so the result is derived from whether a
            // target id was written.
            return pickupEntity != EntityId.NullEntityId;
        }

        /// <summary>
        /// Because it takes only an id, it repeats the existence, item-logic and pick-up checks
        /// before taking anything.
        /// </summary>
        public static void TakeItems(Entity entity, EntityUniverseFacade facade, EntityId pickupEntity)
        {
            // This player reference is only used to guard the inventory-full notification.
            var player = entity.PlayerEntityLogic;

            Entity item;
            if (facade.TryGetEntity(pickupEntity, out item))
            {
                var ilogic = item.ItemEntityLogic;
                if (ilogic != null)
                {
                    if (ilogic.CanBePickedUp())
                    {
                        Lyst<Entity> foundEntities = Allocator.EntityLystAllocator.Allocate();
                        try
                        {
                            // The search is centred on the target's position, and matching uses
                            // Same against the target's stack item, so only pick-up-able drops of
                            // the same item are collected.
                            facade.FindAllEntitiesInRange(foundEntities, item.Physics.Position, Constants.DroppedItemPickupRadius, delegate(Entity ent)
                            {
                                var itemEntityLogic = ent.ItemEntityLogic;
                                if (itemEntityLogic != null)
                                {
                                    return itemEntityLogic.CanBePickedUp() && itemEntityLogic.Stack.Item.Same(ilogic.Stack.Item);
                                }
                                return false;
                            });
                            var inventoryFullNotificationSent = false;
                            foreach (var currentItem in foundEntities)
                            {
                                var itemEntityLogic = currentItem.ItemEntityLogic;
                                // Found drops that are not takeable are skipped without any
                                // notification.
                                if (!itemEntityLogic.Takeable())
                                {
                                    continue;
                                }
                                // It is enough for part of the stack to fit. The whole stack is
                                // passed to GiveItem and the drop is then taken by this entity.
                                if (entity.PlayerEntityLogic.CanFitSomeOfStackInInventory(itemEntityLogic.Stack))
                                {
                                    // The achievement flag comes from the original target's logic
                                    // for every stack picked up, not from each drop's own logic.
                                    entity.PlayerEntityLogic.GiveItem(itemEntityLogic.Stack, facade, ilogic.AchievementValid);
                                    itemEntityLogic.Take(entity);
                                }
                                else
                                {
                                    // The flag keeps several non-fitting stacks from producing
                                    // more than one inventory-full notification.
                                    if (player != null && !inventoryFullNotificationSent)
                                    {
                                        var n = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", entity.Step, NotificationParams.EmptyParams, false);
                                        player.ShowNotification(n);
                                        inventoryFullNotificationSent = true;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // The list is emptied before release so the pooled list holds no
                            // entity references when it is reused.
                            foundEntities.Clear();
                            Allocator.EntityLystAllocator.Release(ref foundEntities);
                        }
                    }
                }
            }
        }

        public void Pickup(Entity entity, EntityUniverseFacade facade)
        {
            this.RunAnimation(entity, "dornenor.emote.PickupItem.end", "End");
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            entity.Logic.ActionFacade.NoNextAction();
        }
    }
}
