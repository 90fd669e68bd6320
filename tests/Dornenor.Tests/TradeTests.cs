using System;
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

        private static JoinedClient Join() {
            var client = new JoinedClient();
            try {
                Assert.Equal("commands.enablecheats.success", client.Command("/enablecheats")[0]);
            } catch {
                client.Dispose();
                throw;
            }
            return client;
        }

        private static long Money(JoinedClient client) {
            return client.Player.FetchBlob("inventory").GetLong("currency", 100);
        }

        /// <summary>The first slot whose item names the value (its tile, plant or kind), or -1.</summary>
        private static int SlotOf(JoinedClient client, string value) {
            for (var i = 0; i < 40; i++) {
                var item = client.Item(i);
                if (item == null) continue;
                foreach (var key in new[] { "tile", "plant", "kind" })
                    if (item.GetString(key, "") == value) return i;
            }
            return -1;
        }

        /// <summary>Whether the player's notifications (as PlayerEntityLogic stores them) show the code now.</summary>
        private static bool Notified(JoinedClient client, string code) {
            var list = client.Player.FetchBlob("logic").FetchBlob("notifications");
            for (var i = 0; i < list.GetLong("count", 0); i++)
                if (list.FetchBlob(IntegerStrings.ToString(i)).GetString("code", "") == "dornenor.notifications." + code) return true;
            return false;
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

        /// <summary>An open-air tile beside the player, two up; on the ground below it when asked.</summary>
        private static Vector3I Spot(JoinedClient client, int along, bool ground = false) {
            var at = client.Player.FetchBlob("physics").FetchBlob("position").GetVector3D();
            var spot = new Vector3I((int)Math.Floor(at.X) + along, (int)Math.Floor(at.Y) + 2, (int)Math.Floor(at.Z));
            client.Until(() => TileAt(client, spot) != null, "the chunk loaded");
            while (ground && TileAt(client, spot - Up) == "dornenor.tile.Sky") spot -= Up;
            return spot;
        }

        /// <summary>The tile code at a location as /tileAt answers it; null while its chunk is not loaded.</summary>
        private static string TileAt(JoinedClient client, Vector3I at) {
            var answer = client.Command("/tileAt " + at.X + "," + at.Y + "," + at.Z);
            return answer[0].StartsWith("commands.tileAt.success") ? answer[1] : null;
        }

        /// <summary>Places the tile of a placer (/spawntile) with a main click at the spot.</summary>
        private static void Place(JoinedClient client, string tile, Vector3I at) {
            client.Until(() => TileAt(client, at) != null, "the chunk loaded");
            Assert.Equal("commands.spawnTile.success", client.Command("/spawntile " + tile)[0]);
            client.Until(() => SlotOf(client, tile) >= 0, tile);
            Aim(client, at - Up, at, "", "");
            client.Slot = SlotOf(client, tile);
            client.Click(ControlAxis.Main);
            client.Until(() => SlotOf(client, tile) < 0, tile + " placed");
        }

        private static void Aim(JoinedClient client, Vector3I cursor, Vector3I adjacent, string site, string freeSite) {
            client.Cursor = cursor;
            client.Adjacent = adjacent;
            client.LookingAtTile = true;
            client.Docking["nearestSite"] = site;
            client.Docking["nearestFreeSite"] = freeSite;
        }

        /// <summary>The crate placed by the player is the player's (shipping.Claimed).</summary>
        private static Vector3I PlaceCrate(JoinedClient client) {
            var at = Spot(client, 2, true);
            Place(client, Crate, at);
            client.Until(() => Notified(client, "shipping.Claimed"), "the crate claimed");
            return at;
        }

        /// <summary>
        /// Shipping box and ordering: the crate the player places is the player's; an order the player
        /// cannot afford is refused with its notification and costs nothing; an affordable one from the
        /// catalogue is paid for (10 a seed) and is delivered to the crate overnight.
        /// </summary>
        [LiveFact]
        public void PlacedCrateIsThePlayersAndOrdersArePaidAndDeliveredToIt() {
            using (var client = Join()) {
                var crate = PlaceCrate(client);
                Assert.Equal(Crate, TileAt(client, crate));
                client.Avatar(Seeds("orderItem", 20));
                client.Until(() => Notified(client, "shipping.notEnoughMoney"), "the dear order refused");
                client.Avatar(Seeds("orderItem", 3));
                client.Until(() => Notified(client, "shipping.OrderSuccess") && Money(client) == 70, "the order paid");
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                client.Until(() => Notified(client, "shipping.ItemsReceived"), "the order delivered");
                Assert.Equal(70, Money(client));
            }
        }

        /// <summary>Shipping job: two seeds docked on the placed crate's sell site leave the inventory, and after the night their sale is paid into the crate (shipping.MoneyReceived).</summary>
        [LiveFact]
        public void ShippedItemsAreSoldOvernightIntoTheCrate() {
            using (var client = Join()) {
                var crate = PlaceCrate(client);
                client.Avatar(Seeds("buyItem", 2));
                client.Until(() => Money(client) == 80 && SlotOf(client, Turnip) >= 0, "two seeds bought");
                client.Slot = SlotOf(client, Turnip);
                Aim(client, crate, crate + Up, "sell", "sell");
                client.Avatar(); // the aim reaches the server before the click, as the client's cursor does
                System.Threading.Thread.Sleep(1500);
                client.Click(ControlAxis.Main);
                client.Until(() => SlotOf(client, Turnip) < 0, "the seeds docked");
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                client.Until(() => Notified(client, "shipping.MoneyReceived"), "the sale reported");
                Assert.True(SlotOf(client, Turnip) < 0);
            }
        }
    }
}
