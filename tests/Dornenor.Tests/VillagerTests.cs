using System;
using Dornenor.Data;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Villagers of the village that a new world is built with: the FarmFan villager, its dialogue,
    /// its reputation and its quest, driven by console lines and the client's avatar updates.
    /// </summary>
    public class VillagerTests {
        private static string Command(JoinedClient client, string line) {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("message", line);
            client.Connection.Write(JoinedClient.Packet(DataPacketKind.ConsoleMessage, blob));
            Blob.Deallocate(ref blob);
            var packet = client.NextOf(DataPacketKind.ConsoleResponse);
            var response = packet.Blob.GetString("response");
            packet.Recycle();
            return response;
        }

        /// <summary>The static villager arrives at the night transition and the commands find it by name.</summary>
        [Fact]
        public void VillagerLivesInTheVillage() {
            using (var client = new JoinedClient()) {
                Assert.Equal("commands.enablecheats.success", Command(client, "/enablecheats"));
                Assert.Equal("commands.novillagerbyname", Command(client, "/tpVillagerHere FarmFan"));
                Assert.Equal("commands.advanceTime.success", Command(client, "/advanceTime 24"));
                Programs.WaitFor(() => Command(client, "/tpVillagerHere FarmFan") == "commands.tpvillagerhere.success" ? "" : null);
            }
        }
    }
}
