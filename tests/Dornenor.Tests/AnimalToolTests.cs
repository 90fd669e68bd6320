using System;
using System.Linq;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// One world for the animal, pet and player tools: a sheep from its crate, fed at a feeder and cheered
    /// up (/changeMood), grows wool over one night (/advanceTime 24), in which FarmFan comes to the village;
    /// then a cow from its crate. Each tool is held from /spawnitem and used with Main or Alt as the client sends them.
    /// </summary>
    public sealed class AnimalToolWorld : IDisposable {
        internal readonly JoinedClient Client;

        public AnimalToolWorld() {
            Client = JoinedClient.WithCheats(JoinedClient.DryLand);
            try {
                var client = Client;
                AnimalToolTests.View(client);
                client.Place("dornenor.tile.farmAnimals.SheepCrate", client.Ground(2));
                var sheep = AnimalTests.Animals(client, AnimalToolTests.Sheep)[0];
                var feeder = client.Place("dornenor.tile.farmAnimals.Feeder", client.Ground(-2));
                AnimalTests.Hold(client, "/spawnitem dornenor.item.farmAnimals.Hay", "dornenor.item.farmAnimals.Hay");
                client.Aim(feeder);
                client.Click(ControlAxis.Main);
                client.Until(() => AnimalTests.Stat(client, sheep, "hunger") == 0, "sheep fed at the feeder");
                AnimalTests.AimAt(client, sheep);
                for (var mood = 0; AnimalTests.Stat(client, sheep, "mood") < 6; mood++) {
                    Assert.True(mood < 10, "sheep's mood raised");
                    client.Avatar();
                    client.Command("/changeMood true");
                    client.Next().Recycle();
                }
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                client.Until(() => AnimalTests.Stat(client, sheep, "wool") == 1, "wool the next day");
                client.Wake();
                client.Place("dornenor.tile.farmAnimals.CowCrate", client.Ground(0, 3));
                AnimalTests.Animals(client, AnimalToolTests.Cow);
            } catch {
                Client.Dispose();
                throw;
            }
        }

        public void Dispose() {
            Client.Dispose();
        }
    }

    public class AnimalToolTests : IClassFixture<AnimalToolWorld> {
        internal const string Sheep = "dornenor.farmAnimal.Sheep", Cow = "dornenor.farmAnimal.Cow";
        private readonly AnimalToolWorld _world;
        private JoinedClient Client { get { return _world.Client; } }

        public AnimalToolTests(AnimalToolWorld world) {
            _world = world;
        }

        /// <summary>The chunks 24 tiles around and 16 below the player: the sheep and cow wander downhill for the minutes the class runs on a slow machine.</summary>
        internal static void View(JoinedClient client) {
            var feet = client.Feet();
            client.Subscribe((from x in Enumerable.Range(-3, 7) from y in Enumerable.Range(-2, 4) from z in Enumerable.Range(-3, 7) select feet + new Vector3I(x * 8, y * 8, z * 8)).ToArray());
        }

        private static string Name(JoinedClient client, long animal) {
            return client.Entities[animal].FetchBlob("logic").FetchBlob("specification").GetString("displayName", "");
        }

        /// <summary>
        /// Shears: Main with the shears on the woolly sheep drops its wool (taken into the inventory) and
        /// lowers its wool count; the shorn sheep is refused (farmAnimal.HasNoWool), and so is a press aimed at no animal.
        /// </summary>
        [LiveFact]
        public void ShearsTakeTheSheepsWool() {
            var client = Client;
            var sheep = AnimalTests.Animals(client, Sheep)[0];
            AnimalTests.Hold(client, "/spawnitem dornenor.item.farmAnimals.Shears", "dornenor.item.farmAnimals.Shears");
            AnimalTests.Interact(client, sheep, ControlAxis.Main, () => client.SlotOf("dornenor.item.farmAnimals.Wool") >= 0, "wool in the inventory");
            Assert.Equal(0, AnimalTests.Stat(client, sheep, "wool"));
            AnimalTests.Interact(client, sheep, ControlAxis.Main, () => client.Notified("dornenor.notifications.farmAnimal.HasNoWool"), "no wool left");
            client.Aim(client.Ground(1));
            client.Idle();
            client.Click(ControlAxis.Main);
            client.Until(() => client.Notified("dornenor.notifications.shears.NotLookingAtShearableAnimal"), "not an animal");
        }
        /// <summary>Capture crate: Main on the cow boxes it into a recaptured-animal item; placing that lets the same cow out.</summary>
        [LiveFact]
        public void CaptureCrateBoxesTheCowAndPlacingItLetsItOut() {
            var client = Client;
            var cow = AnimalTests.Animals(client, Cow)[0];
            var name = Name(client, cow);
            AnimalTests.Hold(client, "/spawnitem dornenor.item.tool.captureCrate", "dornenor.item.tool.captureCrate");
            AnimalTests.Interact(client, cow, ControlAxis.Main, () => client.SlotOf("dornenor.item.RecapturedAnimalItem") >= 0, "the boxed cow in the inventory");
            client.Until(() => !client.Entities.ContainsKey(cow), "the cow boxed");
            Assert.True(client.Notified("dornenor.notifications.farmAnimal.Captured"));
            Assert.Equal(Cow, client.Item(client.SlotOf("dornenor.item.RecapturedAnimalItem")).FetchBlob("specification").GetString("code"));
            client.Slot = client.SlotOf("dornenor.item.RecapturedAnimalItem");
            client.Aim(client.Ground(0, 3));
            client.Idle();
            client.Click(ControlAxis.Main);
            var again = AnimalTests.Animals(client, Cow)[0];
            Assert.NotEqual(cow, again);
            Assert.Equal(name, Name(client, again));
        }

        /// <summary>Renamer: Main on the cow opens the renamer page for it; the page's renameAnimal renames the cow and takes one renamer.</summary>
        [LiveFact]
        public void RenamerRenamesTheCow() {
            var client = Client;
            var cow = AnimalTests.Animals(client, Cow)[0];
            AnimalTests.Hold(client, "/spawnitem {\\\"code\\\":\\\"dornenor.item.tool.Renamer\\\",\\\"quantity\\\":2}", "dornenor.item.tool.Renamer");
            AnimalTests.Interact(client, cow, ControlAxis.Main, () => Renamer(client).GetLong("id", 0) == cow, "the renamer page");
            Assert.False(Renamer(client).GetBool("player", true));
            client.Avatar(VillagerTests.Act("renameAnimal", b => { b.SetString("name", "Bluebell"); b.SetLong("id", cow); }));
            client.Until(() => Name(client, cow) == "Bluebell", "the cow renamed");
            client.Until(() => client.Item(client.Slot).GetLong("quantity", 0) == 1, "one renamer taken");
        }

        /// <summary>Player renamer: Main opens the renamer page for the player; changeNickname with the item renames them for the other players too and takes the item.</summary>
        [LiveFact]
        public void PlayerRenamerChangesTheNicknameOthersSee() {
            var client = Client;
            using (var other = new JoinedClient(client, "Neighbour")) {
                AnimalTests.Hold(client, "/spawnitem dornenor.item.tool.PlayerRenamer", "dornenor.item.tool.PlayerRenamer");
                client.Aim(client.Ground(1));
                client.Idle();
                client.Click(ControlAxis.Main);
                client.Until(() => Renamer(client).GetLong("id", 0) == client.PlayerId && Renamer(client).GetBool("player", false), "the renamer page");
                client.Avatar(VillagerTests.Act("changeNickname", b => { b.SetString("name", "Farmer Rose"); b.SetBool("item", true); }));
                client.Until(() => client.SlotOf("dornenor.item.tool.PlayerRenamer") < 0, "the player renamer taken");
                other.Until(() => other.Entities.ContainsKey(client.PlayerId) && other.Entities[client.PlayerId].FetchBlob("logic").GetString("nickname", "") == "Farmer Rose", "the new name seen by the other player");
            }
        }

        /// <summary>
        /// Whistle: Alt on the dog holding the whistle calls it (petBehaviour.Command: it comes and sits); holding
        /// Main blows the whistle, and the sitting dog sleeps, rolls over or cheers and goes idle.
        /// </summary>
        [LiveFact]
        public void WhistleCallsTheDogAndMakesItDoATrick() {
            var client = Client;
            AnimalTests.Hold(client, "/spawnitem {\\\"kind\\\":\\\"dornenor.item.PetTotem\\\",\\\"tile\\\":\\\"dornenor.tile.pets.DogHouse\\\",\\\"petType\\\":\\\"dornenor.pet.Dog\\\"}", "dornenor.item.PetTotem");
            client.Aim(client.Ground(-3, -3));
            client.Idle();
            client.Click(ControlAxis.Main);
            var dog = AnimalTests.Animals(client, "dornenor.pet.Dog")[0];
            // The dog comes to the player's feet: the player stands on the ground (a joined player floats where it came in).
            var ground = client.Ground(0) + new Vector3I(0, 1, 0);
            Assert.Equal("commands.teleport.success", client.Command(string.Format("/teleport {0},{1},{2}", ground.X, ground.Y, ground.Z))[0]);
            client.Until(() => (AnimalTests.Position(client.Player) - ground.ToVector3D()).Length() < 1, "the player on the ground");
            AnimalTests.Hold(client, "/spawnitem dornenor.item.tool.Whistle", "dornenor.item.tool.Whistle");
            const string command = "dornenor.petBehaviour.Command";
            // Main held blows the whistle over and over; once the dog has come within 2.5 tiles and sits, a blow sets it off.
            // A dog that gave up on the way (stuck behind a house or an animal) is called again, from two tiles beside it.
            var near = false;
            var trick = "";
            for (var call = 0; !near; call++) {
                Assert.True(call < 3, "the dog never came; then " + trick);
                if (call > 0) {
                    var dogAt = AnimalTests.Position(client.Entities[dog]);
                    AnimalTests.Teleport(client, new Vector3I((int)Math.Floor(dogAt.X) + 2, 0, (int)Math.Floor(dogAt.Z)));
                }
                AnimalTests.Interact(client, dog, ControlAxis.Alt, () => AnimalTests.Behaviour(client, dog) == command, "the dog called");
                client.Hold(ControlAxis.Main, () => {
                    near |= (AnimalTests.Position(client.Entities[dog]) - AnimalTests.Position(client.Player)).Length() < 3;
                    return (trick = AnimalTests.Behaviour(client, dog)) != command;
                }, "the dog's trick");
            }
            Assert.Contains(trick, new[] { "dornenor.farmAnimalBehaviour.Sleep", "dornenor.petBehaviour.Rollover", "dornenor.petBehaviour.Idle" });
        }

        /// <summary>
        /// Inspection tool: Main on an item dropped on the ground or on a tile shows inspectedItem with it; on FarmFan
        /// (who came in the night), the cow or another player, inspectedEntity with what it is.
        /// </summary>
        [LiveFact]
        public void InspectionToolTellsWhatItIsAimedAt() {
            var client = Client;
            Assert.Equal("commands.tpvillagerhere.success", client.Command("/tpVillagerHere FarmFan")[0]);
            using (var other = new JoinedClient(client, "Visitor")) {
                AnimalTests.Hold(client, "/spawnitem dornenor.item.farmAnimals.Hay", "dornenor.item.farmAnimals.Hay");
                client.Avatar(VillagerTests.Act("dropItem", b => { b.SetLong("index", client.Slot); b.SetLong("commandId", 1); }));
                Func<long> hay = () => client.Entities.FirstOrDefault(e => e.Value.FetchBlob("logic").Contains("birthTimestep") && e.Value.FetchBlob("logic").FetchBlob("item").GetString("code", "") == "dornenor.item.farmAnimals.Hay").Key;
                client.Until(() => hay() != 0, "the hay on the ground");
                AnimalTests.Hold(client, "/spawnitem dornenor.item.tool.InspectionTool", "dornenor.item.tool.InspectionTool");
                Inspect(client, hay(), "dornenor.notifications.inspectedItem", "dornenor.item.farmAnimals.Hay");
                client.Until(() => client.Entities.Any(e => e.Value.FetchBlob("logic").GetString("displayName", "") == "dornenor.villager.FarmFan.name"), "FarmFan");
                Inspect(client, client.Entities.First(e => e.Value.FetchBlob("logic").GetString("displayName", "") == "dornenor.villager.FarmFan.name").Key, "dornenor.notifications.inspectedEntity", "Villager");
                Inspect(client, AnimalTests.Animals(client, Cow)[0], "dornenor.notifications.inspectedEntity", Cow);
                client.Until(() => client.Entities.ContainsKey(other.PlayerId), "the other player");
                Inspect(client, other.PlayerId, "dornenor.notifications.inspectedEntity", "Visitor");
                var ground = client.Ground(1);
                var tile = client.TileAt(ground);
                client.Aim(ground);
                Inspect(client, 0, "dornenor.notifications.inspectedItem", tile);
            }
        }

        /// <summary>Main with the held tool on the entity (0: on the aimed tile) until a notification of that code names the thing (its first parameter, or its item's code or tile).</summary>
        private static void Inspect(JoinedClient client, long entity, string code, string thing) {
            if (entity != 0) AnimalTests.AimAt(client, entity);
            client.Idle();
            client.Click(ControlAxis.Main);
            client.Until(() => {
                var list = client.Player.FetchBlob("logic").FetchBlob("notifications");
                for (var i = 0; i < list.GetLong("count", 0); i++) {
                    var shown = list.FetchBlob(IntegerStrings.ToString(i));
                    if (shown.GetString("code", "") == code && new[] { shown.FetchBlob("textParams").FetchBlob("0").GetString("string", ""),
                        shown.FetchBlob("item").GetString("code", ""), shown.FetchBlob("item").GetString("tile", "") }.Contains(thing)) return true;
                }
                return false;
            }, code + " " + thing);
        }

        /// <summary>The renamer page's data as the server's ShowRenamer effect carries it (ShowRenamerEffectBuilder).</summary>
        private static Blob Renamer(JoinedClient client) {
            return client.Player.FetchBlob("effects").FetchBlob("triggerData").FetchBlob("dornenor.effect.ShowRenamer");
        }
    }
}
