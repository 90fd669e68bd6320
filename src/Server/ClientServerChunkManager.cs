/*
 * Tracks which chunks one client connection has subscribed to and streams their data to it under a
 * rate limit. SubscribeChunk records a Pending entry, queues the key and hints the world manager.
 * Update later fetches queued chunks, sends them and marks their entries Active. Only Active
 * chunks receive tile updates or count for EntityWithinSubscribedChunks. Unsubscribing drops the
 * entry at once, and a key that is still queued is then answered with a ChunkDenied packet.
 */
namespace Dornenor.Server {
    using System.Collections.Generic;
    using Data;
    using Logic;
    using Plukit.Base;
    using Trace;

    public sealed class ClientServerChunkManager {
        /// <summary>
        /// Pending means queued but not yet sent; Active means the chunk data has been sent to the
        /// client.
        /// </summary>
        private enum EntryMode {
            Pending,
            Active
        }

        private sealed class Entry {
            public EntryMode Mode;
        }

        private readonly RateLimiter _chunkSendRateLimiter;

        private readonly ClientServerConnection _connection;
        private readonly Collections.ChunkKeyMap<Entry> _chunks = new Collections.ChunkKeyMap<Entry>();
        private readonly Queue<Tiles.ChunkKey> _requestQueue = new Queue<Tiles.ChunkKey>();
        /// <summary>
        /// Entries removed by UnsubscribeChunk are pooled here and reused by SubscribeChunk.
        /// </summary>
        private readonly Queue<Entry> _freeList = new Queue<Entry>(); 

        private readonly ServerMainLoop _server;

        public ClientServerChunkManager(ServerMainLoop server, ClientServerConnection connection, Blob config) {
            _server = server;
            _connection = connection;
            _chunkSendRateLimiter = new RateLimiter(config.FetchBlob("world").FetchBlob("chunkSendRateLimiter"));
        }

        public bool EntityWithinSubscribedChunks(Entity entity) {
            Entry entry;
            return _chunks.TryGetValue(entity.Physics.PositionChunkKey, out entry) && entry.Mode == EntryMode.Active;
        }

        public bool SubscribeChunk(Tiles.ChunkKey key, Logic.ChunkFetchKind kind, EntityId entityId) {
            // Invalid is reserved as the end-of-pass marker in Update's queue, so it cannot be
            // subscribed.
            if (key == Tiles.ChunkKey.Invalid) throw new System.Exception("Invalid ChunkKey");
            // A duplicate subscription returns false and adds nothing to the queue.
            if (_chunks.ContainsKey(key)) return false;
            _requestQueue.Enqueue(key);
            Entry entry;
            if (_freeList.Count > 0) entry = _freeList.Dequeue();
            else entry = new Entry();
            entry.Mode = EntryMode.Pending;
            _chunks.Add(key, entry);
            _server.WorldManager.HintChunk(key, kind, entityId);
            return true;
        }

        public bool UnsubscribeChunk(Tiles.ChunkKey key) {
            Entry entry;
            if (!_chunks.TryGetValue(key, out entry)) return false;
            // The key stays in the request queue; Update sends ChunkDenied when it reaches that
            // key.
            _freeList.Enqueue(entry);
            _chunks.Remove(key);
            return true;
        }

        public void Update(Timestep timestep) {
            using (TraceScope scope = new TraceScope(TraceKeys.ClientServerChunkManager_Update)) {
                _chunkSendRateLimiter.Update(timestep);
                // Marks the end of this pass, so keys re-queued behind it wait for the next
                // Update.
                _requestQueue.Enqueue(Tiles.ChunkKey.Invalid);

                bool finished = false;
                while (true) {
                    Tiles.ChunkKey key = _requestQueue.Dequeue();
                    if (key == Tiles.ChunkKey.Invalid) {
                        finished = true;
                        break;
                    }

                    if (!_chunks.ContainsKey(key)) {
                        Blob header = BlobAllocator.Blob(true);
                        Plukit.Base.BlobExtensions.SetVector3I(header.FetchBlob("chunk"), key.Vector3I());
                        _connection.SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(
                            DataPacketKind.ChunkDenied, header, (Blob)null, true));
                        Blob.Deallocate(ref header);
                        continue;
                    }

                    // When the limiter refuses, the key goes to the back and the pass stops; the
                    // loop after this one restores the queue order.
                    if (!_chunkSendRateLimiter.Use()) {
                        _requestQueue.Enqueue(key);
                        break;
                    }

                    Tiles.Chunk chunk;
                    // A chunk that is not available yet is retried on the next pass, and the
                    // limiter use is refunded because nothing was sent.
                    if (!_server.WorldManager.FetchChunk(key, false, false, ChunkFetchKind.PlayerChunkFetch, _connection.ConnectionEntityId, out chunk)) {
                        _requestQueue.Enqueue(key);
                        _chunkSendRateLimiter.Refund();
                        continue;
                    }

                    Blob info = BlobAllocator.Blob(true);
                    Plukit.Base.BlobExtensions.SetVector3I(info.FetchBlob("chunk"), chunk.Key.Vector3I());
                    _connection.SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(
                        DataPacketKind.ChunkData, info, chunk.Serialize(), true));

                    // The entry still exists here because the subscription check above passed
                    // earlier in this same pass.
                    Entry entry = _chunks[chunk.Key];
                    entry.Mode = EntryMode.Active;

                    Blob.Deallocate(ref info);
                    Tiles.Chunk.Release(ref chunk, Tiles.CT.Unknown);
                }

                // Rotates the remaining keys up to the marker, keeping their order and removing
                // the marker. Example: with queue A, B, C, marker, A is sent and B is refused and
                // re-queued, giving C, marker, B; rotating moves C behind B and drops the marker,
                // leaving B, C.
                if (!finished) {
                    while (true) {
                        Tiles.ChunkKey key = _requestQueue.Dequeue();
                        if (key == Tiles.ChunkKey.Invalid) {
                            break;
                        }
                        _requestQueue.Enqueue(key);
                    }
                }
            }
        }
        
        public void SendTileUpdate(Timestep step, Vector3I key, Tiles.ChunkTile tile) {
            Tiles.ChunkKey chunkKey = new Tiles.ChunkKey(key);
            Entry entry;
            // Tile updates go only to chunks the client has already received, never to Pending
            // ones.
            if (!_chunks.TryGetValue(chunkKey, out entry) || entry.Mode != EntryMode.Active) return;

            Blob data = BlobAllocator.Blob(true);
            Plukit.Base.BlobExtensions.SetVector3I(data.FetchBlob("position"), key);
            data.SetLong("tile", tile.Data);
            _connection.SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(
                DataPacketKind.UpdateTile, data, (Blob)null, true));
            Blob.Deallocate(ref data);
        }

        public void SendDropChunks(Timestep step, Tiles.ChunkKey nearKey, Tiles.ChunkKey farKey) {
            // The subscription map is not touched here; only the near and far keys are sent.
            Blob data = BlobAllocator.Blob(true);
            Plukit.Base.BlobExtensions.SetVector3I(data.FetchBlob("near"), nearKey.Vector3I());
            Plukit.Base.BlobExtensions.SetVector3I(data.FetchBlob("far"), farKey.Vector3I());
            _connection.SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(
                DataPacketKind.DropChunks, data, (Blob)null, true));
            Blob.Deallocate(ref data);
        }
    }
}
