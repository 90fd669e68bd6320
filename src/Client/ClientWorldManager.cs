/*
 * Keeps the client's cache of world chunks received from the server, tracking each chunk key
 * through a ChunkEntry. An entry's status moves from None to Pending when a fetch, hint or tile
 * update asks for it, to Requested when SendRequestPackets sends a subscribe packet, and to Ready
 * when ReceiveChunkData stores the deserialized chunk. Each periodic sweep in Update turns Ready
 * entries Stale and removes entries that are still Stale, queuing an unsubscribe for each, so any
 * lookup that touches an entry between sweeps keeps it alive. Server tile updates and
 * lighting-worker results are both written into new chunk revisions, followed by bumping
 * neighbouring chunks. The maps, queues and entry pool live in a ClientWorldContext taken from an
 * allocator in the constructor and returned, cleared, on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Runtime.CompilerServices;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Draw;
using Dornenor.Lighting;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Client
{
    /// <summary>
    /// Holds the collections a ClientWorldManager works on, so they can be reused across manager
    /// instances through Allocator.ClientWorldContextAllocator; the manager copies these references
    /// into its own fields at construction.
    /// </summary>
    internal class ClientWorldContext
    {
        /// <summary>
        /// Map from chunk key to its entry, created with an initial capacity of 32768 * 4 = 131072.
        /// </summary>
        internal readonly ChunkKeyMap<ClientWorldManager.ChunkEntry> _chunks =
            new ChunkKeyMap<ClientWorldManager.ChunkEntry>(32768 * 4);
        internal readonly ChunkRequestQueue _pendingRequestsQueue =
            new ChunkRequestQueue(true);
        internal readonly Queue<ChunkKey> _removedChunksQueue =
            new Queue<ChunkKey>();
        internal readonly Lyst<ChunkKey> _staleKeysScratch =
            new Lyst<ChunkKey>();
        /// <summary>
        /// Recycled ChunkEntry objects; AllocateEntry pops from here and ReleaseEntry pushes back.
        /// </summary>
        internal readonly Lyst<ClientWorldManager.ChunkEntry> _entryPool =
            new Lyst<ClientWorldManager.ChunkEntry>();

        public ClientWorldContext()
        {
            // Pre-fills the pool with 32000 entries, so AllocateEntry does not construct new ones
            // until these run out.
            for (var i = 0; i < 32000; i++)
                _entryPool.Add(new ClientWorldManager.ChunkEntry());
        }

        /// <summary>
        /// Empties the map and queues for reuse but leaves _entryPool filled, so entries returned
        /// during Dispose stay available to the next manager that takes this context.
        /// </summary>
        public void Clear()
        {
            _chunks.Clear();
            _pendingRequestsQueue.Clear();
            if (_removedChunksQueue.Count > 0)
                _removedChunksQueue.Clear();
            _staleKeysScratch.Clear();
        }
    }

    internal sealed class ClientWorldManager : WorldManager
    {
        /// <summary>
        /// Set by Configure; until then Update returns at once.
        /// </summary>
        private bool _configured;
        private RateLimiter _requestOutstandingLimiter;
        private RateLimiter _requestRateLimiter;
        private RateLimiter _packetRateLimiter;
        /// <summary>
        /// Timestep at or after which Update runs the next stale sweep.
        /// </summary>
        private Timestep _staleChunkCleanupDeadline;

        private ChunkKeyMap<ChunkEntry> _chunks;
        private ChunkRequestQueue _pendingRequestsQueue;
        private Queue<ChunkKey> _removedChunksQueue;
        private Lyst<ChunkKey> _staleKeysScratch;
        private Lyst<ChunkEntry> _entryPool;

        private ClientWorldContext _storage;

        public ClientWorldManager()
        {
            var storage = Allocator.ClientWorldContextAllocator.Allocate();
            _storage = storage;

            _chunks = storage._chunks;
            _pendingRequestsQueue = storage._pendingRequestsQueue;
            _removedChunksQueue = storage._removedChunksQueue;
            _staleKeysScratch = storage._staleKeysScratch;
            _entryPool = storage._entryPool;
        }

        /// <summary>
        /// Pops a recycled entry when the pool has one, otherwise builds a new one; either way the
        /// caller stores it in _chunks itself.
        /// </summary>
        private ChunkEntry AllocateEntry()
        {
            if (_entryPool.Count > 0) return _entryPool.Pop();

            return new ChunkEntry();
        }

        /// <summary>
        /// Drops the entry's chunk reference under the ClientWorldManager tag and resets the status
        /// to None before returning the entry to the pool. Callers remove the key from _chunks
        /// first, except Dispose, which releases every entry while iterating.
        /// </summary>
        private void ReleaseEntry(ref ChunkEntry chunkEntry)
        {
            if (chunkEntry.Chunk != null) Chunk.Release(ref chunkEntry.Chunk, CT.ClientWorldManager);

            chunkEntry.Status = EntryStatus.None;

            _entryPool.Add(chunkEntry);
        }

        /// <summary>
        /// Returns the cached chunk with an extra reference taken, which the caller must release,
        /// and queues a request when the entry is None. A missing entry is created, so even a
        /// failed fetch leaves a Pending entry that the next SendRequestPackets call turns into a
        /// subscribe packet. Returns false while the chunk has not arrived.
        /// </summary>
        public override bool FetchChunk(ChunkKey key, bool synchronousWait, bool synchronousWaitDontThrow,
            ChunkFetchKind kind, EntityId entityId, out Chunk chunk)
        {
            if (synchronousWait)
                throw new Exception("Cannot wait synchonously on the client.");

            ChunkEntry chunkEntry;
            if (!_chunks.TryGetValue(key, out chunkEntry))
            {
                chunkEntry = AllocateEntry();
                _chunks[key] = chunkEntry;
            }

            if (chunkEntry.Status == EntryStatus.None)
            {
                _pendingRequestsQueue.RequestChunk(key, kind, entityId);
                chunkEntry.Status = EntryStatus.Pending;
            }

            // Touching a Stale entry makes it Ready again, which keeps it from being removed by
            // the next sweep in Update.
            if (chunkEntry.Status == EntryStatus.Stale)
                chunkEntry.Status = EntryStatus.Ready;

            chunk = chunkEntry.Chunk;

            if (chunk != null) chunk.Acquire(CT.Unknown);

            return chunk != null;
        }

        /// <summary>
        /// Same lookup-or-create step as the fetch methods, without changing status; callers decide
        /// whether to queue a request.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        private ChunkEntry FetchChunkEntry(ChunkKey key)
        {
            ChunkEntry entry;
            if (!_chunks.TryGetValue(key, out entry))
            {
                entry = AllocateEntry();
                _chunks[key] = entry;
            }
            return entry;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        private bool TryFetchChunkEntry(ChunkKey key, out ChunkEntry entry)
        {
            return _chunks.TryGetValue(key, out entry);
        }

        /// <summary>
        /// Returns every entry and its chunk to the pool, then hands the cleared context back to
        /// the allocator; the fields are nulled so this manager no longer reaches the shared
        /// collections. Calling with disposing false throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var elem in _chunks)
                {
                    var chunk = elem.Value;
                    ReleaseEntry(ref chunk);
                }

                _chunks = null;
                _pendingRequestsQueue = null;
                _removedChunksQueue = null;
                _staleKeysScratch = null;
                _entryPool = null;
                _storage.Clear();
                Allocator.ClientWorldContextAllocator.Release(ref _storage);
            }
            else throw new Exception();
        }

        public override void SetChunk(Chunk chunk)
        {
            throw new NotSupportedException();
        }

        public override void DropChunks(DroppedChunkRegion region)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Walks every chunk key in the region from NearKey to FarKey, stepping 8 on each axis as
        /// chunk keys are spaced. Only Ready and Stale entries are removed and queued for
        /// unsubscribe; Pending and Requested entries stay, so their outstanding request can still
        /// complete.
        /// </summary>
        public override void HandleChunkDrops(DroppedChunkRegion region)
        {
            for (var cy = region.NearKey.Y; cy <= region.FarKey.Y; cy += 8)
                for (var cz = region.NearKey.Z; cz <= region.FarKey.Z; cz += 8)
                    for (var cx = region.NearKey.X; cx <= region.FarKey.X; cx += 8)
                    {
                        var key = new ChunkKey(cx, cy, cz);
                        ChunkEntry chunkEntry;
                        if (!TryFetchChunkEntry(key, out chunkEntry))
                            continue;

                        if (chunkEntry.Status == EntryStatus.Ready || chunkEntry.Status == EntryStatus.Stale)
                        {
                            ChunkEntry r;
                            if (_chunks.TryGetValue(key, out r))
                            {
                                _chunks.Remove(key);
                                ReleaseEntry(ref r);
                            }

                            // Queued keys are sent as unsubscribe packets by SendRequestPackets,
                            // as far as the packet limiter allows each call.
                            _removedChunksQueue.Enqueue(key);
                        }
                    }
        }

        /// <summary>
        /// Applies a single tile change from the server. When the chunk is not Ready the change is
        /// not applied here, though a request is queued if the entry was None.
        /// </summary>
        public override void HandleTileUpdate(Vector3I position, ChunkTile tile)
        {
            var key = new ChunkKey(position);

            var chunkEntry = FetchChunkEntry(key);
            if (chunkEntry.Status == EntryStatus.None)
            {
                _pendingRequestsQueue.RequestChunk(key, ChunkFetchKind.ClientWorldManager, EntityId.NullEntityId);
                chunkEntry.Status = EntryStatus.Pending;
            }

            if (chunkEntry.Status == EntryStatus.Stale)
                chunkEntry.Status = EntryStatus.Ready;

            if (chunkEntry.Status == EntryStatus.Ready)
            {
                var oldTile = chunkEntry.Chunk.Read(position);
                if (oldTile != tile)
                {
                    // The current chunk is locked, so the change goes into a new revision.
                    // QuickRelight runs before the swap below, so it reads the old tile and the
                    // old lighting around position.
                    var newChunk = chunkEntry.Chunk.MakeNewRevision(CT.ClientWorldManager);
                    var lighting = QuickRelight(position, tile);
                    newChunk.Write(position, tile, lighting.A, lighting.B);
                    newChunk.Lock();

                    // Releases the manager's reference to the previous revision before the field
                    // is overwritten with the new one.
                    Chunk.Release(ref chunkEntry.Chunk, CT.ClientWorldManager);
                    chunkEntry.Chunk = newChunk;

                    // Tiles on a chunk face, edge or corner also touch adjacent chunks, which
                    // BumpTileNeighbours bumps along with this one.
                    BumpTileNeighbours(key, position);

                    var oldConfig = GameContext.TileMapping[oldTile.TileId].V;
                    var newConfig = GameContext.TileMapping[tile.TileId].V;

                    // Only changes that SignificantTileChange reports are sent to the lighting
                    // worker for a full relight; others keep the quick estimate.
                    if (newConfig.SignificantTileChange(oldConfig))
                    {
                        GameContext.LightingWorker.Notify(key);
                    }
                }
            }
        }

        /// <summary>
        /// Fills each active, still-empty slot of fetches with the cached chunk or a null holder,
        /// queuing requests for entries that are None. All new requests in one call share a single
        /// unique queue taken on first need. References are acquired only when the fetch does not
        /// declare a known lifetime.
        /// </summary>
        public override void FetchChunks(ChunkFetch fetches, bool synchronousWait, bool synchronousWaitDontThrow,
            ChunkFetchKind kind, EntityId entityId)
        {
            if (synchronousWait)
                throw new Exception("Cannot wait synchronously on the client.");

            var count = fetches.Count;
            var chunks = fetches.Chunks;
            var keys = fetches.Keys;
            var actives = fetches.Actives;

            fetches.KnownLifetime = fetches.RequestWithKnownLifetime;
            var acquire = !fetches.KnownLifetime;

            // Lazily obtained
            ChunkKeyUniqueQueue pendingQueueRequest = null;

            for (var i = 0; i < count; i++)
            {
                var key = keys[i];
                ChunkEntry chunkEntry;
                var found = _chunks.TryGetValue(key, out chunkEntry);

                // Stale entries are refreshed before the active and already-filled checks, so
                // every key in the batch counts as used even if it is skipped.
                if (found && chunkEntry.Status == EntryStatus.Stale)
                    chunkEntry.Status = EntryStatus.Ready;

                if (!actives[i])
                    continue;

                if (chunks[i].V != null)
                    continue;

                if (!found)
                {
                    chunkEntry = AllocateEntry();
                    _chunks[key] = chunkEntry;
                }

                if (chunkEntry.Status == EntryStatus.None)
                {
                    if (pendingQueueRequest == null)
                        pendingQueueRequest = _pendingRequestsQueue.RequestChunkKeyUniqueQueue(kind, entityId);

                    pendingQueueRequest.Enqueue(key);
                    chunkEntry.Status = EntryStatus.Pending;
                }

                if (chunkEntry.Chunk != null)
                    if (acquire)
                        chunkEntry.Chunk.Acquire(CT.UnknownChunkFetch);

                // A null chunk here means the entry is still Pending or Requested; the slot stays
                // empty for the caller to check.
                chunks[i] = new ChunkHolder(chunkEntry.Chunk);
            }
        }

        /// <summary>
        /// All-or-nothing variant: every key is looked up and requested as needed, but chunks are
        /// acquired only when all slots hold one. If any slot is null every slot is cleared and
        /// false is returned; for example with three keys where the second is still Requested, all
        /// three slots end up null and nothing is acquired.
        /// </summary>
        public override bool FetchChunksFully(ChunkFetch fetches, bool synchronousWait, bool synchronousWaitDontThrow,
            ChunkFetchKind kind, EntityId entityId)
        {
            if (synchronousWait)
                throw new Exception("Cannot wait synchonously on the client.");

            var count = fetches.Count;
            var chunks = fetches.Chunks;
            var keys = fetches.Keys;

            ChunkKeyUniqueQueue pendingQueueRequest = null;

            for (var i = 0; i < count; i++)
            {
                var key = keys[i];

                ChunkEntry chunkEntry;
                var found = _chunks.TryGetValue(key, out chunkEntry);

                if (found && chunkEntry.Status == EntryStatus.Stale)
                    chunkEntry.Status = EntryStatus.Ready;

                if (!found)
                {
                    chunkEntry = AllocateEntry();
                    _chunks[key] = chunkEntry;
                }

                if (chunkEntry.Status == EntryStatus.None)
                {
                    if (pendingQueueRequest == null)
                        pendingQueueRequest = _pendingRequestsQueue.RequestChunkKeyUniqueQueue(kind, entityId);

                    pendingQueueRequest.Enqueue(key);
                    chunkEntry.Status = EntryStatus.Pending;
                }

                chunks[i].V = chunkEntry.Chunk;
            }

            for (var i = 0; i < count; i++)
                if (chunks[i].V == null)
                {
                    for (var j = 0; j < count; j++)
                        chunks[j].V = null;
                    return false;
                }

            // Each chunk is acquired once here; the caller releases them, as Update does with
            // ReleaseChunks.
            for (var i = 0; i < count; i++)
                chunks[i].V.Acquire(CT.UnknownChunkFetch);

            return true;
        }

        /// <summary>
        /// Makes sure each key has an entry and a queued request without returning chunks,
        /// refreshing Stale entries as a fetch would.
        /// </summary>
        public override void HintChunks(ChunkKey[] chunks, int count, ChunkFetchKind kind, EntityId entityId)
        {
            // Lazily obtained
            ChunkKeyUniqueQueue pendingQueueRequest = null;

            for (var i = 0; i < count; i++)
            {
                var key = chunks[i];

                ChunkEntry chunkEntry;
                if (!_chunks.TryGetValue(key, out chunkEntry))
                {
                    chunkEntry = AllocateEntry();
                    _chunks[key] = chunkEntry;
                }

                if (chunkEntry.Status == EntryStatus.None)
                {
                    if (pendingQueueRequest == null)
                        pendingQueueRequest = _pendingRequestsQueue.RequestChunkKeyUniqueQueue(kind, entityId);

                    pendingQueueRequest.Enqueue(key);

                    chunkEntry.Status = EntryStatus.Pending;
                }

                if (chunkEntry.Status == EntryStatus.Stale)
                    chunkEntry.Status = EntryStatus.Ready;
            }
        }

        /// <summary>
        /// Returns whether an entry already existed for the key, not whether its chunk has arrived;
        /// a new entry is created and requested on the spot.
        /// </summary>
        public override bool HintChunk(ChunkKey chunk, ChunkFetchKind kind, EntityId entityId)
        {
            var found = true;
            ChunkEntry chunkEntry;
            if (!_chunks.TryGetValue(chunk, out chunkEntry))
            {
                chunkEntry = AllocateEntry();
                _chunks[chunk] = chunkEntry;
                found = false;
            }

            if (chunkEntry.Status == EntryStatus.None)
            {
                // Each call asks the pending queue for a unique queue and enqueues the single key
                // into it directly.
                _pendingRequestsQueue.RequestChunkKeyUniqueQueue(kind, entityId).Enqueue(chunk);
                chunkEntry.Status = EntryStatus.Pending;
            }

            if (chunkEntry.Status == EntryStatus.Stale)
                chunkEntry.Status = EntryStatus.Ready;

            return found;
        }

        public override bool HintChunk27(ChunkKey chunk, ChunkFetchKind kind, EntityId entityId)
        {
            throw new NotSupportedException();
        }

        public override void RegisterWorldGenIdleEvent(Event idleEvent)
        {
            throw new NotSupportedException();
        }

        public override void SetNightTransitionMode(bool nightTransitionActive)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds an offset range per axis that includes -1 or +1 only when the neighbouring tile
        /// on that side lies outside the chunk for key. The loops then visit the chunk holding each
        /// of those tiles, the own chunk at offset zero included, and bump every Ready one. An
        /// interior tile bumps only its own chunk; a tile in a chunk corner covers 2 x 2 x 2 = 8
        /// chunks.
        /// </summary>
        private void BumpTileNeighbours(ChunkKey key, Vector3I position)
        {
            // The M flags test the +1 side and the P flags the -1 side, as the loop bounds below
            // use them.
            var hasMXNeigbour = !key.Contains(position.X + 1, position.Y, position.Z);
            var hasMYNeigbour = !key.Contains(position.X, position.Y + 1, position.Z);
            var hasMZNeigbour = !key.Contains(position.X, position.Y, position.Z + 1);
            var hasPXNeigbour = !key.Contains(position.X - 1, position.Y, position.Z);
            var hasPYNeigbour = !key.Contains(position.X, position.Y - 1, position.Z);
            var hasPZNeigbour = !key.Contains(position.X, position.Y, position.Z - 1);

            for (var vx = hasPXNeigbour ? -1 : 0; vx <= (hasMXNeigbour ? 1 : 0); vx++)
                for (var vy = hasPYNeigbour ? -1 : 0; vy <= (hasMYNeigbour ? 1 : 0); vy++)
                    for (var vz = hasPZNeigbour ? -1 : 0; vz <= (hasMZNeigbour ? 1 : 0); vz++)
                    {
                        var target = new ChunkKey(position.X + vx, position.Y + vy, position.Z + vz);
                        ChunkEntry entry;
                        if (!_chunks.TryGetValue(target, out entry))
                            continue;
                        // Visiting counts as use, so a Stale neighbour becomes Ready before the
                        // bump.
                        if (entry.Status == EntryStatus.Stale)
                            entry.Status = EntryStatus.Ready;
                        if (entry.Status == EntryStatus.Ready)
                            entry.Chunk.BumpIt();
                    }
        }

        /// <summary>
        /// Bumps the 26 chunks around position, stepping 8 per axis to reach the adjacent chunk
        /// keys and skipping the centre; only entries that are Ready, or Stale and refreshed here,
        /// are bumped.
        /// </summary>
        private void BumpChunkNeighbours(ChunkKey position)
        {
            for (var vx = -1; vx <= 1; vx++)
                for (var vy = -1; vy <= 1; vy++)
                    for (var vz = -1; vz <= 1; vz++)
                    {
                        if (vx == 0 && vy == 0 && vz == 0)
                            continue;
                        var target = new ChunkKey(position.X + vx * 8, position.Y + vy * 8, position.Z + vz * 8);
                        ChunkEntry entry;
                        if (!_chunks.TryGetValue(target, out entry))
                            continue;
                        if (entry.Status == EntryStatus.Stale)
                            entry.Status = EntryStatus.Ready;
                        if (entry.Status == EntryStatus.Ready)
                            entry.Chunk.BumpIt();
                    }
        }

        /// <summary>
        /// Per-frame work: refill the rate limiters, run the stale sweep when its deadline passes,
        /// serve the lighting worker's wish list, and take in its finished chunks.
        /// </summary>
        public void Update(Timestep step)
        {
            if (!_configured) return;

            _requestRateLimiter.Update(step);
            _requestOutstandingLimiter.Update(step);
            _packetRateLimiter.Update(step);

            // Two-phase sweep: Ready entries become Stale and entries already Stale are removed.
            // An entry untouched by any fetch, hint or bump between two sweeps is therefore
            // dropped and unsubscribed.
            if (step >= _staleChunkCleanupDeadline)
            {
                _staleChunkCleanupDeadline = step + Constants.StaleChunkCleanupInterval;

                foreach (var elem in _chunks)
                {
                    if (elem.Value.Status == EntryStatus.Stale)
                    {
                        // Collect
                        _staleKeysScratch.Add(elem.Key);
                    }
                    else if (elem.Value.Status == EntryStatus.Ready)
                    {
                        // Make stale
                        elem.Value.Status = EntryStatus.Stale;
                    }
                }

                // Removal happens after the scan because _chunks cannot be modified while the
                // foreach above enumerates it.
                foreach (var key in _staleKeysScratch)
                {
                    ChunkEntry r;
                    if (_chunks.TryGetValue(key, out r))
                    {
                        _chunks.Remove(key);
                        ReleaseEntry(ref r);
                    }

                    _removedChunksQueue.Enqueue(key);
                }
                _staleKeysScratch.Clear();
            }

            var worker = GameContext.LightingWorker;

            ChunkFetch wishFetch;
            // The wish list is served only when FetchChunksFully finds every chunk; otherwise the
            // missing ones stay requested and the worker is asked again next Update. After
            // FlushBatch the references taken by FetchChunksFully are released.
            if (worker.PeekWishList(out wishFetch))
                if (FetchChunksFully(wishFetch, false, false, ChunkFetchKind.ClientLightingWorker, EntityId.NullEntityId))
                {
                    worker.FlushBatch();
                    wishFetch.ReleaseChunks();
                }

            var updatedKey = ChunkKey.Invalid;
            // Updates are peeked and consumed only when the target chunk is Ready; the first one
            // that is not stops the loop and stays in the worker for a later Update, after its
            // chunk is requested if needed.
            while (worker.PeekUpdate(out updatedKey))
            {
                // update
                var clientChunkEntry = FetchChunkEntry(updatedKey);
                if (clientChunkEntry.Status == EntryStatus.None)
                {
                    _pendingRequestsQueue.RequestChunk(updatedKey, ChunkFetchKind.ClientLightingWorker, EntityId.NullEntityId);
                    clientChunkEntry.Status = EntryStatus.Pending;
                }

                if (clientChunkEntry.Status == EntryStatus.Stale)
                    clientChunkEntry.Status = EntryStatus.Ready;

                if (clientChunkEntry.Status != EntryStatus.Ready)
                    break;

                var chunkFromWorker = worker.ConsumeUpdate();
                var clientChunk = clientChunkEntry.Chunk.MakeNewRevision(CT.ClientWorldManager);

                // If the worker computed lighting for the same tiles, its lighting replaces the
                // stored one; otherwise the tiles changed since the worker read them and
                // MaxLighting combines the two instead.
                if (chunkFromWorker.MatchTiles(clientChunkEntry.Chunk))
                {
                    clientChunk.SetLighting(chunkFromWorker);
                }
                else
                {
                    clientChunk.MaxLighting(chunkFromWorker);
                }

                clientChunk.Lock();

                Chunk.Release(ref clientChunkEntry.Chunk, CT.ClientWorldManager);
                clientChunkEntry.Chunk = clientChunk;
                BumpChunkNeighbours(updatedKey);
            }
        }

        /// <summary>
        /// Drains pending unsubscribes, then subscribe requests, then transient requests.
        /// Unsubscribes cost only the packet limiter; a subscribe needs all three limiters, and
        /// Check runs on each before any Use, so a blocked request consumes nothing and stays at
        /// the head of the queue.
        /// </summary>
        public void SendRequestPackets(Timestep step, DataConnection connection)
        {
            ChunkKey key;

            while (_removedChunksQueue.Count > 0)
            {
                if (!_packetRateLimiter.Use())
                    break;

                key = _removedChunksQueue.Dequeue();
                var root = BlobAllocator.Blob(true);
                root.FetchBlob("chunk").SetVector3I(key.Vector3I());
                var packet = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ChunkUnsubscribe, root,
                    (Blob) null, true);
                Blob.Deallocate(ref root);
                connection.Write(packet);
            }

            while (_pendingRequestsQueue.Peek(out key))
            {
                if (!_packetRateLimiter.Check() || !_requestRateLimiter.Check() || !_requestOutstandingLimiter.Check())
                    break;

                _pendingRequestsQueue.Remove(key);
                _packetRateLimiter.Use();
                _requestRateLimiter.Use();
                _requestOutstandingLimiter.Use();

                var chunkEntry = FetchChunkEntry(key);
                // Every key in the pending queue must belong to a Pending entry; any other state
                // throws.
                if (chunkEntry.Status != EntryStatus.Pending)
                    throw new Exception();

                // Requested marks the chunk as in flight; ReceiveChunkData expects this state and
                // refunds the outstanding limiter used here.
                chunkEntry.Status = EntryStatus.Requested;

                var root = BlobAllocator.Blob(true);
                root.FetchBlob("chunk").SetVector3I(key.Vector3I());
                var packet = Allocator.DataPacketAllocator.Allocate()
                    .Initialize(DataPacketKind.ChunkSubscribe, root, (Blob) null, true);
                Blob.Deallocate(ref root);
                connection.Write(packet);
            }

            // Transient requests are dropped without sending anything; their entries go back to
            // None, so a later fetch or hint queues them again. Under a debugger any other state
            // throws.
            while (_pendingRequestsQueue.PeekTransientRequests(out key))
            {
                _pendingRequestsQueue.Remove(key);
                var chunkEntry = FetchChunkEntry(key);

                if (chunkEntry.Status == EntryStatus.Pending)
                    chunkEntry.Status = EntryStatus.None;
                else if (Debugger.IsAttached)
                    throw new Exception("Unexpected _pendingRequestsQueue entry state: " + key + ":" +
                                        chunkEntry.Status);
            }
        }

        /// <summary>
        /// Stores a subscribed chunk: the entry becomes Ready and any previous chunk is released
        /// before the deserialized one, locked, replaces it.
        /// </summary>
        public void ReceiveChunkData(DataPacket packet)
        {
            var key = new ChunkKey(packet.Blob.FetchBlob("chunk").GetVector3I());
            var chunkEntry = FetchChunkEntry(key);
            if (Debugger.IsAttached)
                if (chunkEntry.Status != EntryStatus.Requested)
                    throw new Exception();

            chunkEntry.Status = EntryStatus.Ready;
            if (chunkEntry.Chunk != null)
                Chunk.Release(ref chunkEntry.Chunk, CT.ClientWorldManager);
            chunkEntry.Chunk = Chunk.Deserialize(key, packet.DataStream);
            chunkEntry.Chunk.Lock();
            // The Acquire here is matched by the Release of the local copy below, so the net count
            // is the one Deserialize returned; the release goes through the copy, so the entry
            // field keeps its chunk.
            chunkEntry.Chunk.Acquire(CT.ClientWorldManager);

            var chunk = chunkEntry.Chunk;
            Chunk.Release(ref chunk, CT.Unknown);

            // Rewinds the stream so later readers of the same packet start from the beginning.
            packet.DataStream.Seek(0, SeekOrigin.Begin);

            // One outstanding request has completed, freeing room for another subscribe.
            _requestOutstandingLimiter.Refund();
        }

        /// <summary>
        /// Frees the outstanding-request slot, then throws and catches an exception so the logged
        /// exception carries a stack trace; only under a debugger does it propagate.
        /// </summary>
        public void ReceiveChunkDenied(DataPacket packet)
        {
            _requestOutstandingLimiter.Refund();

            try
            {
                throw new Exception("Chunk request was denied by server, this should never happen");
            }
            catch (Exception x)
            {
                Logger.LogException(x);
                if (Debugger.IsAttached) throw;
            }
        }

        /// <summary>
        /// Builds the three limiters from sub-blobs of config and enables Update.
        /// </summary>
        public void Configure(Blob config)
        {
            _requestRateLimiter = new RateLimiter(config.GetBlob("chunkRequestRateLimiter"));
            _requestOutstandingLimiter = new RateLimiter(config.GetBlob("requestOutstandingLimiter"));
            _packetRateLimiter = new RateLimiter(config.GetBlob("packetRateLimiter"));
            _configured = true;
        }

        /// <summary>
        /// Reads through FetchChunk, so reading an uncached tile also queues a request for its
        /// chunk; the reference taken is released before returning.
        /// </summary>
        private bool ReadTile(Vector3I position, out Tile result)
        {
            result = new Tile();
            var key = new ChunkKey(position);
            Chunk chunk;
            if (!FetchChunk(key, false, false, ChunkFetchKind.ClientQuickRelight, EntityId.NullEntityId, out chunk))
                return false;
            var chunkTile = chunk.ReadTile(position);
            Chunk.Release(ref chunk, CT.Unknown);
            result = new Tile(chunkTile, GameContext.TileMapping[chunkTile.TileId].V);
            return true;
        }

        private bool ReadLighting(Vector3I position, out TileLight tileLight, out TileLight tileEmissive)
        {
            tileLight = new TileLight();
            tileEmissive = new TileLight();
            var key = new ChunkKey(position);
            Chunk chunk;
            if (!FetchChunk(key, false, false, ChunkFetchKind.ClientQuickRelight, EntityId.NullEntityId, out chunk))
                return false;
            var result = chunk.TryReadLighting(position, out tileLight, out tileEmissive);
            Chunk.Release(ref chunk, CT.Unknown);
            return result;
        }

        /// <summary>
        /// Raises each channel of newLight and newEmissive to the value stored at position; the
        /// read is skipped when both are already White, and a position whose chunk is not cached
        /// leaves them unchanged.
        /// </summary>
        private void ReadMaxLighting(Vector3I position, ref TileLight newLight, ref TileLight newEmissive)
        {
            if (newLight == TileLight.White && newEmissive == TileLight.White)
                return;

            TileLight light, emissive;
            if (!ReadLighting(position, out light, out emissive))
                return;

            newLight.Lighting = ColorMath.Max(newLight.Lighting, light.Lighting);
            newEmissive.Lighting = ColorMath.Max(newEmissive.Lighting, emissive.Lighting);
        }

        /// <summary>
        /// Estimates the light for a new tile at position from the current chunk contents, before
        /// the new tile is written. A solid new tile, or a non-emitting tile replacing a non-solid
        /// one, keeps the light already stored there. Otherwise the estimate is the per-channel
        /// maximum of the six face neighbours, with sunlight raised to at least (75, 75, 75, 255).
        /// </summary>
        private Pair<TileLight, TileLight> QuickRelight(Vector3I position, ChunkTile tile)
        {
            TileLight sunLight, emissiveLight;
            if (!ReadLighting(position, out sunLight, out emissiveLight))
                return new Pair<TileLight, TileLight>(TileLight.White, TileLight.Zero);

            if (GameContext.TileMapping[tile.TileId].V.Solid)
                return new Pair<TileLight, TileLight>(sunLight, emissiveLight);

            Tile sampleBack;
            // ReadLighting just succeeded for the same chunk, so ReadTile failing here is treated
            // as an error.
            if (!ReadTile(position, out sampleBack))
                throw new Exception();

            var emitter = GameContext.TileMapping[tile.TileId].V.LightEmitter;

            // sampleBack is the tile being replaced, since the new one has not been written yet.
            if (!sampleBack.Configuration.Solid && !emitter)
                return new Pair<TileLight, TileLight>(sunLight, emissiveLight);

            var resultSunlight = sunLight;
            var resultEmissivlight = emissiveLight;

            ReadMaxLighting(position + new Vector3I(0, 1, 0), ref resultSunlight, ref resultEmissivlight);
            ReadMaxLighting(position + new Vector3I(0, -1, 0), ref resultSunlight, ref resultEmissivlight);
            ReadMaxLighting(position + new Vector3I(1, 0, 0), ref resultSunlight, ref resultEmissivlight);
            ReadMaxLighting(position + new Vector3I(-1, 0, 0), ref resultSunlight, ref resultEmissivlight);
            ReadMaxLighting(position + new Vector3I(0, 0, 1), ref resultSunlight, ref resultEmissivlight);
            ReadMaxLighting(position + new Vector3I(0, 0, -1), ref resultSunlight, ref resultEmissivlight);

            var seed = new RootedColor(75, 75, 75, 255);
            resultSunlight.Lighting = ColorMath.Max(seed, resultSunlight.Lighting);

            // An emitter keeps at least its own precalculated colour; for other tiles the gathered
            // emissive is cut by a quarter per channel, for example 200 - (200 >> 2) = 150.
            if (emitter)
                resultEmissivlight.Lighting = ColorMath.Max(
                    GameContext.TileMapping[tile.TileId].V.EmissiveColorPreCalced, resultEmissivlight.Lighting);
            else
            {
                resultEmissivlight.Lighting.R -= (byte) (resultEmissivlight.Lighting.R >> 2);
                resultEmissivlight.Lighting.G -= (byte) (resultEmissivlight.Lighting.G >> 2);
                resultEmissivlight.Lighting.B -= (byte) (resultEmissivlight.Lighting.B >> 2);
                resultEmissivlight.Lighting.A -= (byte) (resultEmissivlight.Lighting.A >> 2);
            }

            return new Pair<TileLight, TileLight>(resultSunlight, resultEmissivlight);
        }

        /// <summary>
        /// A class, so status changes made through an entry obtained from _chunks update the stored
        /// entry without writing it back.
        /// </summary>
        public sealed class ChunkEntry
        {
            public Chunk Chunk;

            public EntryStatus Status;

            public ChunkEntry()
            {
                Chunk = null;
                Status = EntryStatus.None;
            }
        }

        /// <summary>
        /// Only Ready entries are read or written; Stale entries are first turned back to Ready by
        /// whichever method touches them.
        /// </summary>
        internal enum EntryStatus
        {
            None, // Entry holds no chunk
            Pending, // A request is queued
            Requested, // The request has been sent to the server
            Ready, // This chunk is ready to be used
            Stale, // Not used since the last cleanup
            Invalid
        }
    }
}
