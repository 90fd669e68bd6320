using System;
using System.Diagnostics;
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
        private static void Holds(JoinedClient client, string code) {
            client.Until(() => client.SlotOf(code) >= 0, code + " in the inventory");
        }

        /// <summary>Gives the item (/spawnitem, or a placer from /spawntile) unless the player has one, and takes it in hand: the avatar state names the slot until the server shows it active.</summary>
        internal static void Take(JoinedClient client, string command, string code) {
            if (client.SlotOf(code) < 0) Assert.EndsWith(".success", client.Command(command + " " + code)[0]);
            Holds(client, code);
            client.Slot = client.SlotOf(code);
            client.Step(() => client.Player.FetchBlob("inventory").GetLong("index", -1) == client.Slot, "slot " + client.Slot);
        }

        /// <summary>Aims at the tile, then presses and releases the axis.</summary>
        internal static void Use(JoinedClient client, Vector3I at, ControlAxis axis = ControlAxis.Main) {
            client.Aim(at);
            client.Click(axis);
        }

        /// <summary>
        /// Waits for a tool's drop (a dropped item matching as JoinedClient.SlotOf does; the client sees it in the
        /// chunks it subscribed). The player takes it up by itself when it lands within reach; one that rolled
        /// further off is picked up by hand (Alt on it), as a player who walks over to it.
        /// </summary>
        internal static void Gathered(JoinedClient client, string code) {
            long lying = 0;
            client.Until(() => client.SlotOf(code) >= 0 || (lying = client.Entities.Where(e => JoinedClient.Holds(e.Value.FetchBlob("logic").FetchBlob("item"), code)
                && e.Value.FetchBlob("physics").GetBool("standing", false)).Select(e => e.Key).FirstOrDefault()) != 0, code + " dropped");
            if (client.SlotOf(code) >= 0) return;
            client.Idle();
            client.LookingAtTile = false;
            client.LookingAtEntity = true;
            client.EntityCursor = lying;
            client.Click(ControlAxis.Alt);
            Holds(client, code);
        }

        /// <summary>Fishing: a cast onto the ground finds no fish (noFish); a cast onto water hooks one, the reel game's Show reaches the client, and its success answer lands the fish in the inventory.</summary>
        [LiveFact]
        public void RodCatchesAFishInWaterAndNothingOnLand() {
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
                client.Command("/enablecheats");
                var ground = client.Ground(2, 0);
                var water = client.Place("dornenor.tile.ocean.OceanTile", ground);
                Assert.Equal("dornenor.tile.ocean.OceanTile", client.TileAt(water));
                Take(client, "/spawnitem", "dornenor.item.tool.FishingRod");

                Use(client, client.Ground(-2, 0));
                client.Until(() => client.Notified("dornenor.notifications.fishing.noFish"), "noFish");
                Assert.False(client.Notified("dornenor.notifications.fishing.fishHooked"));

                client.Idle();
                Use(client, water);
                var watch = Stopwatch.StartNew();
                while (true) {
                    Assert.True(watch.Elapsed.TotalSeconds < 60, "no reel game: " + client.Player.FetchBlob("logic").FetchBlob("notifications"));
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
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
                client.Command("/enablecheats");
                var butterfly = client.Place("dornenor.tile.gatherable.Butterfly", client.Ground(2, 0));
                // The tile's state brings its bug (BugEntityLogic, at the tile); the net catches only a bug that is there.
                client.Subscribe(butterfly);
                Blob bug;
                client.Until(() => client.Entities.Values.Any(e => e.FetchBlob("logic").TryGetBlob("tileLocation", out bug) && bug.GetVector3I() == butterfly), "the butterfly's bug");
                Take(client, "/spawnitem", "dornenor.item.tool.Net");
                Use(client, butterfly);
                Holds(client, "dornenor.item.gatherable.Butterfly");
            }
        }

        /// <summary>Apiary: the smoker on the empty apiary is refused (needsQueen); a queen and a worker fill it, it waits for the smoker (the jar before it is refused: calmWorkers), and once smoked the jar collects its honey.</summary>
        [LiveFact]
        public void SmokedApiaryGivesHoney() {
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
                client.Command("/enablecheats");
                var apiary = client.Place("dornenor.tile.gatherable.Apiary", client.Ground(2, 0));
                foreach (var step in new[] {
                        new[] { "dornenor.item.tool.Smoker", "dornenor.notifications.apiary.needsQueen" },
                        new[] { "dornenor.item.gatherable.QueenBee", null },
                        new[] { "dornenor.item.gatherable.WorkerBee", null },
                        new[] { "dornenor.item.gatherable.HoneyJar", "dornenor.notifications.apiary.calmWorkers" },
                        new[] { "dornenor.item.tool.Smoker", null },
                        new[] { "dornenor.item.gatherable.HoneyJar", null } }) {
                    var helper = step[0];
                    Take(client, "/spawnitem", helper);
                    Use(client, apiary);
                    client.Idle();
                    if (step[1] != null) client.Until(() => client.Notified(step[1]), step[1]);
                    else if (!helper.EndsWith("Smoker")) client.Until(() => client.SlotOf(helper) < 0, helper + " used");
                }
                Holds(client, "dornenor.item.gatherable.Honey");
            }
        }

        /// <summary>Trees, rocks, flowers: the apple tree on dirt is shaken by hand (Alt) for an apple, then chopped with the axe for wood; the boulder is broken with the pickaxe for stone; the bluebell is picked by hand.</summary>
        [LiveFact]
        public void TreeShakenAndChoppedBoulderMinedFlowerPicked() {
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
                client.Command("/enablecheats");
                var dirt = client.Place("dornenor.tile.dirt.Dirt", client.Ground(2, 0));
                var tree = client.Place("dornenor.tile.tree.AppleTree", dirt);
                var boulder = client.Place("dornenor.tile.gatherable.Boulder", client.Ground(-2, 0));
                var flower = client.Place("dornenor.plant.flower.Bluebell", client.Ground(0, 2));
                var feet = client.Feet();
                client.Subscribe((from i in Enumerable.Range(0, 27) select feet + new Vector3I(i % 3 * 8 - 8, i / 3 % 3 * 8 - 8, i / 9 * 8 - 8)).ToArray());

                Use(client, tree, ControlAxis.Alt);
                Holds(client, "dornenor.item.gatherable.Apple");

                client.Idle();
                Use(client, flower, ControlAxis.Alt);
                Holds(client, "dornenor.plant.flower.Bluebell");

                client.Idle();
                Take(client, "/spawnitem", "dornenor.item.tool.Axe");
                Use(client, tree);
                Gathered(client, "dornenor.item.gatherable.Wood");

                client.Idle();
                Take(client, "/spawnitem", "dornenor.item.tool.Pickaxe");
                Use(client, boulder);
                Gathered(client, "dornenor.item.gatherable.Stone");
            }
        }
    }
}
