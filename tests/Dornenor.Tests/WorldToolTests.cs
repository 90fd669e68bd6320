using System;
using System.Linq;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>One server for WorldToolTests: a player with cheats on dry land, viewing the chunks around it.</summary>
    public sealed class WorldToolServer : IDisposable {
        internal readonly JoinedClient Client = JoinedClient.WithCheats(JoinedClient.DryLand);

        public WorldToolServer() {
            var feet = Client.Feet();
            Client.Subscribe((from x in Enumerable.Range(-1, 3) from y in Enumerable.Range(-1, 3) from z in Enumerable.Range(-1, 3) select feet + new Vector3I(x * 8, y * 8, z * 8)).ToArray());
        }

        public void Dispose() { Client.Dispose(); }
    }

    /// <summary>The sprinkler's night, on a server of its own: the hammered house's dog and the other jobs' tiles stay out of its plots.</summary>
    public class SprinklerTests {
        [LiveFact]
        public void SprinklerWatersTheCropBesideIt() {
            using (var server = new WorldToolServer()) new WorldToolTests(server).SprinklerWatersTheCropBesideIt();
        }
    }

    /// <summary>
    /// Sponge, hammer, wand, tile replacer and sprinkler, live: the player gets the thing with
    /// /spawnitem or /spawntile, aims and presses Main as the AvatarUpdate carries it; the result is read
    /// from the tiles, inventory and notifications the server sends. Each job uses its own ground spot.
    /// </summary>
    public class WorldToolTests : IClassFixture<WorldToolServer> {
        private static readonly Vector3I Up = new Vector3I(0, 1, 0);
        private readonly JoinedClient _client;

        public WorldToolTests(WorldToolServer server) {
            _client = server.Client;
        }

        private void Use(Vector3I at) {
            _client.Aim(at);
            _client.Idle();
            _client.Click(ControlAxis.Main);
        }

        /// <summary>Holds Main down once the player is idle, until the condition holds; then lets go.</summary>
        private void HoldMain(Func<bool> until, string what) {
            _client.Idle();
            _client.Hold(ControlAxis.Main, until, what);
        }

        /// <summary>Places a tile from a /spawntile placer on the ground tile, pressing again while an animal (the hammered house's dog) stands in the way; returns where it went.</summary>
        private Vector3I Place(string tile, Vector3I ground) {
            AnimalTests.Hold(_client, "/spawntile " + tile, tile);
            var press = new System.Diagnostics.Stopwatch();
            _client.Until(() => {
                if (_client.SlotOf(tile) < 0) return true;
                if (!press.IsRunning || press.Elapsed.TotalSeconds > 3) { Use(ground); press.Restart(); }
                return false;
            }, tile + " placed");
            _client.Idle();
            return ground + Up;
        }

        /// <summary>Two ground tops (hilly land) brought to one height, the lower raised with dirt blocks.</summary>
        private Vector3I[] Level(Vector3I a, Vector3I b) {
            while (a.Y < b.Y) a = Place("dornenor.tile.dirt.Dirt", a);
            while (b.Y < a.Y) b = Place("dornenor.tile.dirt.Dirt", b);
            return new[] { a, b };
        }

        /// <summary>The dry sponge soaks up water (the tile turns to sky) and becomes the soaked one, which puts the water back and is dry again.</summary>
        [LiveFact]
        public void SpongeSoaksUpWaterAndPutsItBack() {
            var ground = _client.Ground(2, 0);
            var water = _client.Place("dornenor.tile.ocean.OceanTile", ground);
            AnimalTests.Hold(_client, "/spawnitem dornenor.item.DrySponge", "dornenor.item.DrySponge");
            Use(water);
            _client.Until(() => _client.SlotOf("dornenor.item.SoakedSponge") >= 0, "soaked sponge");
            _client.Until(() => _client.TileAt(water) == "dornenor.tile.Sky", "water soaked up");
            Assert.Equal("dornenor.tile.ocean.OceanTile", _client.Item(_client.SlotOf("dornenor.item.SoakedSponge")).GetString("waterBlockCode"));

            _client.Slot = _client.SlotOf("dornenor.item.SoakedSponge");
            Use(ground);
            _client.Until(() => _client.SlotOf("dornenor.item.DrySponge") >= 0, "dry sponge");
            Assert.Equal("dornenor.tile.ocean.OceanTile", _client.TileAt(water));
        }

        /// <summary>A charged hammer (Main held through the first charge stage) knocks down the feeder and, beside it, the dog house with its dog: the feeder's placer and a pet totem drop.</summary>
        [LiveFact]
        public void ChargedHammerKnocksDownFeederAndDogHouse() {
            var tops = Level(_client.Ground(-3, -1), _client.Ground(-2, -1));
            var feeder = _client.Place("dornenor.tile.farmAnimals.Feeder", tops[0]);
            AnimalTests.Hold(_client, "/spawnitem {\\\"kind\\\":\\\"dornenor.item.PetTotem\\\",\\\"tile\\\":\\\"dornenor.tile.pets.DogHouse\\\",\\\"petType\\\":\\\"dornenor.pet.Dog\\\"}", "dornenor.item.PetTotem");
            Use(tops[1]);
            _client.Until(() => _client.SlotOf("dornenor.item.PetTotem") < 0 && _client.Entities.Values.Any(e => e.FetchBlob("logic").FetchBlob("specification").GetString("code", "") == "dornenor.pet.Dog"), "the dog from its house");
            var house = tops[1] + Up;
            Assert.Equal("dornenor.tile.pets.DogHouse", _client.TileAt(house));

            AnimalTests.Hold(_client, "/spawnitem dornenor.item.tool.Hammer", "dornenor.item.tool.Hammer");
            _client.Aim(feeder);
            HoldMain(() => _client.Player.FetchBlob("logic").FetchBlob("actionCookie").GetLong("charge", 0) >= 1, "hammer charged");
            _client.Until(() => _client.TileAt(feeder) == "dornenor.tile.Sky" && _client.TileAt(house) == "dornenor.tile.Sky", "feeder and dog house knocked down");
            GatheringTests.Gathered(_client, "dornenor.tile.farmAnimals.Feeder");
            GatheringTests.Gathered(_client, "dornenor.item.PetTotem");
        }

        /// <summary>Holding Main with the wand runs its action and slows the player; released, the player walks at full speed again.</summary>
        [LiveFact]
        public void WandSlowsThePlayerWhileHeld() {
            AnimalTests.Hold(_client, "/spawnitem dornenor.item.tool.Wand", "dornenor.item.tool.Wand");
            Func<double> speed = () => _client.Player.FetchBlob("logic").GetDouble("velocityMult", 1);
            HoldMain(() => speed() < 1 && _client.Player.FetchBlob("logic").FetchBlob("actions").GetString("0", "") == "dornenor.entityAction.Wand", "player slowed");
            _client.Until(() => speed() == 1, "full speed again");
        }

        /// <summary>The tile replacer turns dirt into grass; on a tile its table doesn't name (the new grass) it is refused with needTile.</summary>
        [LiveFact]
        public void TileReplacerTurnsDirtToGrass() {
            var dirt = _client.Place("dornenor.tile.dirt.Dirt", _client.Ground(0, -2));
            for (var i = 0; i < 2; i++) AnimalTests.Hold(_client, "/spawnitem dornenor.item.tool.TileReplacer", "dornenor.item.tool.TileReplacer");
            Use(dirt);
            _client.Until(() => _client.TileAt(dirt) == "dornenor.tile.grass.Grass", "dirt replaced");
            Use(dirt);
            _client.Until(() => _client.Notified("dornenor.notifications.needTile"), "needTile");
            Assert.Equal("dornenor.tile.grass.Grass", _client.TileAt(dirt));
        }

        /// <summary>A sprinkler beside a planted, unwatered plot waters it at the night's farm pass: that turnip grows a stage, one further off stays a seed.</summary>
        internal void SprinklerWatersTheCropBesideIt() {
            var tops = Level(_client.Ground(2, -2), _client.Ground(3, -2));
            var near = Place("dornenor.tile.dirt.TilledDirt", tops[0]);
            var stand = Place("dornenor.tile.dirt.Dirt", tops[1]);
            var far = Place("dornenor.tile.dirt.TilledDirt", _client.Ground(1, 2));
            Place("dornenor.tile.farming.Sprinkler", stand);
            AnimalTests.Hold(_client, "/spawnitem {\\\"kind\\\":\\\"dornenor.item.Seed\\\",\\\"plant\\\":\\\"dornenor.plant.crop.Turnip\\\",\\\"quantity\\\":2}", "dornenor.plant.crop.Turnip");
            foreach (var plot in new[] { near, far }) {
                Use(plot);
                _client.Until(() => _client.TileAt(plot + Up) == "dornenor.tile.crop.Turnip", "seed planted " + plot);
            }
            Assert.Equal("commands.advanceTime.success", _client.Command("/advanceTime 24")[0]);
            _client.Until(() => _client.TileReply(near + Up)[4] == "1", "the turnip beside the sprinkler grown");
            // The night fainted the player; once the faint shows, the client's overlay asks to wake until it does.
            Func<bool> fainted = () => _client.Player.FetchBlob("logic").FetchBlob("actionCookie").GetBool("isFainted", false);
            _client.Until(fainted, "fainted");
            var step = System.Diagnostics.Stopwatch.StartNew();
            _client.Until(() => { if (step.ElapsedMilliseconds > 500) { _client.Wake(); step.Restart(); } return !fainted(); }, "awake");
            Assert.Equal("0", _client.TileReply(far + Up)[4]);
        }
    }
}
