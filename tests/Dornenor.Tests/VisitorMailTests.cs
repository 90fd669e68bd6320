using System.Linq;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Visitors and mail that come by themselves, on one server whose nights the jobs share (an airship
    /// landing built first): a random visitor comes to its home totem at a night and leaves after its stay;
    /// Vorlen, out of its spawner, leaves after its day once its global holds; a postman comes to the landing;
    /// Vorlen's reputation mail comes at the level. The stages run once, in order, whichever test asks for
    /// them first.
    /// </summary>
    public class VisitorMailTests : IClassFixture<VillageGrowthTests.World> {
        private const string Clay = "dornenor.tile.block.Clay";
        private readonly VillageGrowthTests.World _world;
        private static bool _first, _vorlen, _second, _vorlenStayed;
        private static int _mailBefore;
        private static Vector3D _wandererAt, _postmanAt;

        public VisitorMailTests(VillageGrowthTests.World world) {
            _world = world;
        }

        /// <summary>Where the villager (entity id) stands, as the server last sent it.</summary>
        private static Vector3D At(JoinedClient client, long villager) {
            return client.Entities[villager].FetchBlob("physics").FetchBlob("position").GetVector3D();
        }

        /// <summary>The landing, the wanderer's global, then a night: the wanderer comes.</summary>
        private static void FirstNight(VillageGrowthTests.World world) {
            if (_first) return;
            var client = world.Client;
            VillageGrowthTests.BuildLanding(world);
            Assert.Equal("commands.success", client.Command("/setGlobal WandererVisits true")[0]);
            VillageGrowthTests.Night(world);
            VillagerTests.Wait(client, () => VillageGrowthTests.Villager(client, "Wanderer") != 0, "the wanderer", 90);
            _wandererAt = At(client, VillageGrowthTests.Villager(client, "Wanderer"));
            _first = true;
        }

        /// <summary>Vorlen's spawner placed with Main on a clay block (the grass layers on the ground are not open): Vorlen steps out.</summary>
        private static void Vorlen(VillageGrowthTests.World world) {
            FirstNight(world);
            if (_vorlen) return;
            var client = world.Client;
            Assert.Equal(0, VillageGrowthTests.Villager(client, "Vorlen"));
            client.Place("dornenor.tileObject.villagers.VorlenSpawner", client.Place(Clay, client.Ground(-4)));
            VillagerTests.Wait(client, () => VillageGrowthTests.Villager(client, "Vorlen") != 0, "Vorlen out of the spawner", 90);
            _vorlen = true;
        }

        /// <summary>
        /// The second night, with the postman's global, Vorlen's reputation at its mail's level (10) and
        /// VorlenStays (Vorlen's managedDespawn leaves once its day is over while VorlenStays is false or unset):
        /// a postman comes, Vorlen stays.
        /// </summary>
        private static void SecondNight(VillageGrowthTests.World world) {
            Vorlen(world);
            if (_second) return;
            var client = world.Client;
            Assert.NotEqual(0, VillageGrowthTests.Villager(client, "Vorlen"));
            Assert.Equal("commands.success", client.Command("/setGlobal PostmanSpawning true")[0]);
            Assert.Equal("commands.success", client.Command("/setGlobal VorlenStays true")[0]);
            Assert.Equal("commands.updateReputation.success", client.Command("/updateReputation Vorlen 10")[0]);
            _mailBefore = (int)client.Player.FetchBlob("logic").GetLong("mailCount", 0);
            VillageGrowthTests.Night(world);
            long postman = 0;
            VillagerTests.Wait(client, () => (postman = new[] { "Postman", "Postwoman" }.Select(name => VillageGrowthTests.Villager(client, name)).FirstOrDefault(id => id != 0)) != 0, "a postman", 90);
            _postmanAt = At(client, postman);
            _vorlenStayed = VillageGrowthTests.Villager(client, "Vorlen") != 0;
            _second = true;
        }

        /// <summary>The wanderer (randomVisit: chance 1, a stay of 1 day, its crate at its home totem, the landing) came at the first night, to the landing, and is gone at the second.</summary>
        [LiveFact]
        public void RandomVisitorComesAndLeavesAfterItsStay() {
            SecondNight(_world);
            Assert.True(VillageGrowthTests.Flat(_wandererAt - _world.LandingClay.ToTileCenterVector3D()) < 6, "the wanderer came not to the landing: " + _wandererAt);
            VillagerTests.Wait(_world.Client, () => VillageGrowthTests.Villager(_world.Client, "Wanderer") == 0, "the wanderer gone", 90);
            Assert.Contains("dornenor.village.character.Wanderer is departing", _world.Client.Server.Output);
        }

        /// <summary>
        /// Vorlen (managedDespawn: after 1 day, once VorlenStays is false or unset) is still there after the
        /// night and an hour more, past its day (a new world's clock stands still, and 24 hours on a float clock
        /// leave its age a hair under a day), while VorlenStays holds it; VorlenStays false, it leaves.
        /// </summary>
        [LiveFact]
        public void ManagedVillagerLeavesOnceItsGlobalHolds() {
            SecondNight(_world);
            var client = _world.Client;
            Assert.True(_vorlenStayed, "Vorlen left while VorlenStays held it");
            Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 1")[0]);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            VillagerTests.Wait(client, () => watch.Elapsed.TotalSeconds > 5, "a moment");
            Assert.NotEqual(0, VillageGrowthTests.Villager(client, "Vorlen"));
            Assert.Equal("commands.success", client.Command("/setGlobal VorlenStays false")[0]);
            VillagerTests.Wait(client, () => VillageGrowthTests.Villager(client, "Vorlen") == 0, "Vorlen gone", 90);
        }

        /// <summary>With PostmanSpawning, the night sends one of the two postmen (randomVisit postMan) out of its crate at the landing.</summary>
        [LiveFact]
        public void PostmanComesToTheLanding() {
            SecondNight(_world);
            Assert.True(VillageGrowthTests.Flat(_postmanAt - _world.LandingClay.ToTileCenterVector3D()) < 6, "the postman is not at the landing: " + _postmanAt);
        }

        /// <summary>Vorlen's reputation mail (repQuest: Vorlen at Friend, 10) came at the night after the player reached the level; /checkMail shows it, claimed its turnip comes.</summary>
        [LiveFact]
        public void ReputationMailComesAtTheLevel() {
            SecondNight(_world);
            var client = _world.Client;
            client.Until(() => client.Player.FetchBlob("logic").GetLong("mailCount", 0) == _mailBefore + 1, "Vorlen's mail");
            DatedMailTests.ReadAndClaim(client, "dornenor.mail.VorlenFriend", "dornenor.item.crop.Turnip");
        }
    }
}
