using System;
using System.Globalization;
using System.Linq;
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

        private static string[] TileAt(JoinedClient client, Vector3I at) {
            var reply = client.Command(string.Format("/tileAt {0},{1},{2}", at.X, at.Y, at.Z));
            Assert.True(reply[0].StartsWith("commands.tileAt.success"), string.Join(" ", reply) + " at " + at);
            return reply;
        }

        /// <summary>The plant (or soil) code at a tile and its alt (the plant's growth stage).</summary>
        private static string Stage(JoinedClient client, Vector3I at) {
            var reply = TileAt(client, at);
            return reply[1] + "#" + reply[4];
        }

        /// <summary>The first solid tile down the column beside the player's feet.</summary>
        private static Vector3I Ground(JoinedClient client, Vector3I feet, int dx, int dz) {
            var at = feet + new Vector3I(dx, 3, dz);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (client.Command(string.Format("/tileAt {0},{1},{2}", at.X, at.Y, at.Z))[0] == "commands.tileAt.notFound") Assert.True(watch.Elapsed.TotalSeconds < 30, "chunk never loaded");
            while (TileAt(client, at)[1] == "dornenor.tile.Sky") at -= Up;
            return at;
        }

        private static int SlotOf(JoinedClient client, string key, string value) {
            for (var slot = 0; slot < 40; slot++) {
                var item = client.Item(slot);
                if (item != null && item.GetString(key, "") == value) return slot;
            }
            return -1;
        }

        private static bool Notified(JoinedClient client, string code) {
            var notifications = client.Player.FetchBlob("logic").FetchBlob("notifications");
            for (var i = 0; i < notifications.GetLong("count", 0); i++)
                if (notifications.FetchBlob(IntegerStrings.ToString(i)).GetString("code", "") == code) return true;
            return false;
        }

        private static void Aim(JoinedClient client, Vector3I at) {
            client.Cursor = at;
            client.Adjacent = at + Up;
            client.LookingAtTile = true;
        }

        /// <summary>A tile from /spawntile, placed on top of the ground tile.</summary>
        private static void Place(JoinedClient client, string tile, Vector3I ground) {
            Assert.Equal("commands.spawnTile.success", client.Command("/spawntile " + tile)[0]);
            client.Until(() => SlotOf(client, "tile", tile) >= 0, tile + " placer");
            Use(client, SlotOf(client, "tile", tile), ground, () => TileAt(client, ground + Up)[1] == tile, tile + " placed");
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
        /// Aims at a tile and presses, as a player does, until the result shows: a press that lands
        /// while the previous tool swing still plays is taken by that swing, so it is pressed again.
        /// </summary>
        private static void Use(JoinedClient client, int slot, Vector3I at, Func<bool> result, string what, ControlAxis axis = ControlAxis.Main) {
            client.Slot = slot;
            Aim(client, at);
            for (var press = 0; press < 8; press++) {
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
            var wake = BlobAllocator.Blob(true);
            wake.SetString("action", "requestFaint");
            wake.SetBool("faint", false);
            client.Avatar(wake);
        }

        /// <summary>
        /// Hoe, seed, can and days: seeds are refused on untilled dirt (needTilledTile); the hoe tills;
        /// the can, filled at the water, waters; over two nights the watered Turnip grows seed, sprout,
        /// grown while the unwatered one stays a seed; an Alt press harvests the Turnip into the inventory;
        /// the summer Lettuce is refused in spring (WrongSeason.1) and takes once summer comes.
        /// </summary>
        [Fact(Skip = "With the village in the world, the server closes this client's connection during the first night (issue 20 notes)")]
        public void CropGrowsDayByDayFromHoeToHarvest() {
            using (var client = new JoinedClient()) {
                Assert.Equal("commands.enablecheats.success", client.Command("/enablecheats")[0]);
                var position = client.Command("/position")[1].Trim('{', '}').Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                var feet = new Vector3I((int)Math.Floor(position[0]), (int)Math.Floor(position[1]), (int)Math.Floor(position[2]));
                var groundA = Ground(client, feet, 2, 0);
                var groundB = Ground(client, feet, 2, 2);
                var groundW = Ground(client, feet, 2, -2);
                Place(client, "dornenor.tile.dirt.Dirt", groundA);
                Place(client, "dornenor.tile.dirt.Dirt", groundB);
                Place(client, "dornenor.tile.ocean.OceanTile", groundW);
                Vector3I a = groundA + Up, b = groundB + Up, water = groundW + Up;

                foreach (var item in new[] { "dornenor.item.tool.Hoe", "dornenor.item.tool.WateringCan", Seeds("dornenor.plant.crop.Turnip"), Seeds("dornenor.crop.Lettuce") })
                    Assert.Equal("commands.spawnItem.success", client.Command("/spawnitem " + item)[0]);
                client.Until(() => SlotOf(client, "plant", "dornenor.crop.Lettuce") >= 0, "tools and seeds");
                var hoe = SlotOf(client, "code", "dornenor.item.tool.Hoe");
                var can = SlotOf(client, "code", "dornenor.item.tool.WateringCan");
                var turnip = SlotOf(client, "plant", "dornenor.plant.crop.Turnip");
                var lettuce = SlotOf(client, "plant", "dornenor.crop.Lettuce");

                Use(client, turnip, a, () => Notified(client, "dornenor.notifications.needTilledTile"), "needTilledTile");
                Assert.Equal("dornenor.tile.Sky#0", Stage(client, a + Up));
                foreach (var plot in new[] { a, b })
                    Use(client, hoe, plot, () => TileAt(client, plot)[1] == "dornenor.tile.dirt.TilledDirt", "tilled " + plot);
                Use(client, lettuce, a, () => Notified(client, "dornenor.notifications.season.WrongSeason.1"), "WrongSeason.1");
                foreach (var plot in new[] { a, b })
                    Use(client, turnip, plot, () => Stage(client, plot + Up) == "dornenor.tile.crop.Turnip#0", "seed planted " + plot);

                Use(client, can, a, () => TileAt(client, a)[1] == "dornenor.tile.dirt.WateredDirt", "watered");
                Assert.True(Water(client, can) < 100);
                client.Slot = can;
                Aim(client, water);
                client.Forces[(int)ControlAxis.Main] = 1;
                client.Avatar();
                client.Until(() => Water(client, can) == 100, "can filled");
                client.Forces[(int)ControlAxis.Main] = 0;
                client.Avatar();

                NextDay(client, a + Up, "dornenor.tile.crop.Turnip#1");
                Assert.Equal("dornenor.tile.dirt.TilledDirt", TileAt(client, a)[1]);
                Use(client, can, a, () => TileAt(client, a)[1] == "dornenor.tile.dirt.WateredDirt", "watered again");
                NextDay(client, a + Up, "dornenor.tile.crop.Turnip#2");
                Assert.Equal("dornenor.tile.crop.Turnip#0", Stage(client, b + Up));

                Use(client, hoe, a, () => SlotOf(client, "code", "dornenor.item.crop.Turnip") >= 0, "harvested Turnip", ControlAxis.Alt);
                Assert.Equal("dornenor.tile.Sky#0", Stage(client, a + Up));

                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 720")[0]);
                Use(client, lettuce, a, () => Stage(client, a + Up) == "dornenor.tile.crop.Lettuce#0", "Lettuce planted in summer");
            }
        }
    }
}
