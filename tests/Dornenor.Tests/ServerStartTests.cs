using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dornenor.Auth;
using Dornenor.Core;
using Dornenor.Data;
using Plukit.Base;
using Plukit.Base.Crypto;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Dornenor.Server.exe started as LocalServerManager starts it: a client that signs in over
    /// loopback the way ClientMainLoop does is given a player entity in the new world.
    /// </summary>
    public class ServerStartTests {
        private static bool _contextReady;

        /// <summary>Content and bundle only, as a joining client has them before its world loads.</summary>
        internal static void ClientSideContext() {
            Programs.EnterOut();
            if (_contextReady) return;
            Loader.RegisterAssembly(typeof(GameContext).Assembly);
            GameContext.Initialize(GameContextInitFlags.SkipResourceInits, null);
            _contextReady = true;
        }

        private static DataPacket Packet(DataPacketKind kind, MemoryStream data) {
            return Allocator.DataPacketAllocator.Allocate().Initialize(kind, data, false);
        }

        [Fact]
        public void ServerAcceptsClientAndSpawnsItsPlayer() {
            ClientSideContext();
            var port = NetworkDataTests.FreePort();
            var storage = "Test" + port;
            var credentials = Path.Combine(Path.GetTempPath(), "dornenor-test-" + port);
            Directory.CreateDirectory(credentials);
            try {
                using (var server = new Programs.Running("Dornenor.Server.exe", "--local --port=" + port + " --storage=" + storage + " --name=" + storage)) {
                    server.WaitFor("Listening on");
                    var auth = new ClientAuth(credentials);
                    Assert.True(auth.ValidCredentials());
                    var connection = NetworkDataClient.Connect("127.0.0.1:" + port);
                    connection.Write(Packet(DataPacketKind.HandshakeBegin, auth.Handshake1()));

                    long controlled = 0;
                    bool hello = false, created = false;
                    var watch = Stopwatch.StartNew();
                    while (!(hello && created && controlled != 0)) {
                        Assert.True(watch.Elapsed.TotalSeconds < 120, "no player after 120 s:\n" + server.Output);
                        Assert.False(connection.Closed(), "connection closed: " + connection.GetFailure() + "\n" + server.Output);
                        var packet = connection.Read();
                        if (packet == null) {
                            Thread.Sleep(5);
                            continue;
                        }
                        switch (packet.Kind) {
                            case DataPacketKind.HandshakeChallenge:
                                connection.Write(Packet(DataPacketKind.HandshakeResponse, auth.Handshake3(packet.CopyData())));
                                break;
                            case DataPacketKind.HandshakeResult:
                                Assert.True(packet.Blob.GetBool("success"), packet.Blob.GetString("error", ""));
                                var hello0 = BlobAllocator.Blob(true);
                                hello0.SetString("bundle", GameContext.AssetBundleManager.ActiveBundleHash());
                                hello0.SetString("password", BCrypt.HashPassword(Constants.ServerPassword, Constants.ServerPasswordSalt));
                                hello0.SetString("gameVersion", Properties.ContentRootVersion);
                                connection.Write(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.HelloServer, hello0, (Blob)null, true));
                                break;
                            case DataPacketKind.HelloClient:
                                hello = true;
                                break;
                            case DataPacketKind.SetControlledEntity:
                                controlled = packet.Blob.GetLong("id");
                                break;
                            case DataPacketKind.CreateEntity:
                                created = true;
                                break;
                            case DataPacketKind.ActivateBundle:
                            case DataPacketKind.BadGameVersion:
                            case DataPacketKind.BadPassword:
                            case DataPacketKind.ServerFull:
                            case DataPacketKind.Disconnect:
                                Assert.Fail("server answered " + packet.Kind + "\n" + server.Output);
                                break;
                        }
                        packet.Recycle();
                    }
                    server.WaitFor("Initializing player entity logic");
                    connection.Dispose();
                    Assert.DoesNotContain("Exception", server.Output);
                }
            } finally {
                var world = Path.Combine(Programs.Root, "LocalContent", storage);
                if (Directory.Exists(world)) Directory.Delete(world, true);
                Directory.Delete(credentials, true);
            }
        }
    }
}
