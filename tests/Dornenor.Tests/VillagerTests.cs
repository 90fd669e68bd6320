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

        /// <summary>The static villager arrives at a night transition; /tpVillagerHere finds it by name and its entity reaches the client.</summary>
        [Fact]
        public void VillagerLivesInTheVillage() {
            using (var client = new JoinedClient("--seed=1")) {
                ArrivedVillager(client);
            }
        }
    }
}
