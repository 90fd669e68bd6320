using System;
using System.Diagnostics;
using System.Linq;
using Dornenor.Data;
using Dornenor.Journal;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// The FarmFan villager of the village that a new world is built with: found by the console
    /// commands, talked to with the client's interaction, its reputation and its quest; driven by console lines
    /// and the client's avatar updates, read from what the server sends back.
    /// </summary>
    public class VillagerTests {
        /// <summary>The TownHall totem of seed 1's spawn village, built on land beside the spawn farm.</summary>
        private static readonly Vector3I Totem = new Vector3I(-6, 18, -29);

        /// <summary>
        /// Seed 1 builds the spawn village's centre (the TownHall totem and ChillSpot waypoints 3 and
        /// 15 tiles along it, on land, open to the sky); the player goes there, so its chunks load,
        /// and passes nights until the static villager has arrived at a waypoint; /tpVillagerHere
        /// then brings it over.
        /// </summary>
        private static long ArrivedVillager(JoinedClient client) {
            Assert.Equal("commands.enablecheats.success", client.Command("/enablecheats")[0]);
            Assert.Equal("commands.novillagerbyname", client.Command("/tpVillagerHere FarmFan")[0]);
            Assert.Equal("commands.teleport.success", client.Command(string.Format("/teleport {0},{1},{2}", Totem.X + 3, Totem.Y + 2, Totem.Z))[0]);
            Assert.Equal("dornenor.tile.village.TownHallTotem", client.TileAt(Totem));
            Assert.Equal("dornenor.tile.Sky", client.TileAt(Totem + new Vector3I(0, 1, 0)));
            Programs.WaitFor(() => {
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                Pause(client, 1);
                return client.Command("/tpVillagerHere FarmFan")[0] == "commands.tpvillagerhere.success" ? "" : null;
            });
            Wait(client, () => client.Entities.Any(e => e.Value.FetchBlob("logic").GetString("displayName", "") == "dornenor.villager.FarmFan.name"), "villager entity");
            return client.Entities.First(e => e.Value.FetchBlob("logic").GetString("displayName", "") == "dornenor.villager.FarmFan.name").Key;
        }

        /// <summary>One PlayerFacade command for the client's avatar update.</summary>
        internal static Blob Act(string action, Action<Blob> fill = null) {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("action", action);
            if (fill != null) fill(blob);
            return blob;
        }

        /// <summary>
        /// Reads packets until the condition holds, sending an avatar step every half second as the
        /// real client sends one each frame (the server's socket drops a client silent for 30 s, as
        /// long as a night transition stops time). Fails after the given seconds (60).
        /// </summary>
        internal static void Wait(JoinedClient client, Func<bool> done, string what, int seconds = 60) {
            var watch = Stopwatch.StartNew();
            var step = Stopwatch.StartNew();
            while (!done()) {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "no " + what + " within " + seconds + " s:\n" + client.Server.Output);
                if (step.ElapsedMilliseconds > 500) {
                    client.Avatar();
                    step.Restart();
                }
                client.Next().Recycle();
            }
        }

        /// <summary>Reads packets for a while, as the client does between its actions.</summary>
        internal static void Pause(JoinedClient client, double seconds) {
            var watch = Stopwatch.StartNew();
            Wait(client, () => watch.Elapsed.TotalSeconds >= seconds, "pause");
        }

        /// <summary>After a night the player wakes from its faint as the interruption overlay ends it.</summary>
        internal static void Wake(JoinedClient client) {
            client.Wake();
            Wait(client, () => client.Player.FetchBlob("logic").FetchBlob("actions").GetLong("count", 0) == 0, "awake player");
        }

        /// <summary>The villager's say effect as the client receives it.</summary>
        internal static Blob Say(JoinedClient client, long villager) {
            return client.Entities[villager].FetchBlob("effects");
        }

        /// <summary>The next line the villager says after the given say step; a night transition stops talk for up to 30 s.</summary>
        private static string Line(JoinedClient client, long villager, long after) {
            Wait(client, () => Say(client, villager).GetLong("sayTimestep", 0) != after, "villager's line");
            return Say(client, villager).GetString("sayText", "");
        }

        /// <summary>
        /// Brings the villager over (/tpVillagerHere) and talks to it (Alt on the villager, with an empty
        /// hand) until it answers; returns its first line. A press within a second of a finished dialogue
        /// is dropped (DialogueFinishDelay), so the player presses again every 5 s, as a player would.
        /// </summary>
        internal static string Talk(JoinedClient client, string name = "FarmFan") {
            Assert.Equal("commands.tpvillagerhere.success", client.Command("/tpVillagerHere " + name)[0]);
            var villager = VillageGrowthTests.Villager(client, name);
            var after = Say(client, villager).GetLong("sayTimestep", 0);
            client.LookingAtEntity = true;
            client.LookingAtTile = false;
            client.EntityCursor = villager;
            VillageGrowthTests.EmptyHand(client);
            var press = new Stopwatch();
            Wait(client, () => {
                if (Say(client, villager).GetLong("sayTimestep", 0) != after) return true;
                if (!press.IsRunning || press.Elapsed.TotalSeconds > 5) {
                    client.Click(ControlAxis.Alt);
                    press.Restart();
                }
                return false;
            }, "answer from " + name, 90);
            return Say(client, villager).GetString("sayText", "");
        }

        /// <summary>
        /// Picks a dialogue option as the dialogue screen sends it, once the screen shows the options; returns
        /// the line that follows. A choice reaches only a villager within 7 tiles, and one brought over may
        /// have drifted off (a night transition stalls the talk for 30 s): it is brought beside the player
        /// again first, as a player walks back to it.
        /// </summary>
        private static string Choose(JoinedClient client, long villager, int choice) {
            Wait(client, () => client.Player.FetchBlob("logic").FetchBlob("dialogueOptions").GetLong("count", 0) > choice, "dialogue options");
            Assert.Equal("commands.tpvillagerhere.success", client.Command("/tpVillagerHere FarmFan")[0]);
            var after = Say(client, villager).GetLong("sayTimestep", 0);
            client.Avatar(Act("dialogueSelection", b => b.SetLong("choice", choice)));
            return Line(client, villager, after);
        }

        /// <summary>The static villager arrives at a night transition; /tpVillagerHere finds it by name and its entity reaches the client.</summary>
        [LiveFact]
        public void VillagerLivesInTheVillage() {
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
                ArrivedVillager(client);
            }
        }

        /// <summary>
        /// Conversation and reputation: the player wakes from the night's faint as the interruption
        /// overlay ends it, then talks to FarmFan (Alt on the villager). DialogueState runs the
        /// compiled introduction: its first line reaches the client as the villager's say, its options
        /// as the player's dialogue options; the chosen option's node runs adjustReputation: the
        /// reputation reaches the client in the player's blob, as /updateReputation's does.
        /// </summary>
        [LiveFact]
        public void TalkRunsTheDialogueAndRaisesReputation() {
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
                var villager = ArrivedVillager(client);
                Wake(client);

                Assert.Equal("dornenor.dialogue.FarmFan.Introduction.line:hello", Talk(client));
                var options = client.Player.FetchBlob("logic").FetchBlob("dialogueOptions");
                client.Until(() => options.GetLong("count", 0) == 2, "dialogue options");
                Assert.Equal("line:askVillage", options.GetString("0"));
                Assert.Equal("line:askBye", options.GetString("1"));

                Assert.Equal("dornenor.dialogue.FarmFan.Introduction.line:gift", Choose(client, villager, 0));
                var reputation = client.Player.FetchBlob("logic").FetchBlob("reputation");
                client.Until(() => reputation.GetLong("dornenor.villager.FarmFan.name", 0) == 5, "reputation 5");

                Assert.Equal("commands.updateReputation.success", client.Command("/updateReputation FarmFan 10")[0]);
                client.Until(() => reputation.GetLong("dornenor.villager.FarmFan.name", 0) == 15, "reputation 15");
            }
        }

        /// <summary>
        /// A villager quest: at a night transition the village gives FarmFan a quest (a fetch quest
        /// for the turnip it likes, or a lost turnip); its dialogue asks for it through
        /// requestGoToQuestIfAvailable, the player accepts (acceptQuest, and the daily quest reaches
        /// the client's journal); gone idle, the quest giver plays the quest emote; the player fetches a
        /// turnip (/spawnitem) and talks again: completeQuest takes
        /// the turnip, marks the daily complete and drops the petals reward, which the player picks
        /// up (coins go to the player's petals). /completeQuest then completes a journal quest
        /// credited to FarmFan. With the next night the completed daily leaves the journal.
        /// </summary>
        [LiveFact]
        public void QuestIsAcceptedAndCompletedByBringingTheTurnip() {
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
                var villager = ArrivedVillager(client);
                const string quest = "dornenor.dialogue.FarmFan.Quest.";
                var nights = 0;
                // The village gives quests at a night transition (FarmFan arrived after that
                // night's pick) and picks the kind at random; a delivery needs a second villager,
                // so some nights give none: pass nights until FarmFan asks.
                while (true) {
                    Assert.True(++nights <= 6, "no quest after 6 nights");
                    Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                    Pause(client, 1);
                    Wake(client);
                    var line = Talk(client);
                    if (line == quest + "line:ask") break;
                    Assert.Equal("dornenor.dialogue.FarmFan.Introduction.line:hello", line);
                    Assert.Equal("dornenor.dialogue.FarmFan.Introduction.line:bye", Choose(client, villager, 1));
                }
                Func<PlayerJournalClient> journal = () => {
                    var read = new PlayerJournalClient();
                    read.Restore(client.Player.FetchBlob("logic").FetchBlob("journal"));
                    return read;
                };
                Assert.Equal(quest + "line:accepted", Choose(client, villager, 0));
                client.Until(() => journal().Dailies.Count == 1, "the daily quest in the journal");
                Assert.False(journal().Dailies[0].Complete);

                // A quest giver going idle plays dornenor.emote.HasQuest one time in five (IdleNpcScript):
                // the player talks (the quest waits for its turnip) and ends the talk until FarmFan shows it
                // (20 talks were once not enough).
                var emoted = false;
                for (var talks = 1; !emoted; talks++) {
                    Assert.True(talks <= 40, "no quest emote after 40 talks");
                    Pause(client, 1.5); // DialogueFinishDelay: a talk right after the end is ignored
                    Assert.Equal(quest + "line:waiting", Talk(client));
                    client.Click(ControlAxis.Alt); // past the last line: the talk is over, FarmFan goes idle
                    var idle = Stopwatch.StartNew();
                    Wait(client, () => (emoted = Say(client, villager).ToString().Contains("dornenor.emote.HasQuest")) || idle.Elapsed.TotalSeconds > 4, "idle villager");
                }
                Assert.Equal("commands.spawnItem.success", client.Command("/spawnitem dornenor.item.crop.Turnip")[0]);
                client.Until(() => client.SlotOf("dornenor.item.crop.Turnip") >= 0, "turnip");

                Func<long> petals = () => client.Player.FetchBlob("inventory").GetLong("currency", 0);
                var before = petals();
                Pause(client, 1.5);
                Assert.Equal(quest + "line:done", Talk(client));
                client.Until(() => client.SlotOf("dornenor.item.crop.Turnip") < 0, "turnip handed over");
                client.Until(() => journal().Dailies[0].Complete, "daily quest complete");
                client.Until(() => petals() == before + 10, "the 10 petals reward");

                Assert.Equal("commands.completeQuest.success", client.Command("/completeQuest dornenor.quest.FarmFanTurnips FarmFan")[0]);
                client.Until(() => journal().OrderedQuests.Any(q => q.QuestCode == "dornenor.quest.FarmFanTurnips.quest" && q.Complete), "journal quest complete");

                // With the next night the player's dailies drop their completed quest.
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                Pause(client, 1);
                Wake(client);
                client.Until(() => !journal().Dailies.Any(d => d.Complete), "the completed daily gone from the journal");
            }
        }

        /// <summary>
        /// The lost-item quest: on a night that gives FarmFan this quest (its kind is drawn each night,
        /// and a given quest keeps FarmFan out of the next night's draw) the lost turnip is dropped at a
        /// village waypoint away from FarmFan. The player accepts the quest, goes to the turnip
        /// (/teleport) and walking near it takes it up; the next talk takes it back and completes the
        /// daily quest.
        /// </summary>
        [LiveFact]
        public void LostItemIsFoundAtAWaypointAndBroughtBack() {
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
                var villager = ArrivedVillager(client);
                // The village square's chunks (x -16 to 15, z -40 to -25, around the totem), as the
                // client subscribes to those it shows: their entities reach it.
                client.Subscribe((from x in Enumerable.Range(-2, 4) from z in Enumerable.Range(-5, 2) select new Vector3I(x * 8, Totem.Y, z * 8)).ToArray());
                const string turnip = "dornenor.item.crop.Turnip";
                Func<long> lost = () => client.Entities.Where(e => e.Value.FetchBlob("logic").FetchBlob("item").GetString("code", "") == turnip).Select(e => e.Key).FirstOrDefault();
                var nights = 0;
                while (lost() == 0) {
                    Assert.True(++nights <= 40, "no lost item after 40 nights");
                    Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                    Pause(client, 1);
                    Wake(client);
                    Pause(client, 1);
                }
                const string quest = "dornenor.dialogue.FarmFan.Quest.";
                Assert.Equal(quest + "line:ask", Talk(client));
                Assert.Equal(quest + "line:accepted", Choose(client, villager, 0));
                Assert.Equal(-1, client.SlotOf(turnip));

                var at = client.Entities[lost()].FetchBlob("physics").FetchBlob("position").GetVector3D();
                Teleport(client, Vector3I.QhFloor(at) + new Vector3I(0, 1, 0));
                client.Until(() => client.SlotOf(turnip) >= 0, "the lost turnip picked up");

                Pause(client, 1.5); // DialogueFinishDelay: a talk right after the end is ignored
                Assert.Equal(quest + "line:done", Talk(client));
                client.Until(() => client.SlotOf(turnip) < 0, "turnip handed over");
                var journal = new PlayerJournalClient();
                client.Until(() => {
                    journal.Restore(client.Player.FetchBlob("logic").FetchBlob("journal"));
                    return journal.Dailies.Count == 1 && journal.Dailies[0].Complete;
                }, "daily quest complete");
            }
        }

        /// <summary>/teleport to the tile; waits for the server to have the player there.</summary>
        private static void Teleport(JoinedClient client, Vector3I at) {
            Assert.Equal("commands.teleport.success", client.Command(string.Format("/teleport {0},{1},{2}", at.X, at.Y, at.Z))[0]);
            client.Until(() => client.Feet() == at, "the player at " + at);
        }

        /// <summary>
        /// FarmFan's job (dornenor.job.Fisher): in its working hours (16:00 to 18:00), with a fishing
        /// spot totem in the village and water within two tiles of its feet, the villager takes its rod
        /// and FishScript casts: the player places the totem and an ocean tile (/spawntile, Main), moves
        /// the clock to the afternoon, brings FarmFan over (/tpVillagerHere) and talks to it; when the
        /// talk ends the villager goes back to work and the client sees it play
        /// dornenor.emote.FishingRod.cast.
        /// </summary>
        [LiveFact]
        public void VillagerFishesAtTheFishingSpotInItsWorkingHours() {
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
                var spawn = client.Feet();
                var villager = ArrivedVillager(client);
                Wake(client);
                // FishScript looks for water from the tile the villager's feet stand in downwards, as at
                // a shore (brought over, the villager's feet may sink into the ground's tile for a
                // moment): the player goes back to the spawn and west off the spawn farm's level plot,
                // a tile at a time, to ground with ground two tiles lower two tiles away, and stands on
                // it (its position is the body's, 1.5 above its feet), so /tpVillagerHere puts the
                // villager on the ground beside it. The water goes on the lowest ground two tiles away,
                // the totem on the highest.
                Teleport(client, spawn);
                Func<Vector3I[]> lows = () => new[] { client.Ground(2), client.Ground(-2), client.Ground(0, 2), client.Ground(0, -2) }.OrderBy(at => at.Y).ToArray();
                var around = lows();
                for (var steps = 0; around[0].Y > client.Ground(0).Y - 2; around = lows()) {
                    Assert.True(++steps <= 30, "no lower ground west of the spawn");
                    Teleport(client, client.Ground(-1) + new Vector3I(0, 3, 0));
                }
                client.Place("dornenor.tile.village.FishingSpotTotem", around[3]);
                Assert.Equal("dornenor.tile.ocean.OceanTile", client.TileAt(client.Place("dornenor.tile.ocean.OceanTile", around[0])));
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 4")[0]);

                // Its greeting or its quest question (the nights may have given it a quest) both end on
                // their second option: bye, or not now.
                var line = Talk(client);
                var greeting = line == "dornenor.dialogue.FarmFan.Introduction.line:hello";
                if (!greeting) Assert.Equal("dornenor.dialogue.FarmFan.Quest.line:ask", line);
                Assert.Equal(greeting ? "dornenor.dialogue.FarmFan.Introduction.line:bye" : "dornenor.dialogue.FarmFan.Quest.line:later", Choose(client, villager, 1));
                client.Click(ControlAxis.Alt); // past the last line: the talk is over
                Wait(client, () => Say(client, villager).ToString().Contains("dornenor.emote.FishingRod.cast"), "the villager's cast");
            }
        }
    }
}
