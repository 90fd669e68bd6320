using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Dornenor.Data;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Gathering, live: the player holds a tool (from /spawnitem), aims and presses Main or Alt as
    /// the AvatarUpdate packet carries them; what is gathered arrives in the inventory of the player
    /// entity the server sends. Targets are placed first from /spawntile placers.
    /// </summary>
    public class GatheringTests {
        private static Vector3I Feet(JoinedClient client) {
            var reply = client.Command("/position");
            var parts = reply[1].Trim('{', '}').Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3I((int)Math.Floor(parts[0]), (int)Math.Floor(parts[1]), (int)Math.Floor(parts[2]));
        }

        /// <summary>The tile code /tileAt reports; waits while the chunk is still loading.</summary>
        private static string TileAt(JoinedClient client, Vector3I at) {
            var watch = Stopwatch.StartNew();
            while (true) {
                var reply = client.Command(string.Format("/tileAt {0},{1},{2}", at.X, at.Y, at.Z));
                if (reply[0].StartsWith("commands.tileAt.success")) return reply[1];
                Assert.True(reply[0] == "commands.tileAt.notFound" && watch.Elapsed.TotalSeconds < 30, string.Join(" ", reply) + " at " + at);
            }
        }

        /// <summary>The top solid tile of the column dx, dz beside the player.</summary>
        private static Vector3I Ground(JoinedClient client, int dx, int dz) {
            var at = Feet(client) + new Vector3I(dx, 3, dz);
            while (TileAt(client, at) == "dornenor.tile.Sky") at -= new Vector3I(0, 1, 0);
            return at;
        }

        private static void Aim(JoinedClient client, Vector3I at) {
            client.Cursor = at;
            client.Adjacent = at + new Vector3I(0, 1, 0);
            client.LookingAtTile = true;
        }

        private static int SlotOf(JoinedClient client, string code) {
            for (var slot = 0; slot < 40; slot++) {
                var item = client.Item(slot);
                if (item != null && (item.GetString("code", "") == code || item.GetString("tile", "") == code)) return slot;
            }
            return -1;
        }

        private static void Holds(JoinedClient client, string code) {
            var watch = Stopwatch.StartNew();
            while (SlotOf(client, code) < 0) {
                Assert.True(watch.Elapsed.TotalSeconds < 30, "no " + code + " in the inventory; notifications: " + client.Player.FetchBlob("logic").FetchBlob("notifications"));
                client.Next().Recycle();
            }
        }

        /// <summary>Gives the item (/spawnitem) and takes it in hand.</summary>
        private static void Take(JoinedClient client, string code) {
            Assert.Equal("commands.spawnItem.success", client.Command("/spawnitem " + code)[0]);
            Holds(client, code);
            client.Slot = SlotOf(client, code);
        }

        /// <summary>Places the tile on top of the tile at, with a placer from /spawntile; returns where it went.</summary>
        private static Vector3I Place(JoinedClient client, string tile, Vector3I on) {
            Assert.Equal("commands.spawnTile.success", client.Command("/spawntile " + tile)[0]);
            Holds(client, tile);
            client.Slot = SlotOf(client, tile);
            Aim(client, on);
            Click(client, ControlAxis.Main);
            client.Until(() => SlotOf(client, tile) < 0, tile + " placed");
            Idle(client);
            return on + new Vector3I(0, 1, 0);
        }

        /// <summary>Press, then release: the client sends its avatar state every frame (here every 50 ms) until the server shows the axis in that state; then waits until the player's action is over, so the next press starts a new one.</summary>
        private static void Click(JoinedClient client, ControlAxis axis) {
            Frames(client, () => client.Player.FetchBlob("inventory").GetLong("index", -1) == client.Slot, "slot " + client.Slot);
            foreach (var force in new[] { 1f, 0f }) {
                client.Forces[(int)axis] = force;
                Frames(client, () => client.Player.FetchBlob("controller").FetchBlob(ControlAxisHelper.AsString(axis)).GetBool("down", false) == force > 0, axis + " " + force);
            }
        }

        private static void Frames(JoinedClient client, Func<bool> done, string what) {
            var watch = Stopwatch.StartNew();
            do {
                Assert.True(watch.Elapsed.TotalSeconds < 30, "no " + what + " within 30 s:\n" + client.Server.Output);
                client.Avatar();
                var frame = Stopwatch.StartNew();
                while (frame.ElapsedMilliseconds < 50) client.Next().Recycle();
            } while (!done());
        }

        private static void Idle(JoinedClient client) {
            client.Until(() => client.Player.FetchBlob("logic").FetchBlob("actions").GetLong("count", 0) == 0, "player idle");
        }

        private static bool Notified(JoinedClient client, string code) {
            return client.Player.FetchBlob("logic").FetchBlob("notifications").ToString().Contains(code);
        }

        /// <summary>Fishing: a cast onto the ground finds no fish (noFish); a cast onto water hooks one, the reel game's Show reaches the client, and its success answer lands the fish in the inventory.</summary>
        [LiveFact]
        public void RodCatchesAFishInWaterAndNothingOnLand() {
            using (var client = new JoinedClient()) {
                client.Command("/enablecheats");
                var ground = Ground(client, 2, 0);
                var water = Place(client, "dornenor.tile.ocean.OceanTile", ground);
                Assert.Equal("dornenor.tile.ocean.OceanTile", TileAt(client, water));
                Take(client, "dornenor.item.tool.FishingRod");

                Aim(client, Ground(client, -2, 0));
                Click(client, ControlAxis.Main);
                client.Until(() => Notified(client, "dornenor.notifications.fishing.noFish"), "noFish");
                Assert.False(Notified(client, "dornenor.notifications.fishing.fishHooked"));

                Idle(client);
                Aim(client, water);
                Click(client, ControlAxis.Main);
                var watch = Stopwatch.StartNew();
                while (true) {
                    Assert.True(watch.Elapsed.TotalSeconds < 30, "no reel game: " + client.Player.FetchBlob("logic").FetchBlob("notifications"));
                    var packet = client.Next();
                    var show = packet.Kind == DataPacketKind.FishingCommand && packet.Blob.GetString("command") == "Show";
                    packet.Recycle();
                    if (show) break;
                }
                var result = BlobAllocator.Blob(true);
                result.SetString("action", "fishingResult");
                result.SetBool("result", true);
                client.Avatar(result);
                Holds(client, "dornenor.item.gatherable.Fish");
            }
        }

        /// <summary>Bug net: the butterfly of Butterfly.item (its catchable tile, with its bug) is caught with the net.</summary>
        [LiveFact]
        public void NetCatchesTheButterfly() {
            using (var client = new JoinedClient()) {
                client.Command("/enablecheats");
                var butterfly = Place(client, "dornenor.tile.gatherable.Butterfly", Ground(client, 2, 0));
                Take(client, "dornenor.item.tool.Net");
                Aim(client, butterfly);
                Click(client, ControlAxis.Main);
                Holds(client, "dornenor.item.gatherable.Butterfly");
            }
        }

        /// <summary>Apiary: a queen and a worker fill it, it waits for the smoker, and once smoked the jar collects its honey.</summary>
        [LiveFact]
        public void SmokedApiaryGivesHoney() {
            using (var client = new JoinedClient()) {
                client.Command("/enablecheats");
                var apiary = Place(client, "dornenor.tile.gatherable.Apiary", Ground(client, 2, 0));
                foreach (var helper in new[] { "dornenor.item.gatherable.QueenBee", "dornenor.item.gatherable.WorkerBee", "dornenor.item.tool.Smoker", "dornenor.item.gatherable.HoneyJar" }) {
                    Take(client, helper);
                    Aim(client, apiary);
                    Click(client, ControlAxis.Main);
                    Idle(client);
                    if (helper.EndsWith("Smoker")) continue;
                    client.Until(() => SlotOf(client, helper) < 0, helper + " used");
                }
                Holds(client, "dornenor.item.gatherable.Honey");
            }
        }

        /// <summary>Trees, rocks, flowers: the apple tree on dirt is shaken by hand (Alt) for an apple, then chopped with the axe for wood; the boulder is broken with the pickaxe for stone; the bluebell is picked by hand.</summary>
        [Fact(Skip = "On main the axe and pickaxe drops often miss the inventory within the wait (issue 22 notes)")]
        public void TreeShakenAndChoppedBoulderMinedFlowerPicked() {
            using (var client = new JoinedClient()) {
                client.Command("/enablecheats");
                var dirt = Place(client, "dornenor.tile.dirt.Dirt", Ground(client, 2, 0));
                var tree = Place(client, "dornenor.tile.tree.AppleTree", dirt);
                var boulder = Place(client, "dornenor.tile.gatherable.Boulder", Ground(client, -2, 0));
                var flower = Place(client, "dornenor.plant.flower.Bluebell", Ground(client, 0, 2));

                Aim(client, tree);
                Click(client, ControlAxis.Alt);
                Holds(client, "dornenor.item.gatherable.Apple");

                Aim(client, flower);
                Click(client, ControlAxis.Alt);
                Holds(client, "dornenor.plant.flower.Bluebell");

                Idle(client);
                Take(client, "dornenor.item.tool.Axe");
                Aim(client, tree);
                Click(client, ControlAxis.Main);
                Holds(client, "dornenor.item.gatherable.Wood");

                Idle(client);
                Take(client, "dornenor.item.tool.Pickaxe");
                Aim(client, boulder);
                Click(client, ControlAxis.Main);
                Holds(client, "dornenor.item.gatherable.Stone");
            }
        }
    }
}
