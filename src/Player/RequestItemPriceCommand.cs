/*
 * Handles "requestItemPrices" by spawning each requested item and sending the player a list of
 * sell and buy prices.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items.Pricing;
using Dornenor.Logic;

namespace Dornenor.Player {
	public sealed class RequestItemPriceCommand : IPlayerExtendedCommand {
		public static string KindCode {
			get { return "requestItemPrices"; }
		}
		
		public string Kind() {
			return KindCode;
		}
		
		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade) {
			var prices = new List<ItemPriceInfo>();

			// Requests sit under the keys "0" to count - 1, each with an "item" sub-blob. When
			// there is no count, an empty list is still sent.
			for (var i = 0; i < config.GetLong("count", 0); i++) {
				var blob = config.GetBlob(IntegerStrings.ToString(i));
				var item = GameContext.ItemDatabase.SpawnItem(blob.GetBlob("item"), null	);
				var sellPrice = facade.GetItemSellPrice(logic, item);
				var buyPrice = facade.GetItemBuyPrice(logic, item);
				prices.Add(new ItemPriceInfo(item.GetItemCode(), sellPrice, buyPrice));
			}

			logic.ShowItemPrices(prices);
		}
	}
}
