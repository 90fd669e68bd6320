using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// The village's delivery and recipe quests, on one server whose nights both tests share: with the
    /// resident and the visitor in beside FarmFan (VillageGrowthTests.Arrive), each night transition
    /// gives one villager a quest of a kind drawn at random; the server logs it ("Giving quest of type
    /// X to Y"), and each morning the player talks to a giver of a delivery or recipe quest and does it.
    /// </summary>
    public class VillageQuestTests : IClassFixture<VillageQuestTests.Village> {
        private const string Turnip = "dornenor.item.crop.Turnip";
        private const string Dish = "dornenor.item.crafting.FriedEgg";
        private const string Station = "dornenor.tile.crafting.CookingStation";
        private const string Lines = "dornenor.dialogue.Visitor.";
        private static readonly string[] Names = { "Visitor", "Resident", "FarmFan" };
        private readonly Village _village;

        public VillageQuestTests(Village village) {
            _village = village;
        }

        public sealed class Village : IDisposable {
            internal readonly VillageGrowthTests.World World = new VillageGrowthTests.World();
            /// <summary>Quests read from the server's log so far.</summary>
            public int Given;
            public bool Delivered, Expired, Cooked;
            /// <summary>The giver of the delivery kept past its day.</summary>
            public string Kept;

            public void Dispose() {
                World.Dispose();
            }
        }

        private static long Petals(JoinedClient client) {
            return client.Player.FetchBlob("inventory").GetLong("currency", 0);
        }

        /// <summary>
        /// Ends the talk as a player does: a line with options waits for one (the last: not now, bye);
        /// Alt then goes past the last line, and the talk is over. A talk just ended ignores a press
        /// for a second.
        /// </summary>
        private static void Leave(JoinedClient client, string name) {
            VillagerTests.Pause(client, 1);
            var options = (int)client.Player.FetchBlob("logic").FetchBlob("dialogueOptions").GetLong("count", 0);
            if (options > 0) Pick(client, name, options - 1);
            client.EntityCursor = VillageGrowthTests.Villager(client, name);
            client.Click(ControlAxis.Alt);
            VillagerTests.Pause(client, 1.5);
        }

        /// <summary>
        /// Picks a dialogue option as the dialogue screen sends it; the line that follows. A villager
        /// whose talk was left on its last line (not gone past with Alt) keeps it open while the player
        /// is near, and 3 s after its last turn takes any choice the player sends and closes the options
        /// screen (PlayerDialogueScript): the options gone and no line, the player presses Alt on the
        /// villager, which shows its options again, and picks again.
        /// </summary>
        private static string Pick(JoinedClient client, string name, int choice) {
            var villager = VillageGrowthTests.Villager(client, name);
            var options = client.Player.FetchBlob("logic").FetchBlob("dialogueOptions");
            for (var tries = 1; ; tries++) {
                Assert.True(tries <= 8, "the choice never reached " + name);
                VillagerTests.Wait(client, () => options.GetLong("count", 0) > choice, "dialogue options", 90);
                var after = VillagerTests.Say(client, villager).GetLong("sayTimestep", 0);
                client.Avatar(VillagerTests.Act("dialogueSelection", b => b.SetLong("choice", choice)));
                var watch = Stopwatch.StartNew();
                VillagerTests.Wait(client, () => VillagerTests.Say(client, villager).GetLong("sayTimestep", 0) != after || watch.Elapsed.TotalSeconds > 8, "line from " + name, 90);
                if (VillagerTests.Say(client, villager).GetLong("sayTimestep", 0) != after) {
                    var line = VillagerTests.Say(client, villager).GetString("sayText", "");
                    VillagerTests.Pause(client, 1.5);
                    return line;
                }
                client.LookingAtEntity = true;
                client.LookingAtTile = false;
                client.EntityCursor = villager;
                client.Click(ControlAxis.Alt);
            }
        }

        /// <summary>
        /// Turnips in the inventory: the player may also hold lost-item quests' turnips, taken up
        /// where the village drops them.
        /// </summary>
        private static long Turnips(JoinedClient client) {
            return Enumerable.Range(0, 40).Select(client.Item).Where(item => item != null && item.GetString("code", "") == Turnip).Sum(item => item.GetLong("quantity", 0));
        }

        /// <summary>Accept (first option); the parcel comes into the inventory; the other villager it is for takes it and drops 10 petals.</summary>
        private static void Deliver(JoinedClient client, string giver) {
            var held = Turnips(client);
            Assert.Equal(Lines + "DeliveryQuest.line:accepted", Pick(client, giver, 0));
            VillagerTests.Wait(client, () => Turnips(client) > held, "the parcel (a turnip)", 90);
            Leave(client, giver);
            var before = Petals(client);
            foreach (var other in Names.Where(name => name != giver)) {
                held = Turnips(client);
                var line = VillagerTests.Talk(client, other);
                if (line == Lines + "DeliveryQuest.line:done") {
                    VillagerTests.Wait(client, () => Turnips(client) < held && Petals(client) == before + 10, "parcel handed over, 10 petals", 90);
                    Leave(client, other);
                    return;
                }
                Leave(client, other);
            }
            Assert.Fail("no villager took the parcel");
        }

        /// <summary>Accept; the fried egg cooked at the cooking station (an egg docked with Main, the dish taken with Alt) and brought back brings 10 petals.</summary>
        private static void Cook(JoinedClient client, string giver) {
            Assert.Equal(Lines + "RecipeQuest.line:accepted", Pick(client, giver, 0));
            Leave(client, giver);
            var station = client.Place(Station, client.Ground(0, 3));
            Assert.Equal("commands.giveallrecipes.success", client.Command("/giveallrecipes")[0]);
            Assert.Equal("commands.spawnItem.success", client.Command("/spawnitem dornenor.item.crafting.Egg")[0]);
            client.Aim(station);
            CraftingTests.Dock(client, "dornenor.item.crafting.Egg", "left");
            VillagerTests.Wait(client, () => Equals(CraftingTests.Docked(client, Station, 2), Tuple.Create(Dish, 1L)), "the fried egg on the result site", 90);
            client.Docking["dockedItemDockSite"] = "result";
            client.Docking["nearestSite"] = "result";
            client.LookingAtDockedItem = CraftingTests.DockSite(client, Station, 2).FetchBlob("dockedItem").FetchBlob("item");
            client.LookingAtDockedItemCount = 1;
            client.Click(ControlAxis.Alt);
            VillagerTests.Wait(client, () => client.SlotOf(Dish) >= 0, "the fried egg taken", 90);
            client.Docking.Clear();
            client.LookingAtDockedItem = null;
            client.Idle();
            var before = Petals(client);
            Assert.Equal(Lines + "RecipeQuest.line:done", VillagerTests.Talk(client, giver));
            VillagerTests.Wait(client, () => client.SlotOf(Dish) < 0 && Petals(client) == before + 10, "dish handed over, 10 petals", 90);
            Leave(client, giver);
        }

        /// <summary>
        /// Passes nights until done: each morning the night's new quest (the server's log names its kind
        /// and giver) is taken up if it is one still wanted; a second delivery is accepted and kept,
        /// and its giver asked each morning until it says it is too late.
        /// </summary>
        private void Quests(Func<bool> done) {
            var world = _village.World;
            VillageGrowthTests.Arrive(world);
            var client = world.Client;
            var start = world.Nights;
            while (true) {
                var given = Regex.Matches(client.Server.Output, @"Giving quest of type dornenor\.activities\.(\w+) to dornenor\.villager\.(\w+)\.name").Cast<Match>().ToArray();
                foreach (var quest in given.Skip(_village.Given)) {
                    _village.Given++;
                    var kind = quest.Groups[1].Value;
                    var giver = quest.Groups[2].Value;
                    var wanted = kind == "DeliveryQuest" ? !_village.Delivered || _village.Kept == null : kind == "RecipeQuest" && !_village.Cooked;
                    // A quest of an earlier night (the arrival's) may be over by now.
                    if (!wanted || VillagerTests.Talk(client, giver) != Lines + kind + ".line:ask") {
                        if (wanted) Leave(client, giver);
                    } else if (kind == "DeliveryQuest") {
                        if (!_village.Delivered) {
                            Deliver(client, giver);
                            _village.Delivered = true;
                        } else {
                            Assert.Equal(Lines + "DeliveryQuest.line:accepted", Pick(client, giver, 0));
                            _village.Kept = giver;
                            Leave(client, giver);
                        }
                    } else {
                        Cook(client, giver);
                        _village.Cooked = true;
                    }
                }
                if (_village.Kept != null && !_village.Expired && given.Length == _village.Given) {
                    var line = VillagerTests.Talk(client, _village.Kept);
                    _village.Expired = line == Lines + "DeliveryQuestExpired.line:expired";
                    if (!_village.Expired) Assert.Equal(Lines + "DeliveryQuest.line:waiting", line);
                    Leave(client, _village.Kept);
                }
                if (done()) return;
                Assert.True(world.Nights < start + 30, "not done after 30 nights");
                VillageGrowthTests.Night(world);
            }
        }

        /// <summary>A delivery's parcel taken to the other villager brings 10 petals; a second one, kept past its day, its giver calls too late.</summary>
        [LiveFact]
        public void DeliveryQuest() {
            Quests(() => _village.Delivered && _village.Expired);
        }

        /// <summary>The resident or the visitor asks for the fried egg it likes; cooked and brought, it brings 10 petals.</summary>
        [LiveFact]
        public void RecipeQuest() {
            Quests(() => _village.Cooked);
        }
    }
}
