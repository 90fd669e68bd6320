using System;
using System.Diagnostics;
using System.Linq;
using Dornenor.Data;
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

        /// <summary>Reads packets until the condition holds; the first night transition stops time (and talk) for up to 30 s.</summary>
        private static void Await(JoinedClient client, Func<bool> done, Func<string> what) {
            var watch = Stopwatch.StartNew();
            while (!done()) {
                Assert.True(watch.Elapsed.TotalSeconds < 60, "not reached: " + what());
                client.Next().Recycle();
            }
        }

        /// <summary>The client's avatar update carrying one PlayerFacade command.</summary>
        private static void Facade(JoinedClient client, string action, System.Action<Blob> fill) {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("action", action);
            fill(blob);
            client.Avatar(blob);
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
                Facade(client, "requestFaint", b => b.SetBool("faint", false));
                client.Until(() => client.Player.FetchBlob("logic").FetchBlob("actions").GetLong("count", 0) == 0, "awake");
                Assert.Equal("commands.tpvillagerhere.success", client.Command("/tpVillagerHere FarmFan")[0]);

                client.LookingAtEntity = true;
                client.EntityCursor = villager;
                client.Click(ControlAxis.Alt);
                Func<string> said = () => client.Entities[villager].FetchBlob("effects").GetString("sayText", "");
                Await(client, () => said() == "dornenor.dialogue.FarmFan.Introduction.line:hello", said);
                var options = client.Player.FetchBlob("logic").FetchBlob("dialogueOptions");
                Await(client, () => options.GetLong("count", 0) == 2, options.ToString);
                Assert.Equal("line:askVillage", options.GetString("0"));
                Assert.Equal("line:askBye", options.GetString("1"));

                Facade(client, "dialogueSelection", b => b.SetLong("choice", 0));
                Await(client, () => said() == "dornenor.dialogue.FarmFan.Introduction.line:gift", said);
                var reputation = client.Player.FetchBlob("logic").FetchBlob("reputation");
                Await(client, () => reputation.GetLong("dornenor.villager.FarmFan.name", 0) == 5, reputation.ToString);

                Assert.Equal("commands.updateReputation.success", client.Command("/updateReputation FarmFan 10")[0]);
                Await(client, () => reputation.GetLong("dornenor.villager.FarmFan.name", 0) == 15, reputation.ToString);
            }
        }
    }
}
