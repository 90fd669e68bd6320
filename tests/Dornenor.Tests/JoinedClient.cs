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
    /// Dornenor.Server.exe started as LocalServerManager starts it, and one client signed in over
    /// loopback the way ClientMainLoop signs in: handshake, HelloServer, then the packets that put
    /// its player in the world.
    /// </summary>
    internal sealed class JoinedClient : IDisposable {
        private static bool _contextReady;
        public readonly Programs.Running Server;
        public readonly DataConnection Connection;
        public long PlayerId;
        private readonly string _storage;
        private readonly string _credentials;
        private readonly bool _keep;
        private readonly int _port;
        private readonly JoinedClient _host;

        /// <summary>Content and bundle only, as a joining client has them before its world loads.</summary>
        public static void ClientSideContext() {
            Programs.EnterOut();
            if (_contextReady) return;
            Loader.RegisterAssembly(typeof(GameContext).Assembly);
            GameContext.Initialize(GameContextInitFlags.SkipResourceInits, null);
            _contextReady = true;
        }

        private static bool Listening(int port) {
            try {
                using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) return true;
            } catch (System.Net.Sockets.SocketException) {
                return false;
            }
        }

        public static DataPacket Packet(DataPacketKind kind, MemoryStream data) {
            return Allocator.DataPacketAllocator.Allocate().Initialize(kind, data, false);
        }

        public static DataPacket Packet(DataPacketKind kind, Blob blob) {
            return Allocator.DataPacketAllocator.Allocate().Initialize(kind, blob, (Blob)null, true);
        }

        /// <param name="storage">A world (and player) to start again later: Dispose then keeps both; DeleteWorld removes them.</param>
        /// <param name="host">Joins the host's server as another player (credentials of storage) instead of starting one.</param>
        public JoinedClient(string serverArguments = "", string storage = null, string server = "Dornenor.Server.exe", JoinedClient host = null) {
            ClientSideContext();
            _host = host;
            var port = _port = host != null ? host._port : Programs.FreePort();
            _keep = storage != null;
            _storage = storage ?? "Test" + port;
            _credentials = Path.Combine(Path.GetTempPath(), "dornenor-test-" + _storage);
            Directory.CreateDirectory(_credentials);
            Server = host != null ? host.Server : new Programs.Running(server, "--local --port=" + port + " --storage=" + _storage + " --name=" + _storage + " " + serverArguments);
            Programs.WaitFor(() => Listening(port) ? Server : null);
            var auth = new ClientAuth(_credentials);
            Assert.True(auth.ValidCredentials());
            Connection = NetworkDataClient.Connect("127.0.0.1:" + port);
            Connection.Write(Packet(DataPacketKind.HandshakeBegin, auth.Handshake1()));

            bool hello = false, created = false;
            while (!(hello && created && PlayerId != 0)) {
                var packet = Next();
                switch (packet.Kind) {
                    case DataPacketKind.HandshakeChallenge:
                        Connection.Write(Packet(DataPacketKind.HandshakeResponse, auth.Handshake3(packet.CopyData())));
                        break;
                    case DataPacketKind.HandshakeResult:
                        Assert.True(packet.Blob.GetBool("success"), packet.Blob.GetString("error", ""));
                        var blob = BlobAllocator.Blob(true);
                        blob.SetString("bundle", GameContext.AssetBundleManager.ActiveBundleHash());
                        blob.SetString("password", BCrypt.HashPassword(Constants.ServerPassword, Constants.ServerPasswordSalt));
                        blob.SetString("gameVersion", Properties.ContentRootVersion);
                        Connection.Write(Packet(DataPacketKind.HelloServer, blob));
                        break;
                    case DataPacketKind.HelloClient:
                        hello = true;
                        break;
                    case DataPacketKind.SetControlledEntity:
                        PlayerId = packet.Blob.GetLong("id");
                        break;
                    case DataPacketKind.CreateEntity:
                        created = true;
                        break;
                    case DataPacketKind.ActivateBundle:
                    case DataPacketKind.BadGameVersion:
                    case DataPacketKind.BadPassword:
                    case DataPacketKind.ServerFull:
                    case DataPacketKind.Disconnect:
                        Assert.Fail("server answered " + packet.Kind + "\n" + Server.Output);
                        break;
                }
                packet.Recycle();
            }
        }

        /// <summary>The next packet from the server; fails if none comes within two minutes.</summary>
        public DataPacket Next() {
            var watch = Stopwatch.StartNew();
            while (true) {
                Assert.True(watch.Elapsed.TotalSeconds < 120, "nothing from the server for 120 s:\n" + Server.Output);
                Assert.False(Connection.Closed(), "connection closed: " + Connection.GetFailure() + "\n" + Server.Output);
                var packet = Connection.Read();
                if (packet != null) return packet;
                Thread.Sleep(5);
            }
        }

        /// <summary>Reads packets until one of the kind arrives.</summary>
        public DataPacket NextOf(DataPacketKind kind) {
            while (true) {
                var packet = Next();
                if (packet.Kind == kind) return packet;
                packet.Recycle();
            }
        }

        public void Dispose() {
            Connection.Dispose();
            if (_host == null) Server.Dispose();
            if (!_keep) DeleteWorld(_storage);
        }

        public static void DeleteWorld(string storage) {
            var world = Path.Combine(Programs.Root, "LocalContent", storage);
            if (Directory.Exists(world)) Directory.Delete(world, true);
            var credentials = Path.Combine(Path.GetTempPath(), "dornenor-test-" + storage);
            if (Directory.Exists(credentials)) Directory.Delete(credentials, true);
        }
    }
}
