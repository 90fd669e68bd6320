using System;
using System.Diagnostics;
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

        private static void Spawn(JoinedClient client, string tile) {
            Assert.Equal("commands.spawnTile.success", client.Command("/spawntile " + tile)[0]);
            client.Until(() => client.SlotOf(tile) >= 0, "placer in the inventory");
            client.Slot = client.SlotOf(tile);
        }

        /// <summary>Places a Placer item from /spawntile with a Main click, as the player holding it does; it is used up.</summary>
        private static void Place(JoinedClient client, string tile) {
            Spawn(client, tile);
            client.Click(ControlAxis.Main);
            client.Until(() => client.SlotOf(tile) < 0, "placer used up");
        }

        /// <summary>Place: the tile appears where the player aimed, the other player receives the change, /tileAt reads it.</summary>
        [LiveFact]
        public void PlacedTileReachesTheOtherPlayer() {
            using (var host = new JoinedClient(JoinedClient.DryLand))
            using (var guest = new JoinedClient(host, "Guest")) {
                host.Command("/enablecheats");
                host.Aim(host.Ground(2));
                guest.Subscribe(host.Adjacent);
                Place(host, Dirt);
                guest.Until(() => guest.Tiles.ContainsKey(host.Adjacent), "tile update at the other player");
                Assert.Equal(Dirt, guest.TileAt(host.Adjacent));
            }
        }

        /// <summary>Break: a placed clay block dug out with the shovel (Main on it) is gone for /tileAt and for the player's view, and its placer comes back.</summary>
        [LiveFact]
        public void ShovelledTileIsRemovedAndGivesItsItem() {
            const string clay = "dornenor.tile.block.Clay";
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
                client.Command("/enablecheats");
                client.Aim(client.Ground(2));
                client.Subscribe(client.Adjacent);
                Place(client, clay);
                Assert.Equal(clay, client.TileAt(client.Adjacent));
                Assert.Equal("commands.spawnItem.success", client.Command("/spawnitem dornenor.item.tool.Shovel")[0]);
                client.Until(() => client.SlotOf("dornenor.item.tool.Shovel") >= 0, "shovel");
                client.Slot = client.SlotOf("dornenor.item.tool.Shovel");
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
                Assert.Equal("dornenor.tile.Sky", client.TileAt(client.Cursor));
                client.Until(() => client.SlotOf(clay) >= 0, "clay placer back");
            }
        }

        /// <summary>Kept: a placed tile is still there after the server stops and starts again on the same storage.</summary>
        [LiveFact]
        public void PlacedTileIsKeptAcrossARestart() {
            var storage = "Placed" + Programs.FreePort();
            try {
                Vector3I placed;
                using (var client = new JoinedClient(JoinedClient.DryLand, storage)) {
                    client.Command("/enablecheats");
                    client.Aim(client.Ground(2));
                    Place(client, Dirt);
                    placed = client.Adjacent;
                    client.Connection.Dispose();
                    client.Server.WaitFor("Server stopped.", 60);
                }
                using (var client = new JoinedClient(JoinedClient.DryLand, storage))
                    Assert.Equal(Dirt, client.TileAt(placed));
            } finally {
                JoinedClient.DeleteWorld(storage);
            }
        }

        /// <summary>Pick up: an item the player dropped (dropItem) is taken back with the hands (Alt on the item), with an itemReceived notification.</summary>
        [LiveFact]
        public void DroppedItemIsPickedUpWithTheHands() {
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
                client.Command("/enablecheats");
                var feet = client.Feet();
                client.Subscribe(Enumerable.Range(0, 9).Select(i => feet + new Vector3I(i % 3 * 8 - 8, 0, i / 3 * 8 - 8)).ToArray());
                Spawn(client, Dirt);
                var drop = BlobAllocator.Blob(true);
                drop.SetString("action", "dropItem");
                drop.SetLong("index", client.Slot);
                client.Avatar(drop);
                long dropped = 0;
                client.Until(() => (dropped = client.Entities.Where(e => e.Value.FetchBlob("logic").FetchBlob("item").GetString("tile", "") == Dirt).Select(e => e.Key).FirstOrDefault()) != 0, "item on the ground");
                Assert.Equal(-1, client.SlotOf(Dirt));
                client.LookingAtEntity = true;
                client.EntityCursor = dropped;
                client.Click(ControlAxis.Alt);
                client.Until(() => client.SlotOf(Dirt) >= 0, "item back in the inventory");
                client.Until(() => client.Player.FetchBlob("logic").FetchBlob("notifications").ToString().Contains("dornenor.notifications.itemReceived"), "itemReceived notification");
            }
        }

        /// <summary>Coins: /spawncoins drops petal coins that the player picks up into its currency.</summary>
        [LiveFact]
        public void SpawnedCoinsArePickedUpIntoCurrency() {
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
                client.Command("/enablecheats");
                var before = client.Player.FetchBlob("inventory").GetLong("currency", 0);
                Assert.Equal("commands.spawnCoins.success", client.Command("/spawncoins 25")[0]);
                client.Until(() => client.Player.FetchBlob("inventory").GetLong("currency", 0) == before + 25, "25 more in currency");
            }
        }

        /// <summary>Emote: /emote wave plays dornenor.emote.Wave on the player, and the other player sees it.</summary>
        [LiveFact]
        public void WaveIsSeenByTheOtherPlayer() {
            using (var host = new JoinedClient(JoinedClient.DryLand))
            using (var guest = new JoinedClient(host, "Guest")) {
                guest.Until(() => guest.Entities.ContainsKey(host.PlayerId), "the host's player");
                Assert.Equal("", host.Command("/emote wave")[0]);
                guest.Until(() => guest.Entities[host.PlayerId].FetchBlob("effects").ToString().Contains("dornenor.emote.Wave"), "the wave");
            }
        }
    }
}
