using System;
using System.Linq;
using Dornenor.Logic;
using Dornenor.Player;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>One dry-land world with cheats for eating, drinking, the statuses and transformation food gives, and the dog's bone.</summary>
    public sealed class EatingWorld : IDisposable {
        internal readonly JoinedClient Client = JoinedClient.WithCheats(JoinedClient.DryLand);
        /// <summary>Where the player starts (a test run again finds the player where the first run left it).</summary>
        internal readonly Vector3I Spawn;
        public EatingWorld() { Spawn = Client.Feet(); }
        public void Dispose() { Client.Dispose(); }
    }

    /// <summary>
    /// Food and drink as a player uses them: the item from /spawnitem, Main held (or pressed) with it in
    /// hand while looking at nothing; the result read from the inventory, actions, statuses,
    /// notifications and entities the server sends.
    /// </summary>
    public class EatingTests : IClassFixture<EatingWorld> {
        private const string Eat = "dornenor.entityAction.Eat", Drink = "dornenor.entityAction.Drink";
        private readonly JoinedClient _client;
        private readonly Vector3I _spawn;

        public EatingTests(EatingWorld world) {
            _client = world.Client;
            _spawn = world.Spawn;
            _client.LookingAtTile = false;
            _client.LookingAtEntity = false;
            _client.Idle();
        }

        private long Count(int slot) {
            var item = _client.Item(slot);
            return item == null ? 0 : item.GetLong("quantity", 0);
        }

        private bool Acting(string action) {
            var actions = _client.Player.FetchBlob("logic").FetchBlob("actions");
            return Enumerable.Range(0, (int)actions.GetLong("count", 0)).Any(i => actions.GetString(IntegerStrings.ToString(i), "") == action);
        }

        /// <summary>The player's statuses as PlayerStatusManager restores them from what the server sends.</summary>
        private bool Has(PlayerStatusEffects status) {
            var manager = new PlayerStatusManager();
            manager.Restore(_client.Player.FetchBlob("logic").FetchBlob("statusManager"));
            return manager.HasEffect(status);
        }

        /// <summary>Holds Main until the action has started and ended by itself (a refused bite).</summary>
        private void HoldUntilRefused(string action, string what) {
            var started = false;
            _client.Hold(ControlAxis.Main, () => (started |= Acting(action)) && !Acting(action), what);
        }

        private int Give(string code, int quantity = 1) {
            AnimalTests.Hold(_client, "/spawnitem {\\\"code\\\":\\\"" + code + "\\\",\\\"quantity\\\":" + quantity + "}", code);
            return _client.Slot;
        }

        /// <summary>A fried egg released before its eat time is not eaten (EndFail); held, one is eaten.</summary>
        [LiveFact]
        public void HeldMainEatsAFriedEgg() {
            var egg = Give("dornenor.item.crafting.FriedEgg", 2);
            _client.Hold(ControlAxis.Main, () => Acting(Eat), "the eat action");
            Assert.Equal(2, Count(egg));
            _client.Idle();
            _client.Hold(ControlAxis.Main, () => Count(egg) == 1, "one fried egg eaten");
        }

        /// <summary>Honey is drunk through the Drink action and leaves its empty honey jar in the hand.</summary>
        [LiveFact]
        public void HoneyIsDrunkAndLeavesItsJar() {
            var honey = Give("dornenor.item.gatherable.Honey");
            var drunk = false;
            _client.Hold(ControlAxis.Main, () => (drunk |= Acting(Drink)) && _client.Item(honey) != null && _client.Item(honey).GetString("code", "") == "dornenor.item.gatherable.HoneyJar", "the honey jar left");
            Assert.Equal(1, Count(honey));
            Assert.Equal(honey, _client.Player.FetchBlob("inventory").GetLong("index", -1));
        }

        /// <summary>An apple makes the player Swift until the night, whose faint leaves them Sleepy; milk takes that away.</summary>
        [LiveFact]
        public void FoodGivesSwiftAndMilkTakesSleepyAway() {
            var apple = Give("dornenor.item.gatherable.Apple");
            _client.Hold(ControlAxis.Main, () => Count(apple) == 0, "the apple eaten");
            Assert.True(Has(PlayerStatusEffects.Swift));
            Assert.Equal("commands.advanceTime.success", _client.Command("/advanceTime 24")[0]);
            _client.Until(() => Has(PlayerStatusEffects.Sleepy) && !Has(PlayerStatusEffects.Swift), "sleepy and no longer swift after the night");
            _client.Wake();
            var milk = Give("dornenor.item.farmAnimals.Milk");
            _client.Idle();
            _client.Hold(ControlAxis.Main, () => Count(milk) == 0, "the milk drunk");
            Assert.False(Has(PlayerStatusEffects.Sleepy));
        }

        /// <summary>
        /// The restoring candy is not eaten while the player is untransformed; the villager candy gives the
        /// player the villager design, which another player sees; a second one is refused (AlreadyTransformed);
        /// the restoring candy brings the player's own look back, for the other player too.
        /// </summary>
        [LiveFact]
        public void VillagerCandyTransformsAndRestoreCandyUndoesIt() {
            using (var other = new JoinedClient(_client, "Watcher")) {
                Func<string> look = () => other.Entities.ContainsKey(_client.PlayerId)
                    ? other.Entities[_client.PlayerId].FetchBlob("logic").FetchBlob("characterDesign").FetchBlob("Model").GetString("model", "") : "";
                other.Until(() => look() != "", "the player at the other player");
                var own = look();
                var restore = Give("dornenor.item.transformation.RestoreCandy");
                HoldUntilRefused(Eat, "the restoring candy refused");
                Assert.Equal(1, Count(restore));

                var candy = Give("dornenor.item.transformation.VillagerCandy", 2);
                _client.Idle();
                _client.Hold(ControlAxis.Main, () => Count(candy) == 1, "the villager candy eaten");
                Assert.True(Has(PlayerStatusEffects.Transformed));
                other.Until(() => look() == "dornenor/characters/Villager.qb", "the villager look at the other player");
                _client.Idle();
                _client.Hold(ControlAxis.Main, () => _client.Notified("dornenor.notifications.transformation.AlreadyTransformed"), "AlreadyTransformed");
                Assert.Equal(1, Count(candy));

                _client.Slot = restore;
                _client.Idle();
                _client.Hold(ControlAxis.Main, () => Count(restore) == 0, "the restoring candy eaten");
                Assert.False(Has(PlayerStatusEffects.Transformed));
                other.Until(() => look() == own, "the own look back at the other player");
            }
        }

        /// <summary>
        /// Main with the bone throws it onto the ground; the dog beside the player fetches it and brings it back.
        /// On the level ground 1 tile east and 8 north of the spawn (world seed 1: top at 12 over 4 by 2 tiles, and
        /// along x to 8 tiles east), the dog's house 5 tiles east, the player faces east to throw.
        /// </summary>
        [LiveFact]
        public void DogFetchesTheThrownBone() {
            AnimalTests.Teleport(_client, _spawn + new Vector3I(1, 0, -8));
            AnimalTests.View(_client);
            _client.Aim(_client.Ground(5));
            AnimalTests.Hold(_client, "/spawnitem {\\\"kind\\\":\\\"dornenor.item.PetTotem\\\",\\\"tile\\\":\\\"dornenor.tile.pets.DogHouse\\\",\\\"petType\\\":\\\"dornenor.pet.Dog\\\"}", "dornenor.item.PetTotem");
            _client.Click(ControlAxis.Main);
            var dogs = AnimalTests.Animals(_client, "dornenor.pet.Dog");
            _client.LookingAtTile = false;
            Func<long[]> bones = () => _client.Entities.Where(e => e.Value.FetchBlob("logic").Contains("birthTimestep") && e.Value.FetchBlob("logic").FetchBlob("item").GetString("code", "") == "dornenor.item.pets.Bone").Select(e => e.Key).ToArray();
            var lying = bones();
            var bone = Give("dornenor.item.pets.Bone");
            // Heading.X = -pi * LookHorizontalOffset (PlayerEntityLogic.Heading): -0.5 faces +x.
            _client.Forces[(int)ControlAxis.LookHorizontalOffset] = -0.5f;
            try {
                _client.Idle();
                _client.Click(ControlAxis.Main);
            } finally {
                _client.Forces[(int)ControlAxis.LookHorizontalOffset] = 0;
            }
            _client.Until(() => Count(bone) == 0 && bones().Except(lying).Any(), "the bone on the ground");
            var thrown = bones().Except(lying).First();
            _client.Until(() => dogs.Any(dog => AnimalTests.Behaviour(_client, dog) == "dornenor.petBehaviour.Fetch"), "the dog fetching");
            _client.Until(() => !bones().Contains(thrown), "the dog picking the bone up");
            Func<long, double> away = id => (_client.Entities[id].FetchBlob("physics").FetchBlob("position").GetVector3D() - _client.Player.FetchBlob("physics").FetchBlob("position").GetVector3D()).Length();
            _client.Until(() => bones().Except(lying).Any(id => away(id) < 5) || _client.SlotOf("dornenor.item.pets.Bone") >= 0, "the bone brought back");
        }
    }
}
