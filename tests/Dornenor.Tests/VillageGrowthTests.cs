using System;
using System.Diagnostics;
using System.Linq;
using Dornenor.Data;
using Dornenor.Logic;
using Dornenor.Tiles;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// The village grows, on one server whose nights the jobs share: the player builds an airship
    /// landing and a cottage (totem tiles with a clay block each, placed with Main); at the next night
    /// FarmFan lands at the landing, the cottage's resident steps out of its spawning crate there and
    /// the special visitor out of its crate at the cottage, and reads in its job's hours; the resident
    /// leaves once its cottage is broken. The stages run
    /// once, in order, whichever test asks for them first.
    /// </summary>
    public class VillageGrowthTests : IClassFixture<VillageGrowthTests.World> {
        private const string Clay = "dornenor.tile.block.Clay";
        private static readonly Vector3I Up = new Vector3I(0, 1, 0);
        private readonly World _world;

        public VillageGrowthTests(World world) {
            _world = world;
        }

        public sealed class World : IDisposable {
            internal readonly JoinedClient Client = JoinedClient.WithCheats(JoinedClient.DryLand);
            public Vector3I Landing, LandingClay, Cottage, CottageClay;
            public int Nights, ArrivedAt, BrokenAt, LeftAt;
            public bool Home, Read;

            public void Dispose() {
                Client.Dispose();
            }
        }

        /// <summary>Steps as the client does until the server has started and ended the night transition (InterruptionUpdate), calling each at every packet.</summary>
        internal static void Transition(JoinedClient client, Action each) {
            var watch = Stopwatch.StartNew();
            var step = Stopwatch.StartNew();
            for (bool started = false, over = false; !over; ) {
                Assert.True(watch.Elapsed.TotalSeconds < 120, "the night transition not over within 120 s");
                if (step.ElapsedMilliseconds > 500) { client.Avatar(); step.Restart(); }
                var packet = client.Next();
                each();
                if (packet.Kind == DataPacketKind.InterruptionUpdate) {
                    started |= packet.Blob.GetBool("transition");
                    over = started && !packet.Blob.GetBool("transition");
                }
                packet.Recycle();
            }
        }

        /// <summary>A night passes (/advanceTime 24): the player wakes as the overlay ends, once the server ends the night transition.</summary>
        /// <returns>Whether the condition held at some moment of the night (time stands still while the overlay shows).</returns>
        internal static bool Night(World world, Func<bool> seen = null) {
            var client = world.Client;
            var held = false;
            Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
            world.Nights++;
            Transition(client, () => {
                held |= seen != null && seen();
                // The departure's notice comes at the night's start and is shown for a while only.
                if (world.LeftAt == 0 && client.Notified("dornenor.notifications.villagerLeftTown")) world.LeftAt = world.Nights;
            });
            client.Wake();
            VillagerTests.Wait(client, () => client.Player.FetchBlob("logic").FetchBlob("actions").GetLong("count", 0) == 0, "awake player", 90);
            if (world.LeftAt == 0 && client.Notified("dornenor.notifications.villagerLeftTown")) world.LeftAt = world.Nights;
            return held;
        }

        /// <summary>Holds an empty hand, as a player does to interact.</summary>
        internal static void EmptyHand(JoinedClient client) {
            client.Slot = Enumerable.Range(0, 10).First(slot => client.Item(slot) == null);
        }

        /// <summary>Alt on the totem tile until its requirements screen shows the first required tile as wanted (obtained/count; a fresh totem is scanned a moment after placing).</summary>
        private static void Requirement(JoinedClient client, Vector3I totem, string wanted) {
            var logic = client.Player.FetchBlob("logic");
            var shown = "";
            for (var press = 0; press < 5 && shown != wanted; press++) {
                var revision = logic.GetLong("totemReqsRevision", -1);
                client.Aim(totem);
                EmptyHand(client);
                client.Click(ControlAxis.Alt);
                VillagerTests.Wait(client, () => logic.GetLong("totemReqsRevision", -1) != revision, "totem requirements", 90);
                client.Avatar(VillagerTests.Act("closeTotemRequirements"));
                client.Idle();
                var req = logic.FetchBlob("totemReqs").FetchBlob("totemTileReqs").FetchBlob("0").FetchBlob("0");
                shown = req.GetString("tile", "") + " " + req.GetLong("obtained", 0) + "/" + req.GetLong("count", 0);
            }
            Assert.Equal(wanted, shown);
        }

        /// <summary>
        /// A building site on a pair of ground tiles dx along and one beside it (no higher): a
        /// cobblestone floor on both, the second raised to the first one's height, the totem before them; returns where the required clay block goes, on the
        /// first floor tile. A spawner crate goes by the tile on the required object's +Z side (above the second floor
        /// tile), at the -X,-Z corner of the emptiest 2x2 area around it, here one tile -X of it, over the first floor
        /// under that area; its tile must be open (the grass layers on the ground are not open).
        /// </summary>
        private static Vector3I Site(JoinedClient client, int direction, string totem, out Vector3I totemAt) {
            const string floor = "dornenor.tile.newVillage.CobbleStonePath";
            for (var dx = 2 * direction; ; dx += direction) {
                Assert.True(Math.Abs(dx) < 10, "no ground for a site beside the player");
                var a = client.Ground(dx);
                var b = client.Ground(dx, 1);
                if (b.Y > a.Y || a.Y - b.Y > 2) continue;
                var first = client.Place(floor, a);
                while (b.Y < first.Y) b = client.Place(floor, b);
                totemAt = client.Place(totem, client.Ground(dx - direction));
                return first + Up;
            }
        }

        /// <summary>The landing totem stands by its site; its screen shows the clay missing, then, with the clay block placed, there.</summary>
        internal static void BuildLanding(World world) {
            if (world.LandingClay != Vector3I.Zero) return;
            var client = world.Client;
            // The chunks around the player, as the client subscribes to those it shows: they stay loaded for the totems' scans.
            var feet = client.Feet();
            client.Subscribe((from x in Enumerable.Range(-2, 5) from y in Enumerable.Range(-1, 3) from z in Enumerable.Range(-1, 3) select feet + new Vector3I(x * 8, y * 8, z * 8)).ToArray());
            var clay = Site(client, 1, "dornenor.tile.village.AirshipLandingTotem", out world.Landing);
            Requirement(client, world.Landing, Clay + " 0/1");
            world.LandingClay = client.Place(Clay, clay - Up);
            Requirement(client, world.Landing, Clay + " 1/1");
        }

        /// <summary>The villager's entity as the client has it; 0 while none.</summary>
        internal static long Villager(JoinedClient client, string name) {
            return client.Entities.Where(e => e.Value.FetchBlob("logic").GetString("displayName", "") == "dornenor.villager." + name + ".name").Select(e => e.Key).FirstOrDefault();
        }

        /// <summary>The cottage (totem and clay) on the other side of the player, then a night: FarmFan, the resident and the visitor arrive.</summary>
        internal static void Arrive(World world) {
            BuildLanding(world);
            if (world.ArrivedAt > 0) return;
            var client = world.Client;
            if (world.CottageClay == Vector3I.Zero) {
                var clay = Site(client, -1, "dornenor.tile.village.CottageTotem", out world.Cottage);
                world.CottageClay = client.Place(Clay, clay - Up);
                Requirement(client, world.Cottage, Clay + " 1/1");
            }
            Assert.Equal(0, client.Player.FetchBlob("logic").GetLong("mailCount", 0));
            while (Villager(client, "Resident") == 0 || Villager(client, "Visitor") == 0) {
                Assert.True(world.Nights < 2, "no resident and visitor after 2 nights");
                Night(world);
                var watch = Stopwatch.StartNew();
                VillagerTests.Wait(client, () => watch.Elapsed.TotalSeconds > 10 || (Villager(client, "Resident") != 0 && Villager(client, "Visitor") != 0), "the villagers stepping out", 90);
            }
            world.ArrivedAt = world.Nights;
            // The night leaves the clock in the early afternoon (each night keeps the time of
            // day, which then runs on), inside the visitor's reading hours; later tests find it later.
            var arrived = Stopwatch.StartNew();
            VillagerTests.Wait(client, () => (world.Read = Reading(client)) || arrived.Elapsed.TotalSeconds > 30, "the visitor reading", 90);
        }

        /// <summary>The landing built to its requirement (a clay block within its area) is valid.</summary>
        [LiveFact]
        public void AirshipLandingIsBuiltToItsRequirements() {
            BuildLanding(_world);
        }

        /// <summary>The resident is at home after a night that found it in the village: the night brings it back to the cottage, beside the cottage's clay, where its crate's spot is.</summary>
        private static void Home(World world) {
            Arrive(world);
            if (world.Home) return;
            var client = world.Client;
            Assert.Equal("dornenor.dialogue.Resident.Introduction.line:hello", VillagerTests.Talk(client, "Resident"));
            var resident = Villager(client, "Resident");
            Assert.True(Night(world, () => Flat(client.Entities[resident].FetchBlob("physics").FetchBlob("position").GetVector3D() - (world.CottageClay + new Vector3I(0, 0, 1)).ToTileCenterVector3D()) < 0.8), "the resident not at home");
            world.Home = true;
        }

        /// <summary>Main with the held shovel on the tile until it is dug out (sky); a press during an action's end animation restarts that action, so it presses again every 3 s.</summary>
        internal static void Dig(JoinedClient client, Vector3I at) {
            client.Aim(at);
            var digging = new Stopwatch();
            VillagerTests.Wait(client, () => {
                if (client.TileAt(at) == "dornenor.tile.Sky") return true;
                if (!digging.IsRunning || digging.Elapsed.TotalSeconds > 3) { client.Idle(); client.Click(ControlAxis.Main); digging.Restart(); }
                return false;
            }, at + " dug out", 90);
        }

        /// <summary>Horizontal length.</summary>
        internal static double Flat(Vector3D v) {
            return Math.Sqrt(v.X * v.X + v.Z * v.Z);
        }

        /// <summary>The cottage's clay dug out with the shovel (Main): the cottage's screen shows it missing.</summary>
        private static void BreakCottage(World world) {
            Home(world);
            if (world.BrokenAt > 0) return;
            var client = world.Client;
            AnimalTests.Hold(client, "/spawnitem dornenor.item.tool.Shovel", "dornenor.item.tool.Shovel");
            Dig(client, world.CottageClay);
            VillagerTests.Wait(client, () => client.Notified("dornenor.notifications.totem.BuildingInvalidated"), "the cottage broken", 90);
            Requirement(client, world.Cottage, Clay + " 0/1");
            world.BrokenAt = world.Nights;
        }

        /// <summary>
        /// With the valid landing, the valid cottage's spawner crate is placed at the landing at the
        /// night transition; the resident steps out, answers Alt with its introduction, and has claimed
        /// the cottage: the next night brings it home there.
        /// </summary>
        [LiveFact]
        public void NewVillagerMovesIntoTheCottage() {
            Home(_world);
        }

        /// <summary>The cottage broken, the resident prepares to leave at the next night and is gone at the one after, and the player is told.</summary>
        [LiveFact]
        public void VillagerLeavesABrokenHouse() {
            BreakCottage(_world);
            while (_world.LeftAt == 0) {
                Assert.True(_world.Nights < _world.BrokenAt + 2, "the resident still there two nights after its cottage broke");
                Night(_world);
            }
            Assert.Equal(_world.BrokenAt + 2, _world.LeftAt);
            VillagerTests.Wait(_world.Client, () => Villager(_world.Client, "Resident") == 0, "the resident gone", 90);
        }

        /// <summary>The visitor (restrictedSpawn: after day 1, with a valid landing, at the cottage from its crate) has arrived, and its mail reached the player.</summary>
        [LiveFact]
        public void SpecialVisitorArrivesWithItsMail() {
            Arrive(_world);
            Assert.Equal("dornenor.dialogue.Visitor.Introduction.line:hello", VillagerTests.Talk(_world.Client, "Visitor"));
            VillagerTests.Wait(_world.Client, () => _world.Client.Player.FetchBlob("logic").GetLong("mailCount", 0) == 1, "the visitor's mail", 90);
        }

        /// <summary>The visitor holds the book (the item in its active slot) and plays its reading loop, as the client sees it.</summary>
        private static bool Reading(JoinedClient client) {
            var visitor = client.Entities[Villager(client, "Visitor")];
            var inventory = visitor.FetchBlob("inventory");
            var slot = inventory.GetLong("index", 0);
            var held = inventory.FetchBlob("items").FetchBlob(IntegerStrings.ToString(slot / 10)).FetchBlob(IntegerStrings.ToString(slot % 10)).FetchBlob("item");
            return held.GetString("code", "") == "dornenor.item.generic.Book" && visitor.FetchBlob("effects").ToString().Contains("dornenor.emote.Read.loop");
        }

        /// <summary>
        /// The visitor's job (dornenor.job.Reader, 06:00 to 20:00) names ReadBookStandingJobScript: idle in
        /// its hours, as just after its arrival, the visitor spawns a book (an item of the book and open
        /// categories), holds it and reads.
        /// </summary>
        [LiveFact]
        public void VisitorReadsABookInItsWorkingHours() {
            Arrive(_world);
            Assert.True(_world.Read, "the visitor never held the book and read after its arrival");
            Assert.DoesNotContain("Failed to spawn a book", _world.Client.Server.Output);
        }
    }
}
