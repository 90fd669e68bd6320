/*
 * Runs one join per server program through JoinedClient and checks that a player id was assigned.
 * The console server must log its player entity setup and show no exception, while the NoConsole
 * program must not print Listening on.
 */
using Xunit;

namespace Dornenor.Tests {
    public class ServerStartTests {
        /// <summary>Each server program starts a new world, and a client's player appears in it.</summary>
        [Theory]
        [InlineData("Dornenor.Server.exe")]
        [InlineData("Dornenor.Server.NoConsole.exe")]
        public void ServerAcceptsClientAndSpawnsItsPlayer(string program) {
            using (var client = new JoinedClient(server: program)) {
                Assert.NotEqual(0, client.PlayerId);
                if (program == "Dornenor.Server.NoConsole.exe") {
                    Assert.DoesNotContain("Listening on", client.Server.Output);
                } else {
                    client.Server.WaitFor("Initializing player entity logic");
                    Assert.DoesNotContain("Exception", client.Server.Output);
                }
            }
        }
    }
}
