using System;
using System.Diagnostics;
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
        /// <summary>Subscribes the chunks (8 tiles) around the player, as the client's view does, so the animals there are shown.</summary>
        internal static void View(JoinedClient client) {
            var feet = client.Feet();
            client.Subscribe((from x in Enumerable.Range(-2, 5) from y in Enumerable.Range(-1, 3) from z in Enumerable.Range(-2, 5) select feet + new Vector3I(x * 8, y * 8, z * 8)).ToArray());
        }

        internal static void Hold(JoinedClient client, string line, string code) {
            Assert.EndsWith(".success", client.Command(line)[0]);
            client.Until(() => client.SlotOf(code) >= 0, code + " in the inventory");
            client.Slot = client.SlotOf(code);
        }

        /// <summary>The animals of that specification code once the server shows as many (FarmAnimalEntityLogic.Store writes logic.specification and behaviourKind; a pet house has only the former).</summary>
        internal static long[] Animals(JoinedClient client, string code, int count = 1) {
            Func<long[]> found = () => client.Entities.Where(e => e.Value.FetchBlob("logic").Contains("behaviourKind") && e.Value.FetchBlob("logic").FetchBlob("specification").GetString("code", "") == code).Select(e => e.Key).ToArray();
            client.Until(() => found().Length >= count, count + " " + code);
            return found();
        }

        internal static string Behaviour(JoinedClient client, long animal) {
            Blob entity;
            return client.Entities.TryGetValue(animal, out entity) ? entity.FetchBlob("logic").GetString("behaviourKind", "") : "";
        }

        internal static Vector3D Position(Blob entity) {
            return entity.FetchBlob("physics").FetchBlob("position").GetVector3D();
        }

        internal static long Stat(JoinedClient client, long animal, string stat) {
            return client.Entities[animal].FetchBlob("logic").FetchBlob("status").GetLong(stat, -1);
        }

        /// <summary>Switchable behaviours (IsSwitchable) that these animals walk in and that take an interaction click.</summary>
        private static readonly string[] Switchable = new[] { "farmAnimalBehaviour.Idle", "farmAnimalBehaviour.Wander", "farmAnimalBehaviour.LookAtPlayer", "farmAnimalBehaviour.Follow",
            "petBehaviour.Idle", "petBehaviour.WanderInRadius", "petBehaviour.Follow", "petBehaviour.FollowInRadius" }.Select(b => "dornenor." + b).ToArray();

        /// <summary>
        /// Aims at the animal and clicks once it is in a behaviour that takes a click (FarmAnimalEntityLogic.Interact
        /// ignores clicks while it eats, sleeps or emotes), again if it had just changed, until the result shows.
        /// </summary>
        internal static void Interact(JoinedClient client, long animal, ControlAxis axis, Func<bool> done, string what) {
            AimAt(client, animal);
            for (var attempt = 0; !done(); attempt++) {
                Assert.True(attempt < 3, what);
                client.Until(() => Switchable.Contains(Behaviour(client, animal)), "animal free for " + what);
                client.Idle();
                client.Click(axis);
                var watch = Stopwatch.StartNew();
                client.Until(() => done() || watch.Elapsed.TotalSeconds > 3, what);
            }
        }

        internal static void AimAt(JoinedClient client, long entity) {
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
            using (var client = JoinedClient.WithCheats(JoinedClient.DryLand)) {
                View(client);
                client.Aim(client.Ground(2));
                Hold(client, "/spawntile dornenor.tile.farmAnimals.CowCrate", "dornenor.tile.farmAnimals.CowCrate");
                client.Click(ControlAxis.Main);
                var cow = Animals(client, "dornenor.farmAnimal.Cow")[0];
                Assert.Equal(4, Stat(client, cow, "mood"));

                client.Aim(client.Ground(-2));
                Hold(client, "/spawntile dornenor.tile.farmAnimals.Feeder", "dornenor.tile.farmAnimals.Feeder");
                client.Idle();
                client.Click(ControlAxis.Main);
                Hold(client, "/spawnitem dornenor.item.farmAnimals.Hay", "dornenor.item.farmAnimals.Hay");
                client.Cursor = client.Adjacent;
                client.Idle();
                client.Click(ControlAxis.Main);
                client.Until(() => client.TileAt(client.Cursor) == "dornenor.tile.farmAnimals.Feeder.full", "feeder filled");
                client.Until(() => Stat(client, cow, "hunger") == 0, "cow fed at the feeder");

                client.Slot = 9;
                Interact(client, cow, ControlAxis.Alt, () => Stat(client, cow, "mood") == 5, "cow petted");

                // Next day: fed, healthy and petted, the cow's mood turns good (6) and it has milk.
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                client.Until(() => Stat(client, cow, "milk") == 1, "milk the next day");
                Assert.Equal(6, Stat(client, cow, "mood"));
                client.Wake();
                Hold(client, "/spawnitem dornenor.item.farmAnimals.Milker", "dornenor.item.farmAnimals.Milker");
                Interact(client, cow, ControlAxis.Main, () => client.SlotOf("dornenor.item.farmAnimals.Milk") >= 0, "milk in the inventory");
                Assert.Equal(0, Stat(client, cow, "milk"));
            }
        }

        /// <summary>
        /// Pet houses placed by the player from pet totems give dogs with the totems' status (and the getPet
        /// achievement). Petted, a dog's affection reaches 3 (its mood 7) and it follows the player, nine tiles
        /// away too. A dog that likes its owner, is in a good mood and follows nobody (its owner went off beyond
        /// its follow distance) finds a gift overnight one time in four (PetEntityLogic.FoundGift), which
        /// PetManager docks in its house's reward site, telling the owner; with nine to twelve petted dogs at
        /// least one brings one in 1 - 0.75^9 = 92 % to 97 % of nights.
        /// </summary>
        [LiveFact]
        public void PetHousesGiveDogsThatFollowAndBringGifts() {
            const int dogCount = 12;
            using (var client = JoinedClient.WithCheats(JoinedClient.DryLand)) {
                View(client);
                var start = client.Feet();
                Hold(client, "/spawnitem {\\\"kind\\\":\\\"dornenor.item.PetTotem\\\",\\\"tile\\\":\\\"dornenor.tile.pets.DogHouse\\\",\\\"petType\\\":\\\"dornenor.pet.Dog\\\",\\\"stats\\\":{\\\"mood\\\":6,\\\"affection\\\":2},\\\"quantity\\\":" + dogCount + "}", "dornenor.item.PetTotem");
                // One house per spot in two rows each side of the player, leaving the row between them free for the dogs
                // to walk up to the player; a spot where the house can't stand (or a swallowed press) is passed by.
                Func<long> totems = () => client.Item(client.Slot) == null ? 0 : client.Item(client.Slot).GetLong("quantity", 0);
                foreach (var spot in (from dx in new[] { -3, -1, 1, 3 } from dz in new[] { -4, -2, 2, 4 } select new { dx, dz })) {
                    if (totems() == 0) break;
                    client.Aim(client.Ground(spot.dx, spot.dz));
                    var left = totems();
                    client.Idle();
                    client.Click(ControlAxis.Main);
                    var watch = Stopwatch.StartNew();
                    client.Until(() => totems() < left || watch.Elapsed.TotalSeconds > 3, "house placed");
                }
                Assert.Equal(0, totems());
                var dogs = Animals(client, "dornenor.pet.Dog", dogCount);
                Assert.True(client.Entities[dogs[0]].FetchBlob("logic").GetBool("ownerIsPlayer"));
                client.Until(() => Achieved(client, "dornenor.achievement.GetPet"), "getPet achievement");
                // The status the totem carries (as a picked-up pet house's totem does) is the dog's.
                Assert.Equal(new long[] { 6, 2 }, new[] { Stat(client, dogs[0], "mood"), Stat(client, dogs[0], "affection") });

                // Each click goes to a dog that is free to take it. A begging dog takes no click until it reaches the animal
                // it begs from, which, behind a dog house, it may never do; up to three such dogs are left unpetted.
                client.Slot = 9;
                Func<long, bool> petted = dog => Stat(client, dog, "affection") == 3;
                var petting = Stopwatch.StartNew();
                while (!dogs.All(petted) && (petting.Elapsed.TotalSeconds < 120 || dogs.Count(petted) < dogCount - 3)) {
                    Assert.True(petting.Elapsed.TotalSeconds < 240, "dogs not petted, in: " + string.Join(", ", dogs.Where(dog => !petted(dog)).Select(dog => Behaviour(client, dog))));
                    var free = dogs.FirstOrDefault(dog => !petted(dog) && Switchable.Contains(Behaviour(client, dog)));
                    if (free == 0) { client.Next().Recycle(); continue; }
                    AimAt(client, free);
                    client.Idle();
                    client.Click(ControlAxis.Alt);
                    var clicked = Stopwatch.StartNew();
                    client.Until(() => petted(free) || clicked.Elapsed.TotalSeconds > 3, "dog petted");
                }
                dogs = dogs.Where(petted).ToArray();
                Assert.All(dogs, dog => Assert.Equal(7, Stat(client, dog, "mood")));

                // Nine tiles east of the first dog: beyond PetFollowMinFollowDistance (7), within its maxFollowDistance (16).
                // A following dog that runs into a house or another dog for a second stops following (FollowPetEntityBehaviour),
                // so any petted dog that follows and comes 2 tiles closer counts.
                var dogAt = Position(client.Entities[dogs[0]]);
                Teleport(client, new Vector3I((int)Math.Floor(dogAt.X) + 9, start.Y, (int)Math.Floor(dogAt.Z)));
                Func<long, double> distance = dog => client.Entities.ContainsKey(dog) ? (Position(client.Entities[dog]) - Position(client.Player)).Length() : double.MaxValue;
                var before = dogs.ToDictionary(dog => dog, distance);
                var following = new System.Collections.Generic.HashSet<long>();
                client.Until(() => {
                    following.UnionWith(dogs.Where(dog => Behaviour(client, dog) == "dornenor.petBehaviour.Follow"));
                    return following.Any(dog => distance(dog) < before[dog] - 2);
                }, "a dog following the player");

                // Thirty tiles west, beyond every dog's follow distance, the player spends the night.
                Teleport(client, start - new Vector3I(30, 0, 0));
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                client.Until(() => client.Notified("dornenor.notifications.PetGiftReceived"), "a pet's gift");
                client.Wake();
                Teleport(client, start);
                client.Until(() => client.Entities.Values.Any(e => e.FetchBlob("logic").GetString("tile", "") == "dornenor.tile.pets.DogHouse"
                    && e.FetchBlob("logic").FetchBlob("dockSites").FetchBlob("0").FetchBlob("dockedItem").FetchBlob("item").GetString("code", "") == "dornenor.item.pets.Bone"), "the bone in a dog house's reward site");
            }
        }

        /// <summary>A dog from the house its totem places wanders about: seen in WanderInRadius, it walks more than a tile before that behaviour ends.</summary>
        [LiveFact]
        public void PetWandersAroundItsHouse() {
            using (var client = JoinedClient.WithCheats(JoinedClient.DryLand)) {
                View(client);
                Hold(client, "/spawnitem {\\\"kind\\\":\\\"dornenor.item.PetTotem\\\",\\\"tile\\\":\\\"dornenor.tile.pets.DogHouse\\\",\\\"petType\\\":\\\"dornenor.pet.Dog\\\"}", "dornenor.item.PetTotem");
                client.Aim(client.Ground(3));
                client.Idle();
                client.Click(ControlAxis.Main);
                var dog = Animals(client, "dornenor.pet.Dog")[0];
                Vector3D? from = null;
                client.Until(() => {
                    if (Behaviour(client, dog) != "dornenor.petBehaviour.WanderInRadius") { from = null; return false; }
                    var at = Position(client.Entities[dog]);
                    if (from == null) from = at;
                    return (at - from.Value).Length() > 1;
                }, "the dog wandering");
            }
        }

        /// <summary>A village's pet (npcPet set) stays one after its specification is stored into a new blob and restored, as its entity's first update reaches the client.</summary>
        [Fact]
        public void NpcPetFlagSurvivesAFreshStore() {
            Programs.EnterOut();
            Loader.RegisterAssembly(typeof(GameContext).Assembly);
            GameContext.Initialize(GameContextInitFlags.None, null);
            var blob = BlobAllocator.Blob(true);
            GameContext.PetDatabase.GetTemplate("dornenor.pet.Dog").Instance(GameContext.RandomSource).Store(blob);
            blob.SetBool("npcPet", true);
            var fresh = BlobAllocator.Blob(true);
            Dornenor.FarmAnimals.Pets.PetSpecification.Construct(blob).Store(fresh);
            Assert.True(Dornenor.FarmAnimals.Pets.PetSpecification.Construct(fresh).NpcPet);
        }

        /// <summary>A pet totem copied into a spare totem (as the client's inventory copies its slots) keeps its own pet when the spare is then restored from another totem.</summary>
        [Fact]
        public void TotemKeepsItsPetWhenItsCopyIsRestored() {
            Programs.EnterOut();
            Loader.RegisterAssembly(typeof(GameContext).Assembly);
            GameContext.Initialize(GameContextInitFlags.None, null);
            Func<string, Blob> totem = name => {
                var blob = BlobAllocator.Blob(true);
                blob.SetString("kind", "dornenor.item.PetTotem");
                blob.SetString("tile", "dornenor.tile.pets.DogHouse");
                GameContext.PetDatabase.GetTemplate("dornenor.pet.Dog").Instance(GameContext.RandomSource).Store(blob.FetchBlob("specification"));
                blob.FetchBlob("specification").SetString("displayName", name);
                return blob;
            };
            var rex = GameContext.ItemDatabase.SpawnItem(totem("Rex"), null);
            var spare = rex.Clone(GameContext.ItemDatabase.SpawnItem(totem("Fido"), null));
            GameContext.ItemDatabase.SpawnItem(totem("Fido"), spare);
            var stored = BlobAllocator.Blob(true);
            rex.Store(stored);
            Assert.Equal("Rex", stored.FetchBlob("specification").GetString("displayName"));
        }

        /// <summary>/teleport onto the ground at that column (its x and z).</summary>
        internal static void Teleport(JoinedClient client, Vector3I column) {
            var to = new Vector3I(column.X, client.Feet().Y + 3, column.Z);
            while (client.TileAt(to) != "dornenor.tile.Sky") to += new Vector3I(0, 1, 0);
            while (client.TileAt(to - new Vector3I(0, 1, 0)) == "dornenor.tile.Sky") to -= new Vector3I(0, 1, 0);
            Assert.Equal("commands.teleport.success", client.Command(string.Format("/teleport {0},{1},{2}", to.X, to.Y, to.Z))[0]);
            client.Until(() => (Position(client.Player) - to.ToVector3D()).Length() < 2, "the player at " + to);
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
