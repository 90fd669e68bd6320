using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading;
using Dornenor.Auth;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Logic;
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
        public DataConnection Connection { get; private set; }
        public long PlayerId;
        private readonly string _storage;
        private string _disconnect;
        private readonly string _credentials;
        private readonly bool _keep, _guest;
        private readonly int _port;
        /// <summary>Every entity the server shows this client, as the client keeps it: CreateEntity, then each UpdateEntity applied in turn.</summary>
        public readonly Dictionary<long, Blob> Entities = new Dictionary<long, Blob>();
        /// <summary>Tile data of every UpdateTile received, by position (chunks must be subscribed first: Subscribe).</summary>
        public readonly Dictionary<Vector3I, uint> Tiles = new Dictionary<Vector3I, uint>();
        /// <summary>Axis forces (index: ControlAxis) and aim as PlayerFacade hands them to AvatarController.SetCursor; Avatar() sends them.</summary>
        public readonly float[] Forces = new float[ControlAxisHelper.Values.Length];
        public Vector3I Cursor, Adjacent;
        public bool LookingAtTile, LookingAtEntity;
        public long EntityCursor;
        public int Slot;
        /// <summary>Dock sites and reaction the client picked (avatar state key, e.g. "nearestFreeSite", "selectedReactionCode"); absent keys are sent empty.</summary>
        public readonly Dictionary<string, string> Docking = new Dictionary<string, string>();
        /// <summary>The docked item (its item blob, as the dock entity shows it) and count under the cursor; null: none.</summary>
        public Blob LookingAtDockedItem;
        public long LookingAtDockedItemCount;
        private readonly EntityController _controller = new EntityController();
        private readonly Blob _avatar = BlobAllocator.Blob(true);
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private bool _avatarSent;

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
        /// <param name="environment">More environment variables for the server process.</param>
        public JoinedClient(string serverArguments = "", string storage = null, string server = "Dornenor.Server.exe", IDictionary<string, string> environment = null) {
            ClientSideContext();
            var port = Programs.FreePort();
            _keep = storage != null;
            _storage = storage ?? "Test" + port;
            _credentials = Path.Combine(Path.GetTempPath(), "dornenor-test-" + _storage);
            Directory.CreateDirectory(_credentials);
            Server = new Programs.Running(server, "--local --port=" + port + " --storage=" + _storage + " --name=" + _storage + " " + serverArguments, environment);
            Programs.WaitFor(() => Listening(port) ? Server : null);
            _port = port;
            Connection = Join(null);
        }

        /// <summary>Another player, signed in under another name, on the host's server (which the host disposes).</summary>
        public JoinedClient(JoinedClient host, string name) {
            Server = host.Server;
            _port = host._port;
            _guest = true;
            _storage = host._storage + name;
            _credentials = Path.Combine(Path.GetTempPath(), "dornenor-test-" + _storage);
            Directory.CreateDirectory(_credentials);
            Connection = Join(name);
        }

        private DataConnection Join(string name) {
            var auth = new ClientAuth(_credentials);
            Assert.True(auth.ValidCredentials());
            if (name != null) {
                var file = Path.Combine(_credentials, "credentials.json");
                File.WriteAllText(file, File.ReadAllText(file).Replace("\"" + auth.Username + "\"", "\"" + name + "\""));
                auth = new ClientAuth(_credentials);
            }
            var connection = NetworkDataClient.Connect("127.0.0.1:" + _port);
            Connection = connection;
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
            return connection;
        }

        /// <summary>The next packet from the server; fails if none comes within two minutes.</summary>
        public DataPacket Next() {
            var watch = Stopwatch.StartNew();
            while (true) {
                Assert.True(watch.Elapsed.TotalSeconds < 120, "nothing from the server for 120 s:\n" + Server.Output);
                var packet = Connection.Read();
                if (packet == null && Connection.Closed()) Assert.Fail("connection closed: " + Connection.GetFailure() + " " + _disconnect + "\n" + Server.Output);
                if (packet != null) return Track(packet);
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

        private DataPacket Track(DataPacket packet) {
            if (packet.Kind == DataPacketKind.Disconnect) _disconnect = packet.Blob.GetString("error", "");
            if (packet.Kind == DataPacketKind.CreateEntity) Entities[packet.Blob.GetLong("id")] = BlobAllocator.Blob(true);
            if (packet.Kind == DataPacketKind.DeleteEntity) Entities.Remove(packet.Blob.GetLong("id"));
            Blob entity;
            if ((packet.Kind == DataPacketKind.CreateEntity || packet.Kind == DataPacketKind.UpdateEntity) && Entities.TryGetValue(packet.Blob.GetLong("id"), out entity))
                packet.ApplyData(entity);
            if (packet.Kind == DataPacketKind.UpdateTile) Tiles[packet.Blob.FetchBlob("position").GetVector3I()] = (uint)packet.Blob.GetLong("tile");
            return packet;
        }

        /// <summary>Subscribes to the chunks holding the tiles, as ClientWorldManager does, and waits for their ChunkData (or ChunkDenied, for one subscribed before); then their entities come as CreateEntity/UpdateEntity and tile changes as UpdateTile (Tiles).</summary>
        public void Subscribe(params Vector3I[] tiles) {
            var wanted = new HashSet<Vector3I>(tiles.Select(tile => new Dornenor.Tiles.ChunkKey(tile).Vector3I()));
            foreach (var key in wanted) {
                var root = BlobAllocator.Blob(true);
                root.FetchBlob("chunk").SetVector3I(key);
                Connection.Write(Packet(DataPacketKind.ChunkSubscribe, root));
                Blob.Deallocate(ref root);
            }
            while (wanted.Count > 0) {
                var packet = Next();
                // A chunk subscribed before is denied (ClientServerChunkManager.SubscribeChunk): its data came then.
                if (packet.Kind == DataPacketKind.ChunkData || packet.Kind == DataPacketKind.ChunkDenied) wanted.Remove(packet.Blob.FetchBlob("chunk").GetVector3I());
                packet.Recycle();
            }
        }

        /// <summary>This client's player entity as the server last sent it.</summary>
        public Blob Player { get { return Entities[PlayerId]; } }

        /// <summary>The item blob (kind, code or tile, quantity) in an inventory slot of this player, as EntityInventoryItems.Store writes it; null when empty.</summary>
        public Blob Item(int slot) {
            Blob item;
            var found = Player.FetchBlob("inventory").FetchBlob("items").FetchBlob(IntegerStrings.ToString(slot / 10)).TryGetBlob(IntegerStrings.ToString(slot % 10), out item);
            return found && item.FetchBlob("item").GetLong("quantity", 0) > 0 ? item.FetchBlob("item") : null;
        }

        /// <summary>Reads (and tracks) packets until the condition holds; fails after 60 s.</summary>
        public void Until(Func<bool> done, string what = "condition") {
            var watch = Stopwatch.StartNew();
            while (!done()) {
                Assert.True(watch.Elapsed.TotalSeconds < 60, "no " + what + " within 60 s:\n" + Server.Output);
                Next().Recycle();
            }
        }

        /// <summary>A typed line, as ChatController sends it.</summary>
        public void Send(string line) {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("message", line);
            Connection.Write(Packet(DataPacketKind.ConsoleMessage, blob));
            Blob.Deallocate(ref blob);
        }

        /// <summary>The answer as ChatController.ReceiveConsoleResponse reads it: the key, then its parameters (server.* broadcasts skipped).</summary>
        public string[] Command(string line) {
            Send(line);
            while (true) {
                var packet = NextOf(DataPacketKind.ConsoleResponse);
                var parameters = packet.Blob.GetBlob("responseParams");
                var answer = new string[1 + parameters.GetLong("count", 0)];
                answer[0] = packet.Blob.GetString("response");
                for (var i = 1; i < answer.Length; i++) answer[i] = parameters.GetBlob(IntegerStrings.ToString(i - 1)).GetString("param");
                packet.Recycle();
                if (!answer[0].StartsWith("server.")) return answer;
            }
        }

        /// <summary>
        /// One avatar step as ClientMainLoop sends it: the forces and the extended actions go through
        /// a real EntityController (HandleControllerUpdate, Update), then AvatarController.BuildChangesStream's
        /// layout: the extended actions, then the state AvatarController.Store writes (full the first time).
        /// The physics part echoes the player's position and revision as last received.
        /// </summary>
        public void Avatar(params Blob[] actions) {
            var input = new MemoryStream();
            for (var a = 0; a < Forces.Length; a++) {
                input.WriteByte((byte)a);
                input.WriteFloat(Forces[a]);
            }
            foreach (var action in actions) {
                input.WriteByte(254);
                action.WriteFull(input);
            }
            input.Seek(0, SeekOrigin.Begin);
            var step = new Timestep(1 + _clock.ElapsedTicks * Timestep.UnitsPerSecond / Stopwatch.Frequency);
            _controller.HandleControllerUpdate(step, input);
            _controller.Update(step);
            var physics = Player.FetchBlob("physics");
            _avatar.SetLong("version", 1);
            _avatar.SetBool("important", _controller.ImportantChange);
            var state = _avatar.FetchBlob("physics");
            state.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            state.SetBool("standing", false);
            state.FetchBlob("position").SetVector3D(physics.FetchBlob("position").GetVector3D());
            state.SetLong("revision", physics.GetLong("revision", 0));
            state.SetTimestep("timestep", step);
            var controller = _avatar.FetchBlob("controller");
            var revision = controller.GetLong("revision", 0);
            _controller.Store(controller);
            // The server stores an applied controller state under the next revision, which this
            // client's own counter would reach next and be ignored with; so a changed state goes
            // out numbered past both the sent and the server's revision.
            if (controller.GetLong("revision", 0) != revision)
                controller.SetLong("revision", Math.Max(revision, Player.FetchBlob("controller").GetLong("revision", 0)) + 2);
            _avatar.FetchBlob("tileCursor").SetVector3I(Cursor);
            _avatar.FetchBlob("tileCursorAdjacent").SetVector3I(Adjacent);
            _avatar.FetchBlob("tileCursorHitPoint").SetVector3D(Cursor.ToTileCenterVector3D());
            _avatar.SetBool("lookingAtTile", LookingAtTile);
            _avatar.SetBool("lookingAtEntity", LookingAtEntity);
            _avatar.SetBool("swimming", false);
            _avatar.SetBool("mapMode", false);
            _avatar.SetLong("entityCursor", EntityCursor);
            if (LookingAtDockedItem == null) new ItemStack().Store(_avatar.FetchBlob("lookingAtDockedItem")); else _avatar.FetchBlob("lookingAtDockedItem").AssignFrom(LookingAtDockedItem);
            _avatar.SetLong("lookingAtDockedItemCount", LookingAtDockedItemCount);
            foreach (var site in new[] { "dockedItemDockSite", "nearestFreeSite", "nearestSitSite", "nearestSite", "selectedReactionCode" }) _avatar.SetString(site, Docking.ContainsKey(site) ? Docking[site] : "");
            _avatar.SetLong("placementVariant", 0);
            _avatar.SetLong("placementRotation", 0);
            _avatar.SetLong("inventorySlot", Slot);
            _avatar.SetLong("inventorySlotRevision", Player.FetchBlob("logic").GetLong("activeInventorySlotRevision", 0));
            var data = new MemoryStream();
            _controller.WriteExtendedActions(data);
            _controller.ClearExtendedCommands();
            if (_avatarSent) _avatar.Write(data); else _avatar.WriteFull(data);
            _avatarSent = true;
            _avatar.ResetUpdated();
            data.Seek(0, SeekOrigin.Begin);
            Connection.Write(Packet(DataPacketKind.AvatarUpdate, data));
        }

        /// <summary>
        /// Presses the axis (Main: use the held item, Alt: interact) until the server shows it down, then
        /// releases it until the server shows it up. Each change takes two steps as on the real client:
        /// the edge (click flag), then the held state.
        /// </summary>
        public void Click(ControlAxis axis = ControlAxis.Main) {
            if (!_avatarSent) Avatar();
            var frame = Stopwatch.StartNew();
            // The chosen slot first, so the press acts with the item held there.
            Until(() => {
                if (frame.ElapsedMilliseconds > 50) { Avatar(); frame.Restart(); }
                return Player.FetchBlob("inventory").GetLong("index", -1) == Slot;
            }, "slot " + Slot);
            foreach (var force in new[] { 1f, 0f }) {
                Forces[(int)axis] = force;
                Avatar();
                var step = Stopwatch.StartNew();
                // Further steps go out while waiting, as the real client sends one per step.
                Until(() => {
                    if (step.ElapsedMilliseconds > 50) { Avatar(); step.Restart(); }
                    return Player.FetchBlob("controller").FetchBlob(ControlAxisHelper.AsString(axis)).GetBool("down", false) == force > 0;
                }, axis + " " + force);
            }
        }

        /// <summary>The tile holding the player's feet, as /position answers.</summary>
        public Vector3I Feet() {
            var parts = Command("/position")[1].Trim('{', '}').Split(',').Select(p => double.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new Vector3I((int)Math.Floor(parts[0]), (int)Math.Floor(parts[1]), (int)Math.Floor(parts[2]));
        }

        /// <summary>/tileAt's answer (key, tile code, ...) once the chunk is loaded; fails after 30 s.</summary>
        public string[] TileReply(Vector3I at) {
            var watch = Stopwatch.StartNew();
            while (true) {
                var reply = Command(string.Format("/tileAt {0},{1},{2}", at.X, at.Y, at.Z));
                if (reply[0].StartsWith("commands.tileAt.success")) return reply;
                Assert.True(reply[0] == "commands.tileAt.notFound" && watch.Elapsed.TotalSeconds < 30, string.Join(" ", reply) + " at " + at);
            }
        }

        public string TileAt(Vector3I at) { return TileReply(at)[1]; }

        /// <summary>The top solid tile beside the feet, (dx, dz) away.</summary>
        public Vector3I Ground(int dx, int dz = 0) {
            var at = Feet() + new Vector3I(dx, 3, dz);
            while (TileAt(at) == "dornenor.tile.Sky") at -= new Vector3I(0, 1, 0);
            return at;
        }

        /// <summary>Aims at a tile's top face, as PlayerFacade hands the tile cursor on.</summary>
        public void Aim(Vector3I at) {
            Cursor = at;
            Adjacent = at + new Vector3I(0, 1, 0);
            LookingAtTile = true;
            LookingAtEntity = false;
        }

        /// <summary>The first slot whose item has this code, kind, or (as its kind writes them) tile, plant or recipe; -1: none.</summary>
        public int SlotOf(string value) {
            for (var slot = 0; slot < 40; slot++)
                if (Holds(Item(slot), value)) return slot;
            return -1;
        }

        /// <summary>
        /// Whether the item blob has this code, kind, or the tile, plant or recipe of a kind that writes one (Item.Store
        /// writes code and kind; a placer or pet totem adds its tile, a seed its plant, a recipe its recipe). A slot's
        /// blob keeps the keys of the item it held before, so another kind's key does not count.
        /// </summary>
        public static bool Holds(Blob item, string value) {
            if (item == null) return false;
            var kind = item.GetString("kind", "");
            var key = kind == "dornenor.item.Placer" || kind == "dornenor.item.PetTotem" ? "tile" : kind == "dornenor.item.Seed" ? "plant" : kind == "dornenor.item.Recipe" ? "recipe" : "code";
            return item.GetString("code", "") == value || kind == value || item.GetString(key, "") == value;
        }

        /// <summary>Reads packets until the condition holds, sending an avatar step every 50 ms as the client sends one each frame; fails after 60 s.</summary>
        public void Step(Func<bool> done, string what) {
            var step = Stopwatch.StartNew();
            Avatar();
            Until(() => {
                if (step.ElapsedMilliseconds > 50) { Avatar(); step.Restart(); }
                return done();
            }, what);
        }

        /// <summary>Holds the axis down (with the chosen slot active first) until the condition holds, stepping as the client does; then lets go until the server shows it up.</summary>
        public void Hold(ControlAxis axis, Func<bool> done, string what) {
            Step(() => Player.FetchBlob("inventory").GetLong("index", -1) == Slot, "slot " + Slot);
            Forces[(int)axis] = 1;
            try {
                Step(done, what);
            } finally {
                Forces[(int)axis] = 0;
            }
            Step(() => !Player.FetchBlob("controller").FetchBlob(ControlAxisHelper.AsString(axis)).GetBool("down", false), axis + " released");
        }

        /// <summary>Whether the player's notifications hold one with this code.</summary>
        public bool Notified(string code) {
            var notifications = Player.FetchBlob("logic").FetchBlob("notifications");
            for (var i = 0; i < notifications.GetLong("count", 0); i++)
                if (notifications.FetchBlob(IntegerStrings.ToString(i)).GetString("code", "") == code) return true;
            return false;
        }

        /// <summary>Waits until the player runs no action (a tool's end animation restarts on a press).</summary>
        public void Idle() {
            Until(() => Player.FetchBlob("logic").FetchBlob("actions").GetLong("count", 0) == 0, "player idle");
        }

        /// <summary>Places a tile from a /spawntile placer on top of the ground tile (Main on it); returns where it went.</summary>
        public Vector3I Place(string tile, Vector3I ground) {
            Assert.Equal("commands.spawnTile.success", Command("/spawntile " + tile)[0]);
            Until(() => SlotOf(tile) >= 0, tile);
            Slot = SlotOf(tile);
            Aim(ground);
            Idle();
            Click(ControlAxis.Main);
            Until(() => SlotOf(tile) < 0, tile + " placed");
            Idle();
            return ground + new Vector3I(0, 1, 0);
        }

        /// <summary>As the night transition screen sends when it closes: the player wakes from the faint.</summary>
        public void Wake() {
            var wake = BlobAllocator.Blob(true);
            wake.SetString("action", "requestFaint");
            wake.SetBool("faint", false);
            Avatar(wake);
        }

        /// <summary>A world seed whose spawn has dry land on every side (a random one may start the player in the sea).</summary>
        public const string DryLand = "--seed=1";

        /// <summary>A client on a new server, with cheats enabled.</summary>
        public static JoinedClient WithCheats(string serverArguments = "") {
            var client = new JoinedClient(serverArguments);
            try {
                Assert.Equal("commands.enablecheats.success", client.Command("/enablecheats")[0]);
            } catch {
                client.Dispose();
                throw;
            }
            return client;
        }

        public void Dispose() {
            Connection.Dispose();
            if (!_guest) Server.Dispose();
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
