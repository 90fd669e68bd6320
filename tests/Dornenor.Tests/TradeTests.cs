using System;
using System.Linq;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Trade, played as the client plays it: console lines, extended actions and the avatar state
    /// (cursor, nearest dock site, held slot, main and alt clicks) in AvatarUpdate packets; the
    /// result is read from the player's entity updates (money, inventory, notifications).
    /// </summary>
    public class TradeTests {
        private const string Crate = "dornenor.tile.shipping.ShippingCrate";
        private const string Turnip = "dornenor.plant.crop.Turnip";
        private static readonly Vector3I Up = new Vector3I(0, 1, 0);

        private static long Money(JoinedClient client) {
            return client.Player.FetchBlob("inventory").GetLong("currency", 100);
        }

        /// <summary>The crate entity as the subscribed chunk shows it (its logic blob), or null.</summary>
        private static Blob CrateLogic(JoinedClient client) {
            var crate = client.Entities.Values.FirstOrDefault(entity => entity.FetchBlob("logic").GetString("tile", "") == Crate);
            return crate == null ? null : crate.FetchBlob("logic");
        }

        /// <summary>How many stacks the crate's sell site holds, as the crate entity (subscribed chunk) shows it: -1 one, 0 none.</summary>
        private static long SellSiteLength(JoinedClient client) {
            var crate = CrateLogic(client);
            return crate == null ? 1 : crate.FetchBlob("dockSites").FetchBlob("0").GetLong("dockedItemsLength", 1);
        }

        /// <summary>A shop or catalogue action on Turnip seeds, as InventoryBuyItemCommand / OrderItemCommand read it.</summary>
        private static Blob Seeds(string action, int count) {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("action", action);
            blob.SetString("mode", "firstFreeSlot");
            blob.SetLong("quantity", count);
            blob.SetLong("count", count);
            var item = blob.FetchBlob("item");
            item.SetString("kind", "dornenor.item.Seed");
            item.SetString("plant", Turnip);
            return blob;
        }

        /// <summary>The crate placed by the player on dry ground beside it is the player's (shipping.Claimed).</summary>
        private static Vector3I PlaceCrate(JoinedClient client) {
            // The first ground beside the player that is dry land with open air above takes the crate.
            var ground = new[] { 2, -2, 3, -3 }.SelectMany(d => new[] { client.Ground(d), client.Ground(0, d) })
                .First(at => client.TileAt(at) != "dornenor.tile.ocean.OceanTile" && client.TileAt(at + Up) == "dornenor.tile.Sky");
            client.Place(Crate, ground);
            client.Until(() => client.Notified("dornenor.notifications.shipping.Claimed"), "the crate claimed");
            return ground + Up;
        }

        /// <summary>Once the crate shows its filled inbox (inboxState "full"), wakes the player after the night and opens the crate (alt on its inbox) until what it holds has reached the player.</summary>
        private static void Open(JoinedClient client, Vector3I crate, Func<bool> received, string what) {
            client.Until(() => CrateLogic(client) != null && CrateLogic(client).FetchBlob("actionCookie").GetString("inboxState", "") == "full", "the crate filled overnight");
            client.Wake();
            client.Aim(crate);
            client.Docking["nearestSite"] = "inbox";
            client.Docking["nearestFreeSite"] = "";
            client.Until(() => { client.Click(ControlAxis.Alt); return received(); }, what);
        }

        /// <summary>
        /// Shipping box and ordering: the crate the player places is the player's; an order the player
        /// cannot afford is refused with its notification and costs nothing; an affordable one from the
        /// catalogue is paid for (10 a seed), is delivered to the crate overnight and reaches the player when the crate is opened.
        /// </summary>
        [LiveFact]
        public void PlacedCrateIsThePlayersAndOrdersArePaidAndDeliveredToIt() {
            using (var client = JoinedClient.WithCheats(JoinedClient.DryLand)) {
                var crate = PlaceCrate(client);
                client.Subscribe(crate);
                Assert.Equal(Crate, client.TileAt(crate));
                client.Avatar(Seeds("orderItem", 20));
                client.Until(() => client.Notified("dornenor.notifications.shipping.notEnoughMoney"), "the dear order refused");
                client.Avatar(Seeds("orderItem", 3));
                client.Until(() => client.Notified("dornenor.notifications.shipping.OrderSuccess") && Money(client) == 70, "the order paid");
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                Open(client, crate, () => client.SlotOf(Turnip) >= 0 && client.Item(client.SlotOf(Turnip)).GetLong("quantity", 0) == 3, "the three seeds taken from the crate");
                Assert.Equal(70, Money(client));
            }
        }

        /// <summary>Shipping job: two seeds docked on the placed crate's sell site leave the inventory; after the night they are gone, their sale is paid into the crate, and opening the crate pays the player.</summary>
        [LiveFact]
        public void ShippedItemsAreSoldOvernightIntoTheCrate() {
            using (var client = JoinedClient.WithCheats(JoinedClient.DryLand)) {
                var crate = PlaceCrate(client);
                client.Subscribe(crate);
                client.Avatar(Seeds("buyItem", 2));
                client.Until(() => Money(client) == 80 && client.SlotOf(Turnip) >= 0, "two seeds bought");
                client.Slot = client.SlotOf(Turnip);
                client.Aim(crate);
                client.Docking["nearestSite"] = client.Docking["nearestFreeSite"] = "sell";
                client.Avatar(); // the aim reaches the server before the click, as the client's cursor does
                System.Threading.Thread.Sleep(1500);
                client.Click(ControlAxis.Main);
                client.Until(() => client.SlotOf(Turnip) < 0 && SellSiteLength(client) == -1, "the seeds docked");
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                client.Until(() => SellSiteLength(client) == 0, "the sold seeds gone from the crate");
                Assert.True(client.SlotOf(Turnip) < 0);
                Open(client, crate, () => Money(client) == 92, "the sale (2 seeds at 6) paid to the player");
            }
        }
    }
}
