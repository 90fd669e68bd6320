/*
 * Holds the server side of one client connection: its owned resources, its state machine and its
 * per-tick work. _mode advances Pre, Handshaking, Authenticated, Connected, Disconnected, or goes
 * to Invalid after a failed handshake, and most handlers check it first. Each tick reads a bounded
 * number of packets into the server loop. It then applies queued avatar updates or moves the LOD
 * view and chunk tracking to the player. Outgoing traffic goes through SendPacket, which also
 * records the controlled entity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Plukit.Base;
using Dornenor.Auth;
using Dornenor.Collections;
using Dornenor.Data;
using Dornenor.EntityStorage;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.Server
{
    public sealed partial class ClientServerConnection
    {
        private readonly ClientServerChunkManager _chunkManager;
        private DataConnection _connection;

        private LodViewController _lodViewController;

        private readonly ServerMainLoop _server;
        private GameServerAuth _serverAuth;

        /// <summary>
        /// Starts at Pre and is advanced by the handshake handlers, HandleHello and
        /// ProcessDisconnect.
        /// </summary>
        private ClientMode _mode = ClientMode.Pre;
        /// <summary>
        /// Caches the last _connection.Closed() result read in ProcessPackets; Closed() returns
        /// this value.
        /// </summary>
        private bool _closed;
        private Components _components = new Components();
        /// <summary>
        /// Reset by Prepare at the start of each ProcessPackets pass and checked before every read,
        /// so a single pass cannot read without bound.
        /// </summary>
        private readonly LoopLimiter _processPacketLimit = new LoopLimiter(5, int.MaxValue);


        private readonly Queue<DataPacket> _avatarUpdatePacketQueue = new Queue<DataPacket>();
        /// <summary>
        /// Holds pairs of resource hash (A) and bundle (B) waiting for SendRequestedResources.
        /// </summary>
        private readonly Queue<Pair<string, string>> _resourceRequests = new Queue<Pair<string, string>>();

        /// <summary>
        /// Set by SendPacket whenever a SetControlledEntity packet goes out. Avatar updates are
        /// applied to this entity, and it counts as in view regardless of subscribed chunks.
        /// </summary>
        private EntityId _controlledEntityId;
        public EntityId ConnectionEntityId;
        public PublicCredentials Credentials;
        public ClientViewport ClientViewport { get; private set; }
        public bool P2pConnection;
        private bool _disposed;
        /// <summary>
        /// Pooled blob allocated in the constructor, filled by PrepareAvatarStateUpdate on each
        /// Update and deallocated on disposal.
        /// </summary>
        private Blob _avatarState;
        private ActiveChunkTracker _activeChunks;
        public ClientServerConnection(ServerMainLoop server, DataConnection connection, Blob clientSettings, bool p2pConnection)
        {
            // Only the connection is checked; the members below are built from the server and held
            // until Dispose.
            if (connection == null) throw new ArgumentNullException("connection");

            _server = server;
            _connection = connection;
            P2pConnection = p2pConnection;
            ClientViewport = new ServerClientViewport(this);
            _chunkManager = new ClientServerChunkManager(server, this, clientSettings);
            _serverAuth = new GameServerAuth();
            _lodViewController = new LodViewController(this, server.LodServer);

            _avatarState = BlobAllocator.Blob(false);
            _activeChunks = new ActiveChunkTracker(_server.WorldManager);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        internal void Update(Timestep timestep)
        {
            // Update and MasterUpdate share ProcessPackets. Any exception in either is logged and
            // closes the connection through ErrorAndClose instead of propagating.
            if (_disposed) throw new ObjectDisposedException("ClientServerConnection");
            try
            {
                ProcessPackets();
                if (!_controlledEntityId.IsNull())
                {
                    // Avatar updates are applied only once the controlled entity is known; until
                    // then, queued packets wait.
                    _server.PrepareAvatarStateUpdate(_controlledEntityId, _avatarState);
                    while (_avatarUpdatePacketQueue.Count > 0)
                    {
                        var packet = _avatarUpdatePacketQueue.Dequeue();
                        _server.HandleAvatarStateUpdate(_controlledEntityId, _avatarState, packet);
                        packet.Recycle();
                        // An update marked important ends the drain for this tick, so at most one
                        // important update is applied per Update and the remaining packets wait.
                        if (_avatarState.GetBool("important", false))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception exceptionOrApplicationCrash)
            {
                Logger.LogCriticalException("Exception handling network packet.", exceptionOrApplicationCrash);
                ErrorAndClose("Exception while handling packet: " + exceptionOrApplicationCrash.Message);
            }
        }

        public void MasterUpdate(Timestep timestep)
        {
            if (_disposed) throw new ObjectDisposedException("ClientServerConnection");
            try
            {
                ProcessPackets();
                // No position or chunk work runs before the client reaches Connected.
                if(IsFullyConnected()) { 
                    if (!ConnectionEntityId.IsNull()) {
                        Logic.Entity entity;
                        if (_server.TryGetEntity(ConnectionEntityId, out entity)) {
                            var playerEntityLogic = entity.Logic as PlayerEntityLogic;
                            // An entity whose logic is not PlayerEntityLogic raises an exception;
                            // the catch below logs it and closes the connection.
                            if (playerEntityLogic == null) throw new Exception("Connected to non player entity.");
                            // The LOD view follows the tripod position, while chunk tracking
                            // follows the physics position.
                            _lodViewController.SetPosition(playerEntityLogic.GetTripodPosition());
                            _activeChunks.UpdatePlayerPosition(entity.Physics.Position, _server.Facade(), ConnectionEntityId);
                        }
                    }
                _chunkManager.Update(timestep);
                _lodViewController.Update(timestep);
                }
            }
            catch (Exception exceptionOrApplicationCrash)
            {
                Logger.LogCriticalException("Exception int ClientServerConnection.MasterUpdate.", exceptionOrApplicationCrash);
                ErrorAndClose("Exception int ClientServerConnection.MasterUpdate: " + exceptionOrApplicationCrash.Message);
            }
        }

        private void ProcessPackets() {
            using (new Trace.TraceScope(Trace.TraceKeys.ClientServerChunkManager_ProcessPackets)) {
                // Queued resource sends run before reading, so replies to earlier requests go out
                // even when no new packets arrive.
                _processPacketLimit.Prepare();

                SendRequestedResources();
            
                while (true) {
                    // Re-read on every iteration; once it reports closed, the loop stops and the
                    // disconnect is processed after it.
                    _closed = _connection.Closed();
                    if (_closed) {
                        break;
                    }
                    try {
                        if(!_processPacketLimit.Check()) {
                            break;
                        }

                        var packet = _connection.Read();
                        if (packet == null) break;
                        var recycle = _server.ProcessPacket(this, packet);
                        // When the server returns false for a packet, the packet is recycled here.
                        if (!recycle) packet.Recycle();
                    } catch (Exception exception) {
                        // A packet that throws is logged and reported through ServerFail, and the
                        // loop continues.
                        Logger.LogException(exception);
                        _connection.ServerFail(exception);
                    }
                }
                // ProcessDisconnect does nothing unless the mode is Connected, so its work runs at
                // most once.
                if (_closed) ProcessDisconnect(_server.ClockNow());
            }
        }

        internal bool Closed()
        {
            return _closed;
        }

        internal void SendPacket(DataPacket packet)
        {
            if (packet == null) throw new ArgumentNullException("packet");
            if (_disposed) throw new ObjectDisposedException("ClientServerConnection");
            // Watching outgoing SetControlledEntity packets is how the connection learns which
            // entity its avatar updates apply to.
            if (packet.Kind == DataPacketKind.SetControlledEntity)
            {
                _controlledEntityId = new EntityId(packet.Blob.GetLong("id"));
            }
            _connection.Write(packet);
        }



        internal bool HandleHello(Blob blob, string password, int playerCount, int playerLimit) {
            if (_mode != ClientMode.Authenticated) {
                throw new InvalidOperationException("Incorrect state for this packet");
            }

            // A limit of zero or less means no cap. With a limit of 10, a count of 11 is refused
            // and a count of 10 is not.
            if(playerLimit > 0 && playerCount > playerLimit) {
                SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ServerFull));
                return false;
            }
            // A null server password skips this check; a client that sends no password is compared
            // as an empty string.
            if (password != null) {
                if (blob.GetString("password", "") != password) {
                    SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.BadPassword));
                    return false;
                }
            }
            // Versions are compared ignoring case, and the rejection reply carries both the
            // server's and the client's version.
            if (!string.Equals(blob.GetString("gameVersion", ""), Properties.ContentRootVersion, StringComparison.OrdinalIgnoreCase)) {
                Logger.WriteLine("Client attempted to join with version \"" + blob.GetString("gameVersion", "") + "\" against \"" + Properties.ContentRootVersion + "\"! Is the server out of date?");
                var responseBlob = BlobAllocator.Blob(true);
                responseBlob.SetString("serverGameVersion", Properties.ContentRootVersion);
                responseBlob.SetString("clientGameVersion", blob.GetString("gameVersion", "before 1.1.33"));
                SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.BadGameVersion, responseBlob));
                Blob.Deallocate(ref responseBlob);
                return false;
            }

        // A client on a different bundle is told which bundle to activate and is rejected. Every
        // rejection above returns false and leaves _mode at Authenticated.
        if(blob.GetString("bundle", "") != GameContext.AssetBundleManager.ActiveBundleHash()) {
				var responseBlob = BlobAllocator.Blob(true);
				responseBlob.SetString("bundle", GameContext.AssetBundleManager.ActiveBundleHash() );
				SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ActivateBundle, responseBlob));
				Blob.Deallocate(ref responseBlob);
				return false;
			}
			// Connected is set before the configuration and HelloClient are sent. A controlled
			// entity that is already known then gets an avatar update with no packet.
			_mode = ClientMode.Connected;
			SendConfigureClient();
			SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.HelloClient));
			if(_controlledEntityId != EntityId.NullEntityId) _server.HandleAvatarStateUpdate(_controlledEntityId, _avatarState, null);
			return true;
		}

		private void SendConfigureClient() {
			var blob = BlobAllocator.Blob(true);
			// The client configuration is the server's clientSettings section plus the tile
			// mapping nested under tileMapping; the pooled mapping blob is released once merged.
			blob.MergeFrom(_server.Config.FetchBlob("clientSettings"));
			var tileMapping = GameContext.TileDatabase.TileMappingConfig();
			blob.FetchBlob("tileMapping").MergeFrom(tileMapping);
			Blob.Deallocate(ref tileMapping);
			var bufferStream = new MemoryStream();
			blob.WriteFull(bufferStream);
			bufferStream.Seek(0, SeekOrigin.Begin);
			// The output is sized to LZ4's worst-case length for the serialized config, and
			// sizeBlob carries the uncompressed length.
			var outputStream = Allocator.MemoryStreamAllocator.Allocate(LZ4Net.LZ4Codec.MaximumOutputLength((int) bufferStream.Length));

			var sizeBlob = Plukit.Base.BlobAllocator.Blob(true);
			sizeBlob.SetLong("size", bufferStream.Length);
            var encodingContext = Allocator.LZ4EncodeContextAllocator.Allocate();
            Compression.Compress(encodingContext, bufferStream, outputStream);
			outputStream.Seek(0, SeekOrigin.Begin);
			Allocator.MemoryStreamAllocator.CompactMemoryStream(ref outputStream);
			
			SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ConfigureClient, sizeBlob, outputStream, true));
			Allocator.LZ4EncodeContextAllocator.Release(ref encodingContext);
            Blob.Deallocate(ref blob);
			Blob.Deallocate(ref sizeBlob);
		}

		public void ProcessDisconnect(Timestep now) {
			// Only a connected client produces a disconnect, and switching to Disconnected first
			// makes later calls return here.
			if (_mode != ClientMode.Connected) {
				return;
			}
			_mode = ClientMode.Disconnected;
			// A synthesized Disconnect packet goes through the normal server packet path and is
			// recycled here if the server returns false.
			var packet = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.Disconnect);
			var recycled = _server.ProcessPacket(this, packet);
			if (!recycled) packet.Recycle();
		}
		
		public void ErrorAndClose(string error) {
			_connection.ServerFail(new Exception(error));
		}

		public void ErrorAndCloseTranslation(string errorKey) {
			_connection.ServerFail(new Translation.TranslateException(errorKey, null));
		}

		public void RequestLongTimeouts() {
			_connection.RequestLongTimeouts();
		}
		
        public Components GetComponents()
        {
            return _components;
        }

        private class HandshakeException : Exception
        {
            public HandshakeException(string text) : base(text)
            {
            }
        }

        internal sealed class ServerClientViewport : ClientViewport {
            private readonly ClientServerConnection _parent;

            public ServerClientViewport(ClientServerConnection clientServerConnection) {
                _parent = clientServerConnection;
            }

            public override void SendPacket(DataPacket packet) {
                _parent.SendPacket(packet);
            }

            /// <summary>
            /// An entity is visible when it has physics and is either the controlled entity or
            /// inside a chunk this client has subscribed to.
            /// </summary>
            public override bool EntityWithinView(Logic.Entity entity) {
                if (entity.Physics == null) return false;
                if (_parent._controlledEntityId != entity.Id && !_parent._chunkManager.EntityWithinSubscribedChunks(entity)) return false;
                return true;
            }

            public override void SendTileUpdate(Timestep step, Vector3I location, Tiles.ChunkTile tile) {
                _parent._chunkManager.SendTileUpdate(step, location, tile);
            }

            public override void SendDropChunks(Timestep step, Tiles.ChunkKey nearKey, Tiles.ChunkKey farKey) {
                _parent._chunkManager.SendDropChunks(step, nearKey, farKey);
            }

            /// <summary>
            /// Compares against ConnectionEntityId, not against the controlled entity recorded by
            /// SendPacket.
            /// </summary>
            public override bool IsControlledPlayerId(EntityId id) {
                return _parent.ConnectionEntityId == id;
            }

            public override void ErrorAndCloseConnection(string message) {
                _parent.ErrorAndClose(message);
            }

            public override Components GetComponents() {
                return _parent.GetComponents();
            }

            /// <summary>
            /// Returns true in every case, handing out ConnectionEntityId as it stands.
            /// </summary>
            public override bool TryGetPlayerId(out EntityId playerId) {
                playerId = _parent.ConnectionEntityId;
                return true;
            }
        }

		/// <summary>
		/// True only in Connected; MasterUpdate uses it to gate position and chunk work.
		/// </summary>
		public bool IsFullyConnected() {
			return _mode == ClientMode.Connected;
		}
	}
}
