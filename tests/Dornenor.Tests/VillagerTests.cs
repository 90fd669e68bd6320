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
    /// commands, talked to with the client's interaction, its reputation; driven by console lines
    /// and the client's avatar updates, read from what the server sends back.
    /// </summary>
    public class VillagerTests {
        /// <summary>
        /// Seed 1 builds the spawn village's centre (the TownHall totem and a ChillSpot waypoint)
        /// near -15,-4,8; the player goes there, so its chunks load, and passes nights until the
        /// static villager has arrived at the waypoint; /tpVillagerHere then brings it over.
        /// </summary>
        private static long ArrivedVillager(JoinedClient client) {
            Assert.Equal("commands.enablecheats.success", client.Command("/enablecheats")[0]);
            Assert.Equal("commands.novillagerbyname", client.Command("/tpVillagerHere FarmFan")[0]);
            Assert.Equal("commands.teleport.success", client.Command("/teleport -15,2,8")[0]);
            var watch = Stopwatch.StartNew();
            Programs.WaitFor(() => {
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                var pause = watch.Elapsed.TotalSeconds + 1;
                while (watch.Elapsed.TotalSeconds < pause) client.Next().Recycle();
                return client.Command("/tpVillagerHere FarmFan")[0] == "commands.tpvillagerhere.success" ? "" : null;
            });
            client.Until(() => client.Entities.Any(e => e.Value.FetchBlob("logic").GetString("displayName", "") == "dornenor.villager.FarmFan.name"), "villager entity");
            return client.Entities.First(e => e.Value.FetchBlob("logic").GetString("displayName", "") == "dornenor.villager.FarmFan.name").Key;
        }

        /// <summary>One PlayerFacade command for the client's avatar update.</summary>
        private static Blob Act(string action, Action<Blob> fill) {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("action", action);
            fill(blob);
            return blob;
        }

        /// <summary>Reads packets for a while, as the client does between its actions.</summary>
        private static void Pause(JoinedClient client, double seconds) {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds) client.Next().Recycle();
        }

        /// <summary>After a night the player wakes from its faint as the interruption overlay ends it.</summary>
        private static void Wake(JoinedClient client) {
            client.Avatar(Act("requestFaint", b => b.SetBool("faint", false)));
            client.Idle();
        }

        /// <summary>The villager's say effect as the client receives it.</summary>
        private static Blob Say(JoinedClient client, long villager) {
            return client.Entities[villager].FetchBlob("effects");
        }

        /// <summary>The next line the villager says after the given say step; a night transition stops talk for up to 30 s.</summary>
        private static string Line(JoinedClient client, long villager, long after) {
            client.Until(() => Say(client, villager).GetLong("sayTimestep", 0) != after, "villager's line");
            return Say(client, villager).GetString("sayText", "");
        }

        /// <summary>Brings the villager over and talks to it (Alt on the villager); returns its first line.</summary>
        private static string Talk(JoinedClient client, long villager) {
            Assert.Equal("commands.tpvillagerhere.success", client.Command("/tpVillagerHere FarmFan")[0]);
            var after = Say(client, villager).GetLong("sayTimestep", 0);
            client.LookingAtEntity = true;
            client.EntityCursor = villager;
            client.Click(ControlAxis.Alt);
            return Line(client, villager, after);
        }

        /// <summary>Picks a dialogue option as the dialogue screen sends it; returns the line that follows.</summary>
        private static string Choose(JoinedClient client, long villager, int choice) {
            var after = Say(client, villager).GetLong("sayTimestep", 0);
            client.Avatar(Act("dialogueSelection", b => b.SetLong("choice", choice)));
            return Line(client, villager, after);
        }

        /// <summary>The static villager arrives at a night transition; /tpVillagerHere finds it by name and its entity reaches the client.</summary>
        [LiveFact]
        public void VillagerLivesInTheVillage() {
            using (var client = new JoinedClient("--seed=1")) {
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
            using (var client = new JoinedClient("--seed=1")) {
                var villager = ArrivedVillager(client);
                Wake(client);

                Assert.Equal("dornenor.dialogue.FarmFan.Introduction.line:hello", Talk(client, villager));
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
        /// the client's journal), fetches a turnip (/spawnitem) and talks again: completeQuest takes
        /// the turnip, marks the daily complete and drops the petals reward, which the player picks
        /// up. /completeQuest then completes a journal quest credited to FarmFan.
        /// </summary>
        [LiveFact]
        public void QuestIsAcceptedAndCompletedByBringingTheTurnip() {
            using (var client = new JoinedClient("--seed=1")) {
                var villager = ArrivedVillager(client);
                Wake(client);
                const string quest = "dornenor.dialogue.FarmFan.Quest.";
                var nights = 0;
                string line;
                // Only a night gives quests, and it picks the kind at random (a delivery needs a
                // second villager): talk, and pass nights until FarmFan asks.
                while ((line = Talk(client, villager)) != quest + "line:ask") {
                    Assert.Equal("dornenor.dialogue.FarmFan.Introduction.line:hello", line);
                    Assert.Equal("dornenor.dialogue.FarmFan.Introduction.line:bye", Choose(client, villager, 1));
                    Assert.True(++nights <= 6, "no quest after 6 nights");
                    Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
                    Pause(client, 1);
                    Wake(client);
                }
                Func<PlayerJournalClient> journal = () => {
                    var read = new PlayerJournalClient();
                    read.Restore(client.Player.FetchBlob("logic").FetchBlob("journal"));
                    return read;
                };
                Assert.Equal(quest + "line:accepted", Choose(client, villager, 0));
                client.Until(() => journal().Dailies.Count == 1, "the daily quest in the journal");
                Assert.False(journal().Dailies[0].Complete);

                Pause(client, 1.5); // DialogueFinishDelay: a talk right after the end is ignored
                Assert.Equal(quest + "line:waiting", Talk(client, villager));
                Assert.Equal("commands.spawnItem.success", client.Command("/spawnitem dornenor.item.crop.Turnip")[0]);
                client.Until(() => client.SlotOf("dornenor.item.crop.Turnip") >= 0, "turnip");

                Pause(client, 1.5);
                Assert.Equal(quest + "line:done", Talk(client, villager));
                client.Until(() => client.SlotOf("dornenor.item.crop.Turnip") < 0, "turnip handed over");
                client.Until(() => journal().Dailies[0].Complete, "daily quest complete");
                client.Until(() => client.SlotOf("dornenor.item.currency.Petal") >= 0, "petals reward");

                Assert.Equal("commands.completeQuest.success", client.Command("/completeQuest dornenor.quest.FarmFanTurnips FarmFan")[0]);
                client.Until(() => journal().OrderedQuests.Any(q => q.QuestCode == "dornenor.quest.FarmFanTurnips.quest" && q.Complete), "journal quest complete");
            }
        }
    }
}
