/*
 * Sells several inventory stacks in one command. The config carries a "count" and sub-blobs keyed
 * "0", "1" and so on, each holding an "index" and a "quantity" that defaults to 1. Each entry is
 * capped at its slot's count, and entries without a pricing component or with nothing to sell are
 * skipped without stopping the batch.
 */
using Plukit.Base;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class InventorySellMultipleItemsCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "sellItems";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            if (!entity.Logic.CanChangeActiveItem()) return;
            // The count is re-read from the config on each pass; when it is absent there are no
            // entries.
            for (var n = 0; n < config.GetLong("count", 0); ++n)
            {
                var sub = config.GetBlob(IntegerStrings.ToString(n));
                var index = (int)sub.GetLong("index");
                var amount = (int)sub.GetLong("quantity", 1);
                var currentStack = entity.Inventory.GetItemStack(index);
                if (amount > currentStack.Count)
                    amount = currentStack.Count;
                if (currentStack.Item.GetComponents().GetOrDefault<PricingComponent>() == null) continue;
                if (amount == 0) continue;
                var amountStack = new ItemStack(currentStack.Item, amount);
                // The price is taken before the items are removed; in creative mode it is computed
                // but never paid.
                var totalCost = facade.GetItemSellPrice(logic, currentStack.Item) * amount;
                entity.Inventory.ConsumeItem(amountStack, "");
                if (logic.CreativeModeEnabled()) continue;
                entity.Inventory.AdjustMoney(totalCost, false);
                facade.RegisterItemSale(currentStack);
                var sellPrice = facade.GetItemSellPrice(logic, currentStack.Item);
                var buyPrice = facade.GetItemBuyPrice(logic, currentStack.Item);
                logic.ShowItemPrice(new Items.Pricing.ItemPriceInfo(currentStack.Item.GetItemCode(), sellPrice, buyPrice));
            }
        }
    }
}
