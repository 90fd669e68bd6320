using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Dornenor.Core;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// The IRC bridge that ServerMainLoop starts when server.config enables "irc", against a listener
    /// on loopback that speaks the registration part of IRC.
    /// </summary>
    public class IrcTests {
        static readonly Type Bridge = typeof(GameContext).Assembly.GetType("Dornenor.Irc.IrcConnector");

        /// <summary>Waits for the bridge to connect and reads its NICK and USER lines.</summary>
        static async Task<(TcpClient client, StreamReader reader)> AcceptRegistration(TcpListener listener, string failure, int seconds = 30) {
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(await Task.WhenAny(accept, Task.Delay(TimeSpan.FromSeconds(seconds))) == accept, failure);
            var client = await accept;
            client.ReceiveTimeout = 20000;
            var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            Assert.StartsWith("NICK farmbot", reader.ReadLine());
            Assert.StartsWith("USER farmbot", reader.ReadLine());
            return (client, reader);
        }

        /// <summary>Registration answered with numeric 221: the bridge joins its channel.</summary>
        [Fact]
        public async Task BridgeJoinsItsChannelWhenRegistrationCompletes() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var bridge = (IDisposable)Activator.CreateInstance(Bridge, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "farmbot", "#farm");
            try {
                var (client, reader) = await AcceptRegistration(listener, "the bridge never connected");
                using (client) {
                    var answer = Encoding.UTF8.GetBytes(":irc.test 001 farmbot :Welcome\r\n:irc.test 221 farmbot +i\r\n");
                    client.GetStream().Write(answer, 0, answer.Length);
                    Assert.Equal("JOIN #farm", reader.ReadLine());
                }
            } finally {
                bridge.Dispose();
                listener.Stop();
            }
        }

        /// <summary>The IRC server is down at the first attempt and up later: the bridge connects on a later attempt.</summary>
        [Fact]
        public async Task BridgeRetriesAfterAFailedConnection() {
            var port = Programs.FreePort();
            var bridge = (IDisposable)Activator.CreateInstance(Bridge, "127.0.0.1", port, "farmbot", "#farm");
            var listener = new TcpListener(IPAddress.Loopback, port);
            try {
                await Task.Delay(TimeSpan.FromSeconds(13));
                listener.Start();
                (await AcceptRegistration(listener, "the bridge never tried again")).client.Close();
            } finally {
                bridge.Dispose();
                listener.Stop();
            }
        }

        /// <summary>A chat line of 500 bytes, which SendMessage accepts, does not stop the lines after it.</summary>
        [Fact]
        public async Task BridgeSendsOnAfterALongChatLine() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var bridge = (IDisposable)Activator.CreateInstance(Bridge, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "farmbot", "#farm");
            try {
                var (client, reader) = await AcceptRegistration(listener, "the bridge never connected");
                using (client) {
                    var send = Bridge.GetMethod("SendMessage");
                    send.Invoke(bridge, new object[] { "farmer> " + new string('a', 492) });
                    send.Invoke(bridge, new object[] { "farmer> hello" });
                    Assert.Equal("PRIVMSG #farm :farmer> hello", reader.ReadLine());
                }
            } finally {
                bridge.Dispose();
                listener.Stop();
            }
        }

        /// <summary>The IRC server closes the connection: the bridge connects again.</summary>
        [Fact]
        public async Task BridgeReconnectsAfterTheServerCloses() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var bridge = (IDisposable)Activator.CreateInstance(Bridge, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "farmbot", "#farm");
            try {
                (await AcceptRegistration(listener, "the bridge never connected")).client.Close();
                (await AcceptRegistration(listener, "the bridge never connected again", 32)).client.Close();
            } finally {
                bridge.Dispose();
                listener.Stop();
            }
        }
    }
}
