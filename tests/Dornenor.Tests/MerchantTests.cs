using System.Linq;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// The merchant, played as the client plays it: console lines and the avatar state (aim, held
    /// slot, dock sites, looked-at docked item, main and alt clicks) in AvatarUpdate packets; the
    /// result is read from tile answers and the entity updates (stall stock, money, inventory,
    /// notifications).
    /// </summary>
    public class MerchantTests {
        private const string Stall = "dornenor.tile.merchant.SeedStall";
        private const string SellBox = "dornenor.tile.merchant.SellBox";
        private const string Turnip = "dornenor.plant.crop.Turnip";
        private static readonly Vector3I Up = new Vector3I(0, 1, 0);

        private static long Money(JoinedClient client) {
            return client.Player.FetchBlob("inventory").GetLong("currency", 100);
        }

        /// <summary>An open-air tile on the ground beside the player with open air at each offset from it too.</summary>
        private static Vector3I Spot(JoinedClient client, params Vector3I[] clear) {
            for (var dx = 2; ; dx++) {
                var at = client.Ground(dx) + Up;
                if (clear.All(offset => client.TileAt(at + offset) == "dornenor.tile.Sky")) return at;
                Assert.True(dx < 12, "no clear spot beside the player");
            }
        }

        /// <summary>The tile-state entity of a dock tile at a location, as the server sent it; null while not seen.</summary>
        private static Blob Dock(JoinedClient client, Vector3I at) {
            return client.Entities.Values.Select(entity => entity.FetchBlob("logic"))
                .FirstOrDefault(logic => logic.Contains("dockSites") && logic.Contains("location") && logic.FetchBlob("location").GetVector3I() == at);
        }

        /// <summary>
        /// Merchant job: with a VIP-merchant totem in the village, the next day (/advanceTime 24) the
        /// village brings the merchant, whose totem sets up the stall behind it and the sell box beside;
        /// the player buys two seeds from the stall (alt on its stock) and sells them back through the
        /// sell box (main docks them, alt sells), and the money follows; a tool stays unbuyable.
        /// </summary>
        [LiveFact]
        public void MerchantArrivesOnItsDayAndTradesAtItsStall() {
            using (var client = JoinedClient.WithCheats(JoinedClient.DryLand)) {
                // The merchant's totem goes in front of the VIP totem (its frontSide), the stall two behind that.
                var vip = Spot(client, new Vector3I(0, 0, 1), new Vector3I(0, 0, -1), new Vector3I(1, 0, -1));
                var stall = vip + new Vector3I(0, 0, -1);
                var box = vip + new Vector3I(1, 0, -1);
                client.Place("dornenor.tile.village.VIPMerchantTotem", vip - Up);
                client.Subscribe(stall, box);
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                client.Wake();
                client.Until(() => client.TileAt(stall) == Stall && client.TileAt(box) == SellBox, "the stall and sell box");
                client.Until(() => Dock(client, stall) != null, "the stall's dock");
                var stock = Dock(client, stall).FetchBlob("dockSites").FetchBlob("0");
                client.Until(() => stock.FetchBlob("dockedItem").FetchBlob("item").GetString("plant", "") == Turnip, "seeds on the stall");

                // The shop screen's buyItem for a tool, which has no pricing ("should not be buyable"), is refused.
                client.Avatar(BuyItem("dornenor.item.tool.Hoe"));
                client.Aim(stall);
                client.Docking["dockedItemDockSite"] = "stock";
                client.LookingAtDockedItem = stock.FetchBlob("dockedItem").FetchBlob("item");
                client.LookingAtDockedItemCount = 2;
                client.Idle();
                client.Click(ControlAxis.Alt);
                client.Until(() => client.SlotOf(Turnip) >= 0 && Money(client) == 80, "two seeds bought for 20");
                Assert.Equal(2, client.Item(client.SlotOf(Turnip)).GetLong("quantity"));
                Assert.True(client.Notified("dornenor.notifications.merchant.paid"));
                Assert.True(client.SlotOf("dornenor.item.tool.Hoe") < 0);
                // The shop screen's sellItem (a hotbar slot quick-added, as CreativeCatalogueController sends it) for a shovel, which has no pricing, is refused.
                Assert.Equal("commands.spawnItem.success", client.Command("/spawnitem dornenor.item.tool.Shovel")[0]);
                client.Until(() => client.SlotOf("dornenor.item.tool.Shovel") >= 0, "the shovel");
                var sell = BlobAllocator.Blob(true);
                sell.SetString("action", "sellItem");
                sell.SetLong("index", client.SlotOf("dornenor.item.tool.Shovel"));
                sell.SetString("amountType", "single");
                client.Avatar(sell);
                client.Until(() => client.Notified("dornenor.notifications.notSellable"), "the shovel refused");
                Assert.True(client.SlotOf("dornenor.item.tool.Shovel") >= 0);

                client.Docking.Clear();
                client.LookingAtDockedItem = null;
                client.LookingAtDockedItemCount = 0;
                client.Aim(box);
                client.Avatar(); // looking at the sell box brings up its dock, as the client's cursor does
                client.Until(() => Dock(client, box) != null, "the sell box's dock");
                client.Slot = client.SlotOf(Turnip);
                client.Docking["nearestFreeSite"] = "sell";
                client.Docking["nearestSite"] = "sell";
                client.Idle();
                client.Click(ControlAxis.Main);
                client.Until(() => client.SlotOf(Turnip) < 0, "the seeds docked on the sell box");
                client.Idle();
                client.Click(ControlAxis.Alt);
                client.Until(() => client.Notified("dornenor.notifications.merchant.received") && Money(client) != 80, "the sale paid");
                // The Turnip seed's sellPrice (6) each, at full price as no seed was sold before.
                Assert.Equal(80 + 2 * 6, Money(client));
            }
        }

        /// <summary>The shop screen's purchase of one item into the first free slot, as InventoryBuyItemCommand reads it.</summary>
        private static Blob BuyItem(string code) {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("action", "buyItem");
            blob.SetString("mode", "firstFreeSlot");
            blob.SetLong("quantity", 1);
            blob.FetchBlob("item").SetString("code", code);
            return blob;
        }
    }
}
