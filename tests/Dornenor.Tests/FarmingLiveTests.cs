using System;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Farming as a player does it: aim (tile cursor), chosen slot and Main/Alt presses go in the
    /// AvatarUpdate packet; the days pass with /advanceTime; what grew is read from /tileAt, the
    /// player's notifications and inventory as the server sends them.
    /// </summary>
    public class FarmingLiveTests {
        private static readonly Vector3I Up = new Vector3I(0, 1, 0);

        /// <summary>The plant (or soil) code at a tile and its alt (the plant's growth stage).</summary>
        internal static string Stage(JoinedClient client, Vector3I at) {
            var reply = client.TileReply(at);
            return reply[1] + "#" + reply[4];
        }

        /// <summary>Reads (and tracks) packets until the condition holds or the seconds pass.</summary>
        private static bool Within(JoinedClient client, double seconds, Func<bool> done) {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!done()) {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                client.Next().Recycle();
            }
            return true;
        }

        /// <summary>
        /// Aims at a tile and presses, as a player does, until the result shows: each press waits for
        /// the previous action (a tool's end animation takes a press as its own).
        /// </summary>
        internal static void Use(JoinedClient client, int slot, Vector3I at, Func<bool> result, string what, ControlAxis axis = ControlAxis.Main) {
            client.Slot = slot;
            client.Aim(at);
            for (var press = 0; press < 8; press++) {
                client.Idle();
                client.Click(axis);
                if (Within(client, 3, result)) return;
            }
            Assert.Fail("no " + what + " after eight presses");
        }

        /// <summary>A seed stack for /spawnitem, its quotes escaped as ConsoleCommandParser wants them.</summary>
        private static string Seeds(string plant) {
            return "{\\\"kind\\\":\\\"dornenor.item.Seed\\\",\\\"plant\\\":\\\"" + plant + "\\\",\\\"quantity\\\":5}";
        }

        private static long Water(JoinedClient client, int slot) {
            return client.Item(slot).GetLong("currentWaterAmount", -1);
        }

        /// <summary>One night: /advanceTime by a day, then wait until the daily farm pass has changed the watched tile.</summary>
        private static void NextDay(JoinedClient client, Vector3I watched, string expected) {
            Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
            client.Until(() => Stage(client, watched) == expected, "day pass: " + expected + " at " + watched);
            // The night transition fainted the player; the client's overlay, once hidden, asks to wake.
            client.Wake();
        }

        /// <summary>
        /// Hoe, seed, can and days: seeds are refused on untilled dirt (needTilledTile); the hoe tills;
        /// the can, filled at the water, waters; over two nights the watered Turnip grows seed, sprout,
        /// grown while the unwatered one stays a seed; an Alt press harvests the Turnip into the inventory;
        /// the summer Lettuce is refused in spring (WrongSeason.1) and takes once summer comes.
        /// </summary>
        [LiveFact]
        public void CropGrowsDayByDayFromHoeToHarvest() {
            using (var client = JoinedClient.WithCheats(JoinedClient.DryLand)) {
                var groundA = client.Ground(2, 0);
                var groundB = client.Ground(2, 2);
                var groundW = client.Ground(2, -2);
                client.Place("dornenor.tile.dirt.Dirt", groundA);
                client.Place("dornenor.tile.dirt.Dirt", groundB);
                client.Place("dornenor.tile.ocean.OceanTile", groundW);
                Vector3I a = groundA + Up, b = groundB + Up, water = groundW + Up;

                foreach (var item in new[] { "dornenor.item.tool.Hoe", "dornenor.item.tool.WateringCan", Seeds("dornenor.plant.crop.Turnip"), Seeds("dornenor.crop.Lettuce") })
                    Assert.Equal("commands.spawnItem.success", client.Command("/spawnitem " + item)[0]);
                client.Until(() => client.SlotOf("dornenor.crop.Lettuce") >= 0, "tools and seeds");
                var hoe = client.SlotOf("dornenor.item.tool.Hoe");
                var can = client.SlotOf("dornenor.item.tool.WateringCan");
                var turnip = client.SlotOf("dornenor.plant.crop.Turnip");
                var lettuce = client.SlotOf("dornenor.crop.Lettuce");

                Use(client, turnip, a, () => client.Notified("dornenor.notifications.needTilledTile"), "needTilledTile");
                Assert.Equal("dornenor.tile.Sky#0", Stage(client, a + Up));
                foreach (var plot in new[] { a, b })
                    Use(client, hoe, plot, () => client.TileAt(plot) == "dornenor.tile.dirt.TilledDirt", "tilled " + plot);
                Use(client, lettuce, a, () => client.Notified("dornenor.notifications.season.WrongSeason.1"), "WrongSeason.1");
                foreach (var plot in new[] { a, b })
                    Use(client, turnip, plot, () => Stage(client, plot + Up) == "dornenor.tile.crop.Turnip#0", "seed planted " + plot);

                Use(client, can, a, () => client.TileAt(a) == "dornenor.tile.dirt.WateredDirt", "watered");
                Assert.True(Water(client, can) < 100);
                client.Slot = can;
                client.Aim(water);
                client.Forces[(int)ControlAxis.Main] = 1;
                client.Avatar();
                client.Until(() => Water(client, can) == 100, "can filled");
                client.Forces[(int)ControlAxis.Main] = 0;
                client.Avatar();

                NextDay(client, a + Up, "dornenor.tile.crop.Turnip#1");
                Assert.Equal("dornenor.tile.dirt.TilledDirt", client.TileAt(a));
                Use(client, can, a, () => client.TileAt(a) == "dornenor.tile.dirt.WateredDirt", "watered again");
                NextDay(client, a + Up, "dornenor.tile.crop.Turnip#2");
                Assert.Equal("dornenor.tile.crop.Turnip#0", Stage(client, b + Up));

                Use(client, hoe, a, () => client.SlotOf("dornenor.item.crop.Turnip") >= 0, "harvested Turnip", ControlAxis.Alt);
                Assert.Equal("dornenor.tile.Sky#0", Stage(client, a + Up));

                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 720")[0]);
                Use(client, lettuce, a, () => Stage(client, a + Up) == "dornenor.tile.crop.Lettuce#0", "Lettuce planted in summer");
            }
        }
    }
}
