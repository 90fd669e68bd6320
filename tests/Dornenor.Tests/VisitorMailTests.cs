using System;
using System.IO;
using System.Linq;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Visitors and mail that come by themselves, on one server whose nights the jobs share (an airship
    /// landing built first): from day 16 a net catch may give Vorlen's spawner, placed it brings Vorlen,
    /// and with the tractor fossil's global a fossil catch may give that fossil; a random visitor comes to
    /// its home totem at a night and leaves after its stay, a postman comes to the landing, Vorlen leaves
    /// after its day once its global holds, and Vorlen's reputation mail comes at the level. The stages run
    /// once, in order, whichever test asks for them first. Update notes come on a world of their own.
    /// </summary>
    public class VisitorMailTests : IClassFixture<VillageGrowthTests.World> {
        private const string Spawner = "dornenor.tileObject.villagers.VorlenSpawner";
        private const string Tractor = "dornenor.tileObject.museum.fossils.TractorFossil";
        private readonly VillageGrowthTests.World _world;
        private static bool _day16, _vorlen, _second, _vorlenStayed;
        private static int _mailBefore;

        public VisitorMailTests(VillageGrowthTests.World world) {
            _world = world;
        }

        /// <summary>The landing, the wanderer's global, then one night to day 16 (/advanceTime 384): the wanderer comes.</summary>
        private static void Day16(VillageGrowthTests.World world) {
            if (_day16) return;
            var client = world.Client;
            VillageGrowthTests.BuildLanding(world);
            Assert.Equal("commands.success", client.Command("/setGlobal WandererVisits true")[0]);
            VillageGrowthTests.Night(world, null, 384);
            VillagerTests.Wait(client, () => VillageGrowthTests.Villager(client, "Wanderer") != 0, "the wanderer", 90);
            _day16 = true;
        }

        /// <summary>How many of the item (code or placer's tile) the inventory holds.</summary>
        private static long Count(JoinedClient client, string code) {
            long count = 0;
            for (var slot = 0; slot < 40; slot++) {
                var item = client.Item(slot);
                if (item != null && (item.GetString("code", "") == code || item.GetString("tile", "") == code)) count += item.GetLong("quantity", 0);
            }
            return count;
        }

        /// <summary>JoinedClient.Place, pressing Main again every 3 s until the placer is used (after a night a single press was seen lost).</summary>
        internal static Vector3I Put(JoinedClient client, string tile, Vector3I ground) {
            Assert.Equal("commands.spawnTile.success", client.Command("/spawntile " + tile)[0]);
            client.Until(() => client.SlotOf(tile) >= 0, tile);
            client.Slot = client.SlotOf(tile);
            client.Aim(ground);
            // A press while the last placement still lingers is lost: press until it places.
            var press = new System.Diagnostics.Stopwatch();
            VillagerTests.Wait(client, () => {
                if (client.SlotOf(tile) < 0) return true;
                if (!press.IsRunning || press.Elapsed.TotalSeconds > 3) { client.Click(ControlAxis.Main); press.Restart(); }
                return false;
            }, tile + " placed", 90);
            return ground + new Vector3I(0, 1, 0);
        }

        /// <summary>Places the catchable tile, waits for its bug and catches it with the net; what came: the item, or the placer that replaced it.</summary>
        private static string Catch(JoinedClient client, string tile, string item, string placer, Vector3I ground) {
            var at = Put(client, tile, ground);
            Blob bug;
            client.Until(() => client.Entities.Values.Any(e => e.FetchBlob("logic").TryGetBlob("tileLocation", out bug) && bug.GetVector3I() == at), "the bug at " + tile);
            GatheringTests.Take(client, "/spawnitem", "dornenor.item.tool.Net");
            long items = Count(client, item), placers = Count(client, placer);
            GatheringTests.Use(client, at);
            VillagerTests.Wait(client, () => Count(client, item) > items || Count(client, placer) > placers, "the catch");
            return Count(client, placer) > placers ? placer : item;
        }

        /// <summary>Catches until the placer comes (at most 60 catches); every other catch gives the item.</summary>
        private static void CatchUntil(JoinedClient client, string tile, string item, string placer, Vector3I ground) {
            for (var catches = 0; Catch(client, tile, item, placer, ground) != placer; catches++)
                Assert.True(catches < 60, "no " + placer + " in 60 catches");
        }

        /// <summary>Job 1: butterflies caught on day 16 until Vorlen's spawner comes; placed, Vorlen steps out; then a catch is a butterfly again; with the tractor fossil's global, fossils caught until its placer comes, which places the tractor fossil.</summary>
        private static void Vorlen(VillageGrowthTests.World world) {
            Day16(world);
            if (_vorlen) return;
            var client = world.Client;
            // Clay blocks to place on (the grass layers on the ground are not open).
            Func<int, Vector3I> clay = dx => Put(client, "dornenor.tile.block.Clay", client.Ground(dx));
            var ground = clay(-2);
            Assert.Equal(0, VillageGrowthTests.Villager(client, "Vorlen"));
            CatchUntil(client, "dornenor.tile.gatherable.Butterfly", "dornenor.item.gatherable.Butterfly", Spawner, ground);
            Put(client, Spawner, clay(-4));
            VillagerTests.Wait(client, () => VillageGrowthTests.Villager(client, "Vorlen") != 0, "Vorlen out of the spawner", 90);
            for (var i = 0; i < 5; i++)
                Assert.Equal("dornenor.item.gatherable.Butterfly", Catch(client, "dornenor.tile.gatherable.Butterfly", "dornenor.item.gatherable.Butterfly", Spawner, ground));

            Assert.Equal("commands.success", client.Command("/setGlobal LQuest_FarmFan_TractorFossil true")[0]);
            CatchUntil(client, "dornenor.tile.museum.Fossil", "dornenor.item.museum.Fossil", Tractor, ground);
            var fossil = Put(client, Tractor, clay(-3));
            Assert.Equal(Tractor, client.TileAt(fossil));
            _vorlen = true;
        }

        [LiveFact]
        public void CatchesAfterDay16BringVorlenAndTheTractorFossil() {
            Vorlen(_world);
        }

        /// <summary>The second night, with the postman's global and Vorlen's reputation at its mail's level (10): the wanderer leaves, a postman comes, Vorlen stays (its global not yet set) and its mail comes.</summary>
        private static void SecondNight(VillageGrowthTests.World world) {
            Vorlen(world);
            if (_second) return;
            var client = world.Client;
            Assert.Equal("commands.success", client.Command("/setGlobal PostmanSpawning true")[0]);
            Assert.Equal("commands.updateReputation.success", client.Command("/updateReputation Vorlen 10")[0]);
            _mailBefore = (int)client.Player.FetchBlob("logic").GetLong("mailCount", 0);
            VillageGrowthTests.Night(world);
            VillagerTests.Wait(client, () => VillageGrowthTests.Villager(client, "Postman") != 0 || VillageGrowthTests.Villager(client, "Postwoman") != 0, "a postman", 90);
            _vorlenStayed = VillageGrowthTests.Villager(client, "Vorlen") != 0;
            _second = true;
        }

        /// <summary>Job 2: the wanderer (randomVisit: chance 1, a stay of 1 day, its crate at its home totem, the landing) came at the first night and is gone at the second.</summary>
        [LiveFact]
        public void RandomVisitorComesAndLeavesAfterItsStay() {
            SecondNight(_world);
            VillagerTests.Wait(_world.Client, () => VillageGrowthTests.Villager(_world.Client, "Wanderer") == 0, "the wanderer gone", 90);
            Assert.Contains("dornenor.village.character.Wanderer is departing", _world.Client.Server.Output);
        }

        /// <summary>Job 2: Vorlen (managedDespawn: after 1 day, once VorlenLeaves is true) is still there after the night; with the global set it leaves.</summary>
        [LiveFact]
        public void ManagedVillagerLeavesOnceItsGlobalHolds() {
            SecondNight(_world);
            Assert.True(_vorlenStayed, "Vorlen left before its global was set");
            Assert.Equal("commands.success", _world.Client.Command("/setGlobal VorlenLeaves true")[0]);
            VillagerTests.Wait(_world.Client, () => VillageGrowthTests.Villager(_world.Client, "Vorlen") == 0, "Vorlen gone", 90);
        }

        /// <summary>Job 3: with PostmanSpawning, the night sends one of the two postmen (randomVisit postMan) out of its crate at the landing.</summary>
        [LiveFact]
        public void PostmanComesToTheLanding() {
            SecondNight(_world);
            var client = _world.Client;
            var postman = new[] { "Postman", "Postwoman" }.Select(name => VillageGrowthTests.Villager(client, name)).First(id => id != 0);
            var at = client.Entities[postman].FetchBlob("physics").FetchBlob("position").GetVector3D();
            Assert.True(VillageGrowthTests.Flat(at - _world.LandingClay.ToTileCenterVector3D()) < 6, "the postman is not at the landing: " + at);
        }

        /// <summary>The newest mail in the mailbox (/checkMail, then the page's request) is the one named; claimed, its item comes.</summary>
        private static void ReadAndClaim(JoinedClient client, string code, string item) {
            Assert.Equal("commands.success", client.Command("/checkMail")[0]);
            Assert.Equal(code, CalendarMailTests.RequestMail(client).FetchBlob("0").GetString("code"));
            CalendarMailTests.Claim(client);
            client.Until(() => Count(client, item) == 1, item + " claimed");
        }

        /// <summary>Job 4: Vorlen's reputation mail (repQuest: Vorlen at Friend, 10) came at the night after the player reached the level, once.</summary>
        [LiveFact]
        public void ReputationMailComesAtTheLevel() {
            SecondNight(_world);
            var client = _world.Client;
            client.Until(() => client.Player.FetchBlob("logic").GetLong("mailCount", 0) == _mailBefore + 1, "Vorlen's mail");
            ReadAndClaim(client, "dornenor.mail.VorlenFriend", "dornenor.item.crop.Turnip");
        }

        /// <summary>
        /// Job 4, on a world of its own: a new world's player gets no update notes; the world saved as by an
        /// older game (its inbox's saved version 0.0.1), the next start brings the update notes (devMail, 0.1),
        /// read and claimed. The post-dated winter letter (25 December) comes only within its dates.
        /// </summary>
        [LiveFact]
        public void UpdateNotesComeToAWorldOfAnOlderVersion() {
            var storage = "Notes" + Programs.FreePort();
            var winter = DateTime.UtcNow >= new DateTime(DateTime.UtcNow.Year, 12, 25) && DateTime.UtcNow <= new DateTime(DateTime.UtcNow.Year, 12, 26) ? 1 : 0;
            try {
                using (var client = new JoinedClient("", storage)) {
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    VillagerTests.Wait(client, () => watch.Elapsed.TotalSeconds > 3, "a moment");
                    Assert.Equal(winter, client.Player.FetchBlob("logic").GetLong("mailCount", 0));
                    client.Connection.Dispose();
                    client.Server.WaitFor("Server stopped.", 60);
                }
                var mail = new BlobBinding(Path.Combine(Programs.Root, "LocalContent", storage, "mailStorage.bsdb"));
                foreach (var inbox in mail.Get().FetchBlob("mail").FetchBlob("inboxes").KeyValueIteratable) inbox.Value.Blob().SetString("lastWorldGenSaved", "0.0.1");
                mail.Flush();
                using (var client = new JoinedClient("", storage)) {
                    Assert.Equal("commands.enablecheats.success", client.Command("/enablecheats")[0]);
                    client.Until(() => client.Player.FetchBlob("logic").GetLong("mailCount", 0) == winter + 1, "the update notes");
                    ReadAndClaim(client, "dornenor.mail.UpdateNotes", "dornenor.item.generic.Book");
                }
            } finally {
                JoinedClient.DeleteWorld(storage);
            }
        }
    }
}
