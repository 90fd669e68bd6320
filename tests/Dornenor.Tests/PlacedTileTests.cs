using System;
using System.Diagnostics;
using System.Linq;
using Dornenor.Data;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>One server (dry land, cheats on) that the placed-tile jobs share, each on its own ground beside the player.</summary>
    public sealed class PlacedTileWorld : IDisposable {
        internal readonly JoinedClient Client = JoinedClient.WithCheats(JoinedClient.DryLand);
        public void Dispose() { Client.Dispose(); }
    }

    /// <summary>
    /// Placed tiles that do something, played as the client plays them: /spawntile,
    /// Main to place, Alt (or Main) on the tile; the result read from the entities, tiles,
    /// inventory and notifications the server sends.
    /// </summary>
    public class PlacedTileTests : IClassFixture<PlacedTileWorld> {
        private static readonly Vector3I Up = new Vector3I(0, 1, 0);
        private readonly JoinedClient _client;

        public PlacedTileTests(PlacedTileWorld world) {
            _client = world.Client;
            _client.Docking.Clear();
            _client.LookingAtDockedItem = null;
            _client.LookingAtDockedItemCount = 0;
        }

        /// <summary>The entity (id) the server shows at a tile location; 0 while none.</summary>
        private static long EntityAt(JoinedClient client, Vector3I at) {
            return client.Entities.Where(e => e.Value.FetchBlob("logic").Contains("location") && e.Value.FetchBlob("logic").FetchBlob("location").GetVector3I() == at).Select(e => e.Key).FirstOrDefault();
        }

        /// <summary>The entity (id) the server shows carrying an item with this code or tile (a dropped item, a firework); 0 while none.</summary>
        private static long Carrying(JoinedClient client, string item) {
            return client.Entities.Where(e => e.Value.FetchBlob("logic").Contains("item") && new[] { "code", "tile" }.Any(key => e.Value.FetchBlob("logic").FetchBlob("item").GetString(key, "") == item)).Select(e => e.Key).FirstOrDefault();
        }

        private void Spawn(string item) {
            Assert.Equal("commands.spawnItem.success", _client.Command("/spawnitem " + item)[0]);
            _client.Until(() => _client.SlotOf(item) >= 0, item);
        }

        private void Alt(Vector3I at) {
            _client.Aim(at);
            _client.Idle();
            _client.Click(ControlAxis.Alt);
        }

        /// <summary>Buys one of what lies on a dock's stock site (Alt on the looked-at docked item, as the stall test does).</summary>
        private static void Buy(JoinedClient client, Vector3I stall, Blob stock) {
            client.Aim(stall);
            client.Docking["dockedItemDockSite"] = "stock";
            client.LookingAtDockedItem = stock.FetchBlob("dockedItem").FetchBlob("item");
            client.LookingAtDockedItemCount = 1;
            client.Idle();
            client.Click(ControlAxis.Alt);
        }

        /// <summary>The stock site of the dock at a location once something lies on it.</summary>
        private static Blob Stock(JoinedClient client, Vector3I at) {
            Blob site = null;
            client.Until(() => {
                var id = EntityAt(client, at);
                site = id == 0 ? null : client.Entities[id].FetchBlob("logic").FetchBlob("dockSites").FetchBlob("0");
                return site != null && site.FetchBlob("dockedItem").FetchBlob("item").Contains("kind");
            }, "goods on the dock at " + at);
            return site;
        }

        /// <summary>Fireworks: Alt on the launcher starts its countdown; its fireworks fly and the launcher is gone.</summary>
        [LiveFact]
        public void FireworksLauncherLaunchesOnAlt() {
            var at = _client.Place("dornenor.tile.fireworks.FireworksLauncher", _client.Ground(2, -2));
            _client.Subscribe(at);
            Alt(at);
            _client.Until(() => Carrying(_client, "dornenor.item.fireworks.Firework") != 0, "a firework flying");
            _client.Until(() => _client.TileAt(at) == "dornenor.tile.Sky", "the launcher gone");
        }

        /// <summary>Dispenser: holding Alt on it with an empty jar fills the jar.</summary>
        [LiveFact]
        public void DispenserFillsTheJarWhileAltIsHeld() {
            var at = _client.Place("dornenor.tile.dispenser.Well", _client.Ground(2, 2));
            Spawn("dornenor.item.dispenser.EmptyJar");
            _client.Slot = _client.SlotOf("dornenor.item.dispenser.EmptyJar");
            _client.Aim(at);
            _client.Idle();
            _client.Hold(ControlAxis.Alt, () => _client.SlotOf("dornenor.item.dispenser.FullJar") >= 0, "a full jar");
            Assert.True(_client.SlotOf("dornenor.item.dispenser.EmptyJar") < 0);
        }

        /// <summary>
        /// Decorations: an emitter, a frame-animated and an object tile, placed, are shown to another
        /// player; Alt on the object runs its action (the calendar opens); each entity goes when its
        /// tile is dug out with the shovel.
        /// </summary>
        [LiveFact]
        public void DecorationsShowToOthersAndGoWhenBroken() {
            var tiles = new[] { "dornenor.tile.decoration.Lantern", "dornenor.tile.decoration.Windmill", "dornenor.tile.decoration.Calendar" };
            var spots = tiles.Select((tile, i) => _client.Place(tile, _client.Ground(-2, i))).ToArray();
            using (var guest = new JoinedClient(_client, "Guest")) {
                guest.Subscribe(spots);
                // The other player looks at the calendar, which keeps an object's entity from lingering away.
                guest.Aim(spots[2]);
                var look = Stopwatch.StartNew();
                foreach (var at in spots) guest.Until(() => {
                    if (look.ElapsedMilliseconds > 100) { guest.Avatar(); look.Restart(); }
                    return EntityAt(guest, at) != 0;
                }, at + " shown");
                Alt(spots[2]);
                _client.Until(() => _client.Player.FetchBlob("effects").ToString().Contains("dornenor.effect.ShowCalendar"), "the calendar opened");
                AnimalTests.Hold(_client, "/spawnitem dornenor.item.tool.Shovel", "dornenor.item.tool.Shovel");
                for (var i = 0; i < tiles.Length; i++) {
                    VillageGrowthTests.Dig(_client, spots[i]);
                    guest.Until(() => EntityAt(guest, spots[i]) == 0, tiles[i] + "'s entity gone");
                }
            }
        }

        /// <summary>
        /// Lucky box: placed and looked at (which makes its entity and records the player), it opens by
        /// itself and drops the lucky charm, which is unlocked; a second box, the pool now empty, tells
        /// merchant.OutOfLuckyItems and comes back.
        /// </summary>
        [LiveFact]
        public void LuckyBoxDropsALuckyItemThenComesBack() {
            const string box = "dornenor.tile.lucky.LuckyBox", charm = "dornenor.item.lucky.LuckyCharm";
            var at = _client.Place(box, _client.Ground(-4, -3));
            _client.Subscribe(at);
            _client.Aim(at);
            _client.Avatar();
            var unlocked = false;
            var watch = Stopwatch.StartNew();
            while (!(unlocked && (Carrying(_client, charm) != 0 || _client.SlotOf(charm) >= 0))) {
                Assert.True(watch.Elapsed.TotalSeconds < 60, "no lucky charm dropped and unlocked within 60 s:\n" + _client.Server.Output);
                var packet = _client.Next();
                if (packet.Kind == DataPacketKind.UnlockDatabaseUpdate && packet.Blob.GetList("unlockedItems").Any(e => e.GetString() == charm)) unlocked = true;
                packet.Recycle();
            }
            at = _client.Place(box, _client.Ground(-4, 3));
            _client.Subscribe(at);
            _client.Aim(at);
            _client.Avatar();
            _client.Until(() => _client.Notified("dornenor.notifications.merchant.OutOfLuckyItems"), "out of lucky items");
            _client.Until(() => Carrying(_client, box) != 0 || _client.SlotOf(box) >= 0, "the box back");
        }

        /// <summary>
        /// Star-bits stall: the star-bits merchant's totem, placed, sets up its stall, whose site sells
        /// for star bits: refused without them (merchant.NotEnoughStarbits), paid with them (merchant.StarBitsPaid).
        /// </summary>
        [LiveFact]
        public void StarBitsStallSellsForStarBits() {
            const string firework = "dornenor.item.fireworks.Firework", starBits = "dornenor.item.generic.StarBits";
            Vector3I totem;
            for (var dx = 4; ; dx++) {
                totem = _client.Ground(dx) + Up;
                if (new[] { 1, 2 }.All(dz => _client.TileAt(totem - new Vector3I(0, 0, dz)) == "dornenor.tile.Sky")) break;
                Assert.True(dx < 12, "no clear spot for the stall");
            }
            var stall = totem - new Vector3I(0, 0, 2);
            _client.Place("dornenor.tile.merchant.StarBitsMerchantTotem", totem - Up);
            _client.Subscribe(stall);
            var stock = Stock(_client, stall);
            Buy(_client, stall, stock);
            _client.Until(() => _client.Notified("dornenor.notifications.merchant.NotEnoughStarbits"), "no star bits, refused");
            Assert.True(_client.SlotOf(firework) < 0);
            Spawn(starBits);
            Buy(_client, stall, stock);
            _client.Until(() => _client.Notified("dornenor.notifications.merchant.StarBitsPaid") && _client.SlotOf(firework) >= 0, "bought for star bits");
            Assert.True(_client.SlotOf(starBits) < 0);
        }

        /// <summary>Shop counter: in its shop totem's region it is stocked at the night transition; Alt buys a good for petals.</summary>
        [LiveFact]
        public void ShopCounterIsStockedOvernightAndSells() {
            var client = _client;
            client.Place("dornenor.tile.shop.ShopTotem", client.Ground(0, -5));
            var counter = client.Place("dornenor.tile.shop.ShopCounter", client.Ground(0, -6));
            client.Subscribe(counter);
            Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
            client.Wake();
            var stock = Stock(client, counter);
            var money = client.Player.FetchBlob("inventory").GetLong("currency", 100);
            Buy(client, counter, stock);
            client.Until(() => client.SlotOf("dornenor.plant.crop.Turnip") >= 0, "a seed bought");
            client.Until(() => client.Player.FetchBlob("inventory").GetLong("currency", 100) == money - 10, "10 petals paid");
        }
    }
}
