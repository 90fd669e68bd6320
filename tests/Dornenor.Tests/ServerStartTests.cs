using Xunit;

namespace Dornenor.Tests {
    public class ServerStartTests {
        /// <summary>The server program starts a new world, and a client's player appears in it.</summary>
        [Fact]
        public void ServerAcceptsClientAndSpawnsItsPlayer() {
            using (var client = new JoinedClient()) {
                Assert.NotEqual(0, client.PlayerId);
                client.Server.WaitFor("Initializing player entity logic");
                Assert.DoesNotContain("Exception", client.Server.Output);
            }
        }
    }
}
