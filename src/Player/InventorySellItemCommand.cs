/*
 * Sells part of one inventory stack for money. The amount comes from "amountType" applied to the
 * client's "heldQuantity" and is then capped at the stack's real count. Outside creative mode,
 * items without a pricing component are refused; in creative mode items are removed but no money
 * changes hands.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.Player
{
    public sealed class InventorySellItemCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "sellItem";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var index = (int)config.GetLong("index");
            var type = config.GetString("amountType");
            var heldAmount = (int)config.GetLong("heldQuantity", 0);
            var currentStack = entity.Inventory.GetItemStack(index);
            if (currentStack.IsNull()) return;

            int amount;
            switch (type)
            {
                case "single":
                    amount = 1;
                    break;
                case "half":
                    // Integer division: holding 5 sells 2, and holding 1 gives 0, which ends the
                    // command below.
                    amount = heldAmount / 2;
                    break;
                case "all":
                    amount = heldAmount;
                    break;
                default:
                    amount = 0;
                    break;
            }

            if (amount == 0) return;
            // Caps to what the slot holds, e.g. a heldQuantity of 50 on a stack of 12 sells 12.
            if (amount > currentStack.Count) amount = currentStack.Count;

            if (currentStack.Item.GetComponents().GetOrDefault<Items.ItemComponents.PricingComponent>() == null && !logic.CreativeModeEnabled())
            {
                var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.notSellable", entity.Step, NotificationParams.EmptyParams);
                logic.ShowNotification(notification);
                return;
            }

            // Checked after the pricing refusal, so the not-sellable notification can appear even
            // when the active item is locked.
            if (!entity.Logic.CanChangeActiveItem()) return;

            var amountStack = new ItemStack(currentStack.Item, amount);
            entity.Inventory.ConsumeItem(amountStack, index, "");

            if (logic.CreativeModeEnabled()) return;
            // Money is the per-unit sell price times the capped amount, added only after the items
            // are consumed.
            var totalCost = facade.GetItemSellPrice(logic, currentStack.Item) * amount;
            entity.Inventory.AdjustMoney(totalCost, false);
            facade.RegisterItemSale(currentStack);
            var sellPrice = facade.GetItemSellPrice(logic, currentStack.Item);
            var buyPrice = facade.GetItemBuyPrice(logic, currentStack.Item);
            logic.ShowItemPrice(new Items.Pricing.ItemPriceInfo(currentStack.Item.GetItemCode(), sellPrice, buyPrice));
        }
    }
}
