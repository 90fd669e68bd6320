using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// A player changes the world: the AvatarUpdate packet carries the aim (tile cursor and the
    /// adjacent tile, or an entity), the chosen slot and the Main/Alt presses, as PlayerFacade and
    /// AvatarController write them; the result is read from /tileAt and from what the server sends.
    /// </summary>
    public class WorldChangeTests {
        private const string Dirt = "dornenor.tile.dirt.Dirt";

        private static Vector3I Feet(JoinedClient client) {
            var reply = client.Command("/position");
            var parts = reply[1].Trim('{', '}').Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3I((int)Math.Floor(parts[0]), (int)Math.Floor(parts[1]), (int)Math.Floor(parts[2]));
        }

        /// <summary>The tile code /tileAt reports; waits while the chunk is still loading (notFound).</summary>
        private static string TileAt(JoinedClient client, Vector3I at) {
            var watch = Stopwatch.StartNew();
            while (true) {
                var reply = client.Command(string.Format("/tileAt {0},{1},{2}", at.X, at.Y, at.Z));
                if (reply[0].StartsWith("commands.tileAt.success")) return reply[1];
                Assert.True(reply[0] == "commands.tileAt.notFound" && watch.Elapsed.TotalSeconds < 30, string.Join(" ", reply) + " at " + at);
            }
        }

        /// <summary>Aims at the first solid tile down the column two tiles beside the player; the open tile above it is where a placed tile goes.</summary>
        private static void AimAtGround(JoinedClient client) {
            var at = Feet(client) + new Vector3I(2, 3, 0);
            while (TileAt(client, at) == "dornenor.tile.Sky") at -= new Vector3I(0, 1, 0);
            client.Cursor = at;
            client.Adjacent = at + new Vector3I(0, 1, 0);
            client.LookingAtTile = true;
        }

        private static int SlotOf(JoinedClient client, string tile) {
            for (var slot = 0; slot < 40; slot++) {
                var item = client.Item(slot);
                if (item != null && item.GetString("tile", "") == tile) return slot;
            }
            return -1;
        }

        private static void Spawn(JoinedClient client, string tile) {
            Assert.Equal("commands.spawnTile.success", client.Command("/spawntile " + tile)[0]);
            client.Until(() => SlotOf(client, tile) >= 0, "placer in the inventory");
            client.Slot = SlotOf(client, tile);
        }

        /// <summary>Places a Placer item from /spawntile with a Main click, as the player holding it does; it is used up.</summary>
        private static void Place(JoinedClient client, string tile) {
            Spawn(client, tile);
            client.Click(ControlAxis.Main);
            client.Until(() => SlotOf(client, tile) < 0, "placer used up");
        }

        /// <summary>Place: the tile appears where the player aimed, the other player receives the change, /tileAt reads it.</summary>
        [LiveFact]
        public void PlacedTileReachesTheOtherPlayer() {
            using (var host = new JoinedClient())
            using (var guest = new JoinedClient(host, "Guest")) {
                host.Command("/enablecheats");
                AimAtGround(host);
                guest.Subscribe(host.Adjacent);
                Place(host, Dirt);
                guest.Until(() => guest.Tiles.ContainsKey(host.Adjacent), "tile update at the other player");
                Assert.Equal(Dirt, TileAt(guest, host.Adjacent));
            }
        }

        /// <summary>Break: a placed clay block dug out with the shovel (Main on it) is gone for /tileAt and for the player's view, and its placer comes back.</summary>
        [LiveFact]
        public void ShovelledTileIsRemovedAndGivesItsItem() {
            const string clay = "dornenor.tile.block.Clay";
            using (var client = new JoinedClient()) {
                client.Command("/enablecheats");
                AimAtGround(client);
                client.Subscribe(client.Adjacent);
                Place(client, clay);
                Assert.Equal(clay, TileAt(client, client.Adjacent));
                Assert.Equal("commands.spawnItem.success", client.Command("/spawnitem dornenor.item.tool.Shovel")[0]);
                client.Until(() => Enumerable.Range(0, 40).Any(i => client.Item(i) != null && client.Item(i).GetString("code", "") == "dornenor.item.tool.Shovel"), "shovel");
                client.Slot = Enumerable.Range(0, 40).First(i => client.Item(i) != null && client.Item(i).GetString("code", "") == "dornenor.item.tool.Shovel");
                client.Cursor = client.Adjacent;
                client.Adjacent = client.Cursor + new Vector3I(0, 1, 0);
                client.Tiles.Clear();
                // A press while the placing action still plays its end animation restarts that
                // action, so the player presses again until the shovel digs.
                var watch = Stopwatch.StartNew();
                while (!client.Tiles.ContainsKey(client.Cursor)) {
                    Assert.True(watch.Elapsed.TotalSeconds < 30, "the shovel never dug");
                    client.Click(ControlAxis.Main);
                    var wait = Stopwatch.StartNew();
                    while (!client.Tiles.ContainsKey(client.Cursor) && wait.ElapsedMilliseconds < 1000) client.Next().Recycle();
                }
                Assert.Equal("dornenor.tile.Sky", TileAt(client, client.Cursor));
                client.Until(() => SlotOf(client, clay) >= 0, "clay placer back");
            }
        }

        /// <summary>Kept: a placed tile is still there after the server stops and starts again on the same storage.</summary>
        [LiveFact]
        public void PlacedTileIsKeptAcrossARestart() {
            var storage = "Placed" + Programs.FreePort();
            try {
                Vector3I placed;
                using (var client = new JoinedClient("", storage)) {
                    client.Command("/enablecheats");
                    AimAtGround(client);
                    Place(client, Dirt);
                    placed = client.Adjacent;
                    client.Connection.Dispose();
                    client.Server.WaitFor("Server stopped.", 60);
                }
                using (var client = new JoinedClient("", storage))
                    Assert.Equal(Dirt, TileAt(client, placed));
            } finally {
                JoinedClient.DeleteWorld(storage);
            }
        }

        /// <summary>Pick up: an item the player dropped (dropItem) is taken back with the hands (Alt on the item), with an itemReceived notification.</summary>
        [LiveFact]
        public void DroppedItemIsPickedUpWithTheHands() {
            using (var client = new JoinedClient()) {
                client.Command("/enablecheats");
                var feet = Feet(client);
                client.Subscribe(Enumerable.Range(0, 9).Select(i => feet + new Vector3I(i % 3 * 8 - 8, 0, i / 3 * 8 - 8)).ToArray());
                Spawn(client, Dirt);
                var drop = BlobAllocator.Blob(true);
                drop.SetString("action", "dropItem");
                drop.SetLong("index", client.Slot);
                client.Avatar(drop);
                long dropped = 0;
                client.Until(() => (dropped = client.Entities.Where(e => e.Value.FetchBlob("logic").FetchBlob("item").GetString("tile", "") == Dirt).Select(e => e.Key).FirstOrDefault()) != 0, "item on the ground");
                Assert.Equal(-1, SlotOf(client, Dirt));
                client.LookingAtEntity = true;
                client.EntityCursor = dropped;
                client.Click(ControlAxis.Alt);
                client.Until(() => SlotOf(client, Dirt) >= 0, "item back in the inventory");
                client.Until(() => client.Player.FetchBlob("logic").FetchBlob("notifications").ToString().Contains("dornenor.notifications.itemReceived"), "itemReceived notification");
            }
        }

        /// <summary>Coins: /spawncoins drops petal coins that the player picks up into its currency.</summary>
        [LiveFact]
        public void SpawnedCoinsArePickedUpIntoCurrency() {
            using (var client = new JoinedClient()) {
                client.Command("/enablecheats");
                var before = client.Player.FetchBlob("inventory").GetLong("currency", 0);
                Assert.Equal("commands.spawnCoins.success", client.Command("/spawncoins 25")[0]);
                client.Until(() => client.Player.FetchBlob("inventory").GetLong("currency", 0) == before + 25, "25 more in currency");
            }
        }

        /// <summary>Emote: /emote wave plays dornenor.emote.Wave on the player, and the other player sees it.</summary>
        [LiveFact]
        public void WaveIsSeenByTheOtherPlayer() {
            using (var host = new JoinedClient())
            using (var guest = new JoinedClient(host, "Guest")) {
                guest.Until(() => guest.Entities.ContainsKey(host.PlayerId), "the host's player");
                Assert.Equal("", host.Command("/emote wave")[0]);
                guest.Until(() => guest.Entities[host.PlayerId].FetchBlob("effects").ToString().Contains("dornenor.emote.Wave"), "the wave");
            }
        }
    }
}
