/*
 * Buys a stack of the item described in the config and places it in the inventory. The "mode"
 * picks the slot: drag keeps the requested index and tops up a matching stack, firstFreeSlot
 * searches for room, and any other mode keeps the config index. Creative mode skips payment and
 * gives any overflow back to the inventory. Otherwise it charges buy price times count through
 * AttemptPurchase and then shows the item's current prices.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.Player
{
    public sealed class InventoryBuyItemCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "buyItem";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var index = (int)config.GetLong("index", -1);
            var quantity = config.GetLong("quantity", 1);
            // Rejects zero, negative and above-int quantities before the int cast, which would
            // otherwise wrap.
            if (quantity <= 0 || quantity > int.MaxValue)
            {
                return;
            }
            var itemStack = new ItemStack(GameContext.ItemDatabase.SpawnItem(config.GetBlob("item"), null), (int)quantity);
            if (itemStack.IsNull())
            {
                return;
            }

            switch (config.GetString("mode"))
            {
                case "drag":
                    // In creative mode drag keeps the index as given and leaves the merge to
                    // CombineOrReplaceItem.
                    if (logic.CreativeModeEnabled()) { break; }
                    var existing = entity.Inventory.GetItemStack(index);
                    if (existing.Item.Same(itemStack.Item))
                    {
                        // Caps the purchase at the room left in the existing stack, e.g. limit 99
                        // with 95 held and 10 requested buys 4; a full stack gives 0 and falls
                        // through to the free-slot search.
                        var amountFree = Math.Min(itemStack.Count, itemStack.Item.Configuration.StackSizeLimit - existing.Count);
                        if (amountFree == 0) goto case "firstFreeSlot";
                        itemStack.Count = amountFree;
                    }
                    else
                    {
                        goto case "firstFreeSlot";
                    }
                    break;
                case "firstFreeSlot":
                    if (!entity.Inventory.TryGetFindSlotFor(itemStack, out index))
                    {
                        var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", entity.Step, NotificationParams.EmptyParams);
                        logic.ShowNotification(notification);
                        return;
                    }
                    break;
            }

            // Computed after the count may have been capped, so only the units actually placed are
            // charged.
            var totalCost = logic.CreativeModeEnabled() ? 0 : (facade.GetItemBuyPrice(logic, itemStack.Item) * itemStack.Count);
            if (logic.CreativeModeEnabled())
            {
                var over = entity.Inventory.CombineOrReplaceItem(index, itemStack);
                entity.Inventory.GiveItem(over, false);
                return;
            }

            if (!entity.Inventory.AttemptPurchase(itemStack, index, totalCost, facade))
            {
                var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.shipping.notEnoughMoney", entity.Step, NotificationParams.EmptyParams);
                logic.ShowNotification(notification);
                return;
            }

            facade.RegisterItemPurchase(itemStack);
            if (!itemStack.Item.GetComponents().Contains<Items.ItemComponents.PricingComponent>()) return;
            var sellPrice = facade.GetItemSellPrice(logic, itemStack.Item);
            var buyPrice = facade.GetItemBuyPrice(logic, itemStack.Item);
            logic.ShowItemPrice(new Items.Pricing.ItemPriceInfo(itemStack.Item.GetItemCode(), sellPrice, buyPrice));
        }
    }
}
