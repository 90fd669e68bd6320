/*
 * Handles "orderItem" by spawning an item from the "item" blob and queuing a stack of "count"
 * copies (default 1) as an order for the entity.
 */
using Plukit.Base;
using Dornenor.Items.ItemComponents;
using Dornenor.Items.Pricing;
using Dornenor.Logic;

namespace Dornenor.Player {
	public sealed class OrderItemCommand : IPlayerExtendedCommand {
		public string Kind() {
			return "orderItem";
		}

		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade) {
			var item = GameContext.ItemDatabase.SpawnItem(config.GetBlob("item"), null);
			var count = (int)config.GetLong("count", 1);

			var q = new ItemStack(item, count);

			// If the order is rejected, the method stops here. Otherwise, items with a
			// PricingComponent also send their sell and buy prices to the player.
			if (!facade.TryQueueItemsForOrder(q, entity)) {
				return;
			}

			if (item.GetComponents().Contains<PricingComponent>()) {
				var sellPrice = facade.GetItemSellPrice(logic, item);
				var buyPrice = facade.GetItemBuyPrice(logic, item);
				logic.ShowItemPrice(new ItemPriceInfo(item.GetItemCode(), sellPrice, buyPrice));
			}
		}
	}
}
