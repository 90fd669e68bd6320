using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Farm animals and pets: a spawning crate or a pet house placed by the player, and the player's
    /// Main (use the held tool) and Alt (interact) clicks aimed at the animal, as the client sends them.
    /// </summary>
    public class AnimalTests {
        private static Vector3I Feet(JoinedClient client) {
            var reply = client.Command("/position");
            var parts = reply[1].Trim('{', '}').Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3I((int)Math.Floor(parts[0]), (int)Math.Floor(parts[1]), (int)Math.Floor(parts[2]));
        }

        private static string TileAt(JoinedClient client, Vector3I at) {
            var watch = Stopwatch.StartNew();
            while (true) {
                var reply = client.Command(string.Format("/tileAt {0},{1},{2}", at.X, at.Y, at.Z));
                if (reply[0].StartsWith("commands.tileAt.success")) return reply[1];
                Assert.True(reply[0] == "commands.tileAt.notFound" && watch.Elapsed.TotalSeconds < 30, string.Join(" ", reply) + " at " + at);
            }
        }

        /// <summary>Aims at the ground a few tiles beside the player; the tile above it is where a placed tile goes.</summary>
        private static void AimAtGround(JoinedClient client, int dx) {
            var at = Feet(client) + new Vector3I(dx, 3, 0);
            while (TileAt(client, at) == "dornenor.tile.Sky") at -= new Vector3I(0, 1, 0);
            client.Cursor = at;
            client.Adjacent = at + new Vector3I(0, 1, 0);
            client.LookingAtTile = true;
            client.LookingAtEntity = false;
        }

        private static int SlotOf(JoinedClient client, string field, string code) {
            for (var slot = 0; slot < 40; slot++) {
                var item = client.Item(slot);
                if (item != null && item.GetString(field, "") == code) return slot;
            }
            return -1;
        }

        private static void Hold(JoinedClient client, string line, string field, string code) {
            Assert.EndsWith(".success", client.Command(line)[0]);
            client.Until(() => SlotOf(client, field, code) >= 0, code + " in the inventory");
            client.Slot = SlotOf(client, field, code);
        }

        private static long Animal(JoinedClient client, string kind) {
            long id = 0;
            client.Until(() => (id = client.Entities.Where(e => e.Value.GetString("kind", "") == kind).Select(e => e.Key).FirstOrDefault()) != 0, kind);
            return id;
        }

        private static void AimAt(JoinedClient client, long entity) {
            client.LookingAtTile = false;
            client.LookingAtEntity = true;
            client.EntityCursor = entity;
        }

        /// <summary>
        /// A cow crate placed by the player releases a cow; the player fills a feeder with hay, the
        /// cow eats there, the player pets it, and after the night the cow is milked into the inventory.
        /// </summary>
        [Fact]
        public void CowFromACrateIsFedPettedAndMilkedNextDay() {
            using (var client = new JoinedClient()) {
                client.Command("/enablecheats");
                AimAtGround(client, 2);
                Hold(client, "/spawntile dornenor.tile.farmAnimals.CowCrate", "tile", "dornenor.tile.farmAnimals.CowCrate");
                client.Click(ControlAxis.Main);
                System.Threading.Thread.Sleep(3000);
                Console.Error.WriteLine("DEBUG tile " + TileAt(client, client.Adjacent) + " slot " + SlotOf(client, "tile", "dornenor.tile.farmAnimals.CowCrate") + " kinds " + string.Join(",", client.Entities.Select(e => e.Value.GetString("kind", "?") + "/" + string.Join(";", e.Value.KeyValueIteratable.Select(k => k.Key)))));
                var cow = Animal(client, "dornenor.entity.FarmAnimal");

                AimAtGround(client, -2);
                Hold(client, "/spawntile dornenor.tile.farmAnimals.Feeder", "tile", "dornenor.tile.farmAnimals.Feeder");
                client.Click(ControlAxis.Main);
                var feeder = client.Adjacent;
                Hold(client, "/spawnitem dornenor.item.farmAnimals.Hay", "code", "dornenor.item.farmAnimals.Hay");
                client.Cursor = feeder;
                client.Click(ControlAxis.Main);
                Assert.Equal("dornenor.tile.farmAnimals.Feeder.full", TileAt(client, feeder));
                client.Until(() => client.Entities[cow].FetchBlob("logic").FetchBlob("stats").GetLong("hunger", 1) == 0, "cow fed at the feeder");

                client.Slot = 9;
                AimAt(client, cow);
                client.Click(ControlAxis.Alt);
                client.Until(() => client.Entities[cow].FetchBlob("logic").FetchBlob("stats").GetLong("mood", 4) == 5, "cow petted");

                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                client.Until(() => client.Entities[cow].FetchBlob("logic").FetchBlob("stats").GetLong("milk", 0) == 1, "milk the next day");
                Hold(client, "/spawnitem dornenor.item.farmAnimals.Milker", "code", "dornenor.item.farmAnimals.Milker");
                AimAt(client, cow);
                client.Click(ControlAxis.Main);
                client.Until(() => SlotOf(client, "code", "dornenor.item.farmAnimals.Milk") >= 0, "milk in the inventory");
            }
        }
    }
}
