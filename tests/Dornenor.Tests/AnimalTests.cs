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

        /// <summary>Subscribes the chunks (8 tiles) around the player, as the client's view does, so the animals there are shown.</summary>
        private static void View(JoinedClient client) {
            var feet = Feet(client);
            client.Subscribe((from x in Enumerable.Range(-2, 5) from y in Enumerable.Range(-1, 3) from z in Enumerable.Range(-2, 5) select feet + new Vector3I(x * 8, y * 8, z * 8)).ToArray());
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

        /// <summary>The animal of that specification code, once the server shows it (FarmAnimalEntityLogic.Store writes logic.specification and behaviourKind; a pet house has only the former).</summary>
        private static long Animal(JoinedClient client, string code) {
            long id = 0;
            client.Until(() => (id = client.Entities.Where(e => e.Value.FetchBlob("logic").Contains("behaviourKind") && e.Value.FetchBlob("logic").FetchBlob("specification").GetString("code", "") == code).Select(e => e.Key).FirstOrDefault()) != 0, code);
            return id;
        }

        /// <summary>Clicks once the player's previous action (placing, using) has ended, as a player waits for the animation.</summary>
        private static void Click(JoinedClient client, ControlAxis axis) {
            client.Until(() => client.Player.FetchBlob("logic").FetchBlob("actions").GetLong("count", 0) == 0, "player idle");
            client.Click(axis);
        }

        private static long Stat(JoinedClient client, long animal, string stat) {
            return client.Entities[animal].FetchBlob("logic").FetchBlob("status").GetLong(stat, -1);
        }

        /// <summary>
        /// Aims at the animal and clicks once it is in a behaviour that takes a click (FarmAnimalEntityLogic.Interact
        /// ignores clicks while it eats, sleeps or emotes), again if it had just changed, until the result shows.
        /// </summary>
        private static void Interact(JoinedClient client, long animal, ControlAxis axis, Func<bool> done, string what) {
            var switchable = new[] { "farmAnimalBehaviour.Idle", "farmAnimalBehaviour.Wander", "farmAnimalBehaviour.LookAtPlayer", "farmAnimalBehaviour.Follow",
                "petBehaviour.Idle", "petBehaviour.WanderInRadius", "petBehaviour.Follow", "petBehaviour.FollowInRadius" }.Select(b => "dornenor." + b).ToArray();
            AimAt(client, animal);
            for (var attempt = 0; !done(); attempt++) {
                Assert.True(attempt < 3, what);
                client.Until(() => switchable.Contains(client.Entities[animal].FetchBlob("logic").GetString("behaviourKind", "")), "animal free for " + what);
                Click(client, axis);
                var watch = Stopwatch.StartNew();
                client.Until(() => done() || watch.Elapsed.TotalSeconds > 3, what);
            }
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
        [LiveFact]
        public void CowFromACrateIsFedPettedAndMilkedNextDay() {
            using (var client = new JoinedClient()) {
                client.Command("/enablecheats");
                View(client);
                AimAtGround(client, 2);
                Hold(client, "/spawntile dornenor.tile.farmAnimals.CowCrate", "tile", "dornenor.tile.farmAnimals.CowCrate");
                Click(client, ControlAxis.Main);
                var cow = Animal(client, "dornenor.farmAnimal.Cow");
                Assert.Equal(4, Stat(client, cow, "mood"));

                AimAtGround(client, -2);
                Hold(client, "/spawntile dornenor.tile.farmAnimals.Feeder", "tile", "dornenor.tile.farmAnimals.Feeder");
                Click(client, ControlAxis.Main);
                Hold(client, "/spawnitem dornenor.item.farmAnimals.Hay", "code", "dornenor.item.farmAnimals.Hay");
                client.Cursor = client.Adjacent;
                Click(client, ControlAxis.Main);
                client.Until(() => TileAt(client, client.Cursor) == "dornenor.tile.farmAnimals.Feeder.full", "feeder filled");
                client.Until(() => Stat(client, cow, "hunger") == 0, "cow fed at the feeder");

                client.Slot = 9;
                Interact(client, cow, ControlAxis.Alt, () => Stat(client, cow, "mood") == 5, "cow petted");

                // Next day: fed, healthy and petted, the cow's mood turns good (6) and it has milk.
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                client.Until(() => Stat(client, cow, "milk") == 1, "milk the next day");
                Assert.Equal(6, Stat(client, cow, "mood"));
                // As the night transition screen sends when it closes: the player wakes from the faint.
                var wake = BlobAllocator.Blob(true);
                wake.SetString("action", "requestFaint");
                client.Avatar(wake);
                Hold(client, "/spawnitem dornenor.item.farmAnimals.Milker", "code", "dornenor.item.farmAnimals.Milker");
                Interact(client, cow, ControlAxis.Main, () => SlotOf(client, "code", "dornenor.item.farmAnimals.Milk") >= 0, "milk in the inventory");
                Assert.Equal(0, Stat(client, cow, "milk"));
            }
        }

        /// <summary>
        /// A dog house's pet totem placed by the player gives a dog with the totem's status (and the getPet
        /// achievement); the dog is petted. (Its nightly gift is a one-in-four roll: PetEntityLogic.FoundGift.)
        /// </summary>
        [LiveFact]
        public void PetHouseGivesADogThatIsPetted() {
            using (var client = new JoinedClient()) {
                client.Command("/enablecheats");
                View(client);
                AimAtGround(client, 2);
                Hold(client, "/spawnitem {\\\"kind\\\":\\\"dornenor.item.PetTotem\\\",\\\"tile\\\":\\\"dornenor.tile.pets.DogHouse\\\",\\\"petType\\\":\\\"dornenor.pet.Dog\\\",\\\"stats\\\":{\\\"mood\\\":6,\\\"affection\\\":2}}", "kind", "dornenor.item.PetTotem");
                Click(client, ControlAxis.Main);
                var dog = Animal(client, "dornenor.pet.Dog");
                Assert.True(client.Entities[dog].FetchBlob("logic").GetBool("ownerIsPlayer"));
                client.Until(() => Achieved(client, "dornenor.achievement.GetPet"), "getPet achievement");

                // The status the totem carries (as a picked-up pet house's totem does) is the dog's.
                Assert.Equal(new long[] { 6, 2 }, new[] { Stat(client, dog, "mood"), Stat(client, dog, "affection") });

                client.Slot = 9;
                Interact(client, dog, ControlAxis.Alt, () => Stat(client, dog, "affection") == 3, "dog petted");
                Assert.Equal(7, Stat(client, dog, "mood"));
            }
        }

        private static bool Achieved(JoinedClient client, string code) {
            var list = client.Player.FetchBlob("achievements");
            for (var i = 0; i < list.GetLong("count", 0); i++) {
                var achievement = list.FetchBlob((i / 10).ToString()).FetchBlob((i % 10).ToString()).FetchBlob("achievement");
                if (achievement.GetString("code", "") == code) return achievement.GetBool("unlocked", false);
            }
            return false;
        }
    }
}
