/*
 * Serves chunk requests for the server world on a background worker thread and writes changed
 * chunks back to the chunk database on a second thread. The worker first looks for an existing
 * chunk; failing that, it loads it from the database or generates it level by level, then hands
 * finished chunks to the chunk cache used by callers. Chunks live in three holders: that chunk
 * cache, a worker chunk cache guarded by a reader-writer lock, and a map of chunks awaiting save
 * guarded by a monitor on this instance. Each holder keeps its own reference, taken with Acquire
 * and dropped with Release. Written chunks are queued by key, and the write thread drains the
 * urgent queue before the delayed one, flushing the databases periodically and when stopping. Both
 * threads start in the constructor; SuspendGeneration and ResumeGeneration stop and restart them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using Plukit.Base;
using Dornenor.ChunkDb;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.EntityStorage;
using Dornenor.Lighting;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.Trace;
using Dornenor.WorldGen;
using Dornenor.WorldGen.Structures;
using Vector3I = Plukit.Base.Vector3I;

namespace Dornenor.Server {
    public sealed class ServerWorldManager : WorldManager {
        private readonly LightingManager _lightingManager;
        /// <summary>
        /// Persistent chunk store; it is read by InnerGetChunk on the worker thread and written
        /// only by DatabaseWriteWorker.
        /// </summary>
        private readonly ChunkDatabase _database = new ChunkDatabase();
        private readonly WorldGenerator _worldGenerator;
        public readonly ChunkEntitiesManager ChunkEntitiesManager;
        /// <summary>
        /// Keys of chunks that have passed the reliable regeneration level but are not yet Lighted;
        /// they are written only when _saveRequests is empty.
        /// </summary>
        private readonly ChunkKeyUniqueQueue _delayedSaveRequests = new ChunkKeyUniqueQueue();
        /// <summary>
        /// Latest unsaved version of each chunk by key, holding one SWMSaveChunks reference per
        /// entry; guarded by lock(this).
        /// </summary>
        private readonly ChunkMap _saveChunks = Allocator.ChunkMapAllocator.Allocate();
        /// <summary>
        /// Keys whose chunks should be written as soon as possible: Lighted chunks from generation,
        /// chunks passed to SetChunk and zeroed chunks from DropChunks.
        /// </summary>
        private readonly ChunkKeyUniqueQueue _saveRequests = new ChunkKeyUniqueQueue();
        /// <summary>
        /// Chunks visible to generation and InnerGetChunk, holding one SWWorkerMChunkCache
        /// reference per entry; every read or write goes through _workerChunkCacheLock.
        /// </summary>
        private readonly ChunkMap _workerChunkCache = Allocator.ChunkMapAllocator.Allocate();
        private readonly RwLock _workerChunkCacheLock = new RwLock();
        /// <summary>
        /// Wakes the write thread; it starts signalled so the first wait returns at once, and it is
        /// reset only when both save queues are empty.
        /// </summary>
        private readonly ManualResetEvent _writeEvent = new ManualResetEvent(true);
        /// <summary>
        /// Events set by the worker after each pass that handled at least one request.
        /// </summary>
        private readonly List<Event> _idleEvents = new List<Event>();
        private ServerChunkCache _chunkCache = new ServerChunkCache();
        private Thread _databaseWriteWorker;
        private bool _stopping;
        private Thread _worker;

        /// <summary>
        /// The generators are created before Start, because the threads started there use them at
        /// once.
        /// </summary>
        public ServerWorldManager() {
            _lightingManager = new LightingManager();
            _worldGenerator = new WorldGenerator();
            ChunkEntitiesManager = new ChunkEntitiesManager();
            Start();
        }

        public void Initialise(string seed, float? worldSize, int? farmCount) {
            _worldGenerator.Initialise(this, seed, worldSize, farmCount);
        }

        public WorldGenInfo GetWorldGenInfo() {
            return _worldGenerator.WorldGenInfo;
        }

        public void QueryWorldGenVillageLocations(Lyst<Vector3I> locations) {
            _worldGenerator.QueryWorldGenVillageLocations(locations);
        }

        public void SparseQueryWorldGenMapData(Func<WorldGenConfiguration, WorldGenConfiguration.MapData, Vector3I, bool> findLocationFunc, Lyst<Vector3I> results, Vector3I resultOffset, int searchLimit) {
            _worldGenerator.SparseQueryWorldGenMapData(findLocationFunc, results, resultOffset, searchLimit);
        }

        public bool QueryWorldGenStructureData(string structure, out StructureTemplate template, out Vector3I location, out uint rotation) {
            return _worldGenerator.QueryWorldGenStructureData(structure, out template, out location, out rotation);
        }

        public override bool FetchChunk(ChunkKey key, bool synchronousWait, bool synchronousWaitDontThrow, ChunkFetchKind kind, EntityId entityId, out Chunk chunk) {
            return _chunkCache.FetchChunk(key, synchronousWait, synchronousWaitDontThrow, kind, entityId, out chunk);
        }

        /// <summary>
        /// Per-tick work on the calling thread: world generator update, chunk cache cleanup, then
        /// chunk entity update.
        /// </summary>
        public void Update(Timestep step, EntityUniverseFacade facade) {
            _worldGenerator.Update(facade);
            _chunkCache.Cleanup();
            ChunkEntitiesManager.Update(step, facade);
        }

        /// <summary>
        /// Rebuilds the worker cache only once it has grown past the pending saves by the
        /// threshold, dropping every chunk that is already in the database.
        /// </summary>
        private void CleanWorkerChunkCache() {
            _workerChunkCacheLock.EnterReadLock();

            int saveChunksCount;

            lock (this) {
                saveChunksCount = _saveChunks.Count;
            }

            // Example: with 40 chunks awaiting save, the cache is kept until it holds at least 40
            // plus the expiration threshold entries.
            if (_workerChunkCache.Count < saveChunksCount + Constants.ServerWorldWorkerChunkExpirationThreshold) {
                _workerChunkCacheLock.ExitReadLock();
                return;
            }

            _workerChunkCacheLock.ExitReadLock();

            // The read lock is released before the write lock is taken, so the counts may change
            // in between; the rebuild then proceeds regardless.
            _workerChunkCacheLock.EnterWriteLock();

            foreach (var entry in _workerChunkCache.Values()) {
                var chunk = entry;
                Chunk.Release(ref chunk, CT.SWWorkerMChunkCache);
            }

            _workerChunkCache.Clear();

            // Unsaved chunks are put back because InnerGetChunk falls back to the database on a
            // miss, which would return an older version than the one awaiting save.
            lock (this) {
                foreach (var chunk in _saveChunks.Values()) {
                    SetWorkerChunkCache(chunk);
                }
            }

            _workerChunkCacheLock.ExitWriteLock();
        }

        /// <summary>
        /// Resets the stop flag and signals the write event so that a restart after Stop runs fresh
        /// threads that do not exit at once.
        /// </summary>
        private void Start() {
            _stopping = false;
            _writeEvent.Set();

            _databaseWriteWorker = new Thread(DatabaseWriteWorker);
            _worker = new Thread(Worker);
            _worker.Name = "ServerWorldManager";

            _databaseWriteWorker.Start();
            _worker.Start();
        }

        /// <summary>
        /// The write event is set so the write thread wakes from its wait, sees the flag and
        /// performs its final flush.
        /// </summary>
        private void Stop() {
            _stopping = true;
            _writeEvent?.Set();
            ThreadHelper.Dispose(ref _databaseWriteWorker);
            ThreadHelper.Dispose(ref _worker);
        }

        /// <summary>
        /// The threads are stopped first, so the caches and maps are released with no worker still
        /// touching them; then the references each map holds are dropped.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                Stop();

                _workerChunkCacheLock.Dispose();

                foreach (var entry in _workerChunkCache.Values()) {
                    var chunk = entry;
                    Chunk.Release(ref chunk, CT.SWWorkerMChunkCache);
                }

                _workerChunkCache.Clear();

                foreach (var chunk in _saveChunks.Values()) {
                    var writable = chunk;
                    Chunk.Release(ref writable, CT.SWMSaveChunks);
                }

                _saveChunks.Clear();

                _writeEvent?.Dispose();
                _database?.Dispose();
                ChunkEntitiesManager?.Dispose();

                if (_chunkCache != null) {
                    _chunkCache.Dispose();
                    _chunkCache = null;
                }
            }
        }

        /// <summary>
        /// Publishes an externally built chunk to all three holders and queues it for an urgent
        /// write.
        /// </summary>
        public override void SetChunk(Chunk chunk) {
            chunk.Lock();
            // This reference becomes the one owned by _saveChunks; the worker cache takes its own
            // inside SetWorkerChunkCache.
            chunk.Acquire(CT.SWMSaveChunks);
            _chunkCache.SetChunk(chunk);

            _workerChunkCacheLock.EnterWriteLock();
            SetWorkerChunkCache(chunk);
            _workerChunkCacheLock.ExitWriteLock();

            // Any older pending version under the same key is replaced, and its reference
            // released, so at most one version per key awaits save.
            lock (this) {
                _saveChunks.TryGetValue(chunk.Key, out var prev);
                _saveChunks.Set(chunk);
                _saveRequests.Enqueue(chunk.Key);

                if (prev != null) {
                    Chunk.Release(ref prev, CT.SWMSaveChunks);
                }
            }
            // Signalled after the enqueue inside the lock, so the writer's empty-check-then-reset
            // cannot miss this request.
            _writeEvent.Set();
        }

        /// <summary>
        /// Replaces every chunk in the region with an all-zero chunk and queues each for writing,
        /// after dropping the region from the chunk cache.
        /// </summary>
        public override void DropChunks(DroppedChunkRegion region) {
            _chunkCache.DropChunks(region);

            // Keys step by 8 and the far bound is inclusive; for example, NearKey.X 0 and FarKey.X
            // 16 give x = 0, 8 and 16, which is three columns.
            for (var y = region.NearKey.Y; !(y > region.FarKey.Y); y += 8) {
                for (var z = region.NearKey.Z; !(z > region.FarKey.Z); z += 8) {
                    for (var x = region.NearKey.X; !(x > region.FarKey.X); x += 8) {
                        var key = new ChunkKey(x, y, z);
                        // The allocation reference is kept as the _saveChunks reference, so no
                        // extra Acquire is needed here, unlike in SetChunk.
                        var chunk = Allocator.AllocateChunk(key, CT.SWMSaveChunks);
                        chunk.MakeZero();

                        chunk.Lock();
                        _workerChunkCacheLock.EnterWriteLock();
                        SetWorkerChunkCache(chunk);
                        _workerChunkCacheLock.ExitWriteLock();

                        lock (this) {
                            _saveChunks.TryGetValue(chunk.Key, out var prev);
                            _saveChunks.Set(chunk);
                            _saveRequests.Enqueue(chunk.Key);

                            if (prev != null) {
                                Chunk.Release(ref prev, CT.SWMSaveChunks);
                            }
                        }
                    }
                }
            }
            _writeEvent.Set();
        }

        /// <summary>
        /// Dropped regions and tile updates are not accepted by this manager; calling these methods
        /// always throws.
        /// </summary>
        public override void HandleChunkDrops(DroppedChunkRegion region) {
            throw new NotSupportedException("ServerWorldManager.HandleChunkDrops");
        }

        public override void HandleTileUpdate(Vector3I position, ChunkTile tile) {
            throw new NotSupportedException("ServerWorldManager.HandleTileUpdate");
        }

        public override void FetchChunks(ChunkFetch fetches, bool synchronousWait, bool synchronousWaitDontThrow, ChunkFetchKind kind, EntityId entityId) {
            _chunkCache.FetchChunks(fetches, synchronousWait, synchronousWaitDontThrow, kind, entityId);
        }

        /// <summary>
        /// In the synchronous case the plain fetch is used and success is reported unconditionally;
        /// otherwise the cache decides whether every chunk was available.
        /// </summary>
        public override bool FetchChunksFully(ChunkFetch fetches, bool synchronousWait, bool synchronousWaitDontThrow, ChunkFetchKind kind, EntityId entityId) {
            if (synchronousWait) {
                _chunkCache.FetchChunks(fetches, synchronousWait, synchronousWaitDontThrow, kind, entityId);
                return true;
            }

            return _chunkCache.FetchChunksFully(fetches, kind, entityId);
        }

        public override void HintChunks(ChunkKey[] chunks, int count, ChunkFetchKind kind, EntityId entityId) {
            _chunkCache.HintChunks(chunks, count, kind, entityId);
        }

        public override bool HintChunk(ChunkKey key, ChunkFetchKind kind, EntityId entityId) {
            return _chunkCache.HintChunk(key, kind, entityId);
        }

        public override bool HintChunk27(ChunkKey key, ChunkFetchKind kind, EntityId entityId) {
            return _chunkCache.HintChunk27(key, kind, entityId);
        }

        /// <summary>
        /// Events added here are set by the worker after each pass that handled requests.
        /// </summary>
        public override void RegisterWorldGenIdleEvent(Event idleEvent) {
            _idleEvents.Add(idleEvent);
        }

        public override void SetNightTransitionMode(bool nightTransitionActive) {
            _chunkCache.SetNightTransitionMode(nightTransitionActive);
        }

        /// <summary>
        /// Write loop: each pass waits up to 100 ms, drains the queues one chunk at a time into the
        /// database and then flushes; on stop it flushes once more.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        private void DatabaseWriteWorker() {
            // Invariant culture keeps logged counts and any formatting the same regardless of
            // machine locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

            try {
                var shutdown = false;
                var databaseStopwatch = new Stopwatch();
                var databaseCleanStopwatch = new Stopwatch();
                databaseCleanStopwatch.Restart();

                while (!_stopping) {
                    _writeEvent.WaitOne(100);
                    // The flush timer restarts each pass, so the interval check below only fires
                    // during a drain that runs longer than the interval.
                    databaseStopwatch.Restart();

                    using (new TraceScope(TraceKeys.ServerWorldManager_DatabaseWriteWorker)) {
                        while (true) {
                            // shutdown starts false, so this branch runs once, on the first inner
                            // iteration after _stopping becomes true, logging the backlog and
                            // flushing.
                            if (shutdown != _stopping) {
                                shutdown = true;

                                lock (this) {
                                    Logger.WriteLine("Flushing pending writes to disk. Save requests pending: " + (_saveRequests.Count + _delayedSaveRequests.Count).ToString(CultureInfo.InvariantCulture));
                                }

                                _database.Flush();
                                ChunkEntitiesManager.FlushDatabase();
                                ServerContext.EntityBlobDatabase.Flush();
                            }

                            if (databaseStopwatch.ElapsedMilliseconds > Constants.DatabaseFlushIntervalMillis) {
                                databaseStopwatch.Restart();

                                if (shutdown) {
                                    lock (this) {
                                        Logger.WriteLine("Flushing pending writes to disk. Save requests pending: " + (_saveRequests.Count + _delayedSaveRequests.Count).ToString(CultureInfo.InvariantCulture));
                                    }
                                }

                                _database.Flush();
                                ChunkEntitiesManager.FlushDatabase();
                                ServerContext.EntityBlobDatabase.Flush();
                            }

                            // The cleaning timer is not restarted per pass, so cleanup runs about
                            // once per clean interval across passes.
                            if (databaseCleanStopwatch.ElapsedMilliseconds > Constants.DatabaseCleanIntervalMillis) {
                                databaseCleanStopwatch.Restart();
                                CleanWorkerChunkCache();
                            }

                            Chunk chunk;

                            lock (this) {
                                // Reset happens inside the same lock as the emptiness check;
                                // producers enqueue under this lock and set the event afterwards,
                                // so a new request always re-signals after this reset.
                                if (_saveRequests.Count == 0 && _delayedSaveRequests.Count == 0) {
                                    _writeEvent.Reset();
                                    break;
                                }

                                var target = ChunkKey.Invalid;

                                // Urgent keys win, and a dequeued urgent key is also dropped from
                                // the delayed queue so the same chunk is not written twice.
                                if (_saveRequests.Count > 0) {
                                    target = _saveRequests.Dequeue();
                                    _delayedSaveRequests.Remove(target);
                                } else {
                                    target = _delayedSaveRequests.Dequeue();
                                }

                                // Removing the entry transfers its SWMSaveChunks reference to this
                                // thread; a key with no entry yields null and is skipped.
                                chunk = _saveChunks.Remove(target);
                            }

                            if (chunk != null) {
                                // The store runs outside the lock so producers are not blocked
                                // during disk writes; a newer version arriving meanwhile is set
                                // and queued again.
                                _database.Store(chunk);
                                Chunk.Release(ref chunk, CT.SWMSaveChunks);
                            }
                        }

                        // After the queues are emptied, every database is flushed before the next
                        // wait.
                        _database?.Flush();
                        ChunkEntitiesManager?.FlushDatabase();

                        if (ServerContext.EntityBlobDatabase != null) {
                            ServerContext.EntityBlobDatabase.Flush();
                        }
                    }
                }

                // Reached only after the stop flag is seen; a last flush covers anything stored
                // since the previous one.
                Logger.WriteLine("Flushing pending writes to disk. Done saving pending chunk updates");

                _database?.Flush();
                ChunkEntitiesManager?.FlushDatabase();

                if (ServerContext.EntityBlobDatabase != null) {
                    ServerContext.EntityBlobDatabase.Flush();
                }
            } catch (Exception exception) {
                Logger.LogCriticalException("Dornenor.Server.ServerWorldManager.Worker exited with exception", exception);
            }
        }

        /// <summary>
        /// Generation loop: waits up to one second for requests, processes each queued key in turn
        /// and then sets the idle events.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        private void Worker() {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

            try {
                var group = new WaitHandleGroup();
                group.AddHandle(_chunkCache._requestEvent.WaitHandle);
                group.AddReplacementSlot();
                // One facade per worker thread carries the scratch key list, level context and set
                // of changed chunks between requests.
                var chunkFacade = new ChunkFacade(this);

                while (!_stopping) {
                    _chunkCache.WaitForEvent(1000);
                    var processedChunks = false;

                    while (true) {
                        var request = ChunkKey.Invalid;

                        // The request is only peeked; it stays queued until DequeRequest below,
                        // after processing.
                        if (!_chunkCache.PeekDequeRequest(out request)) {
                            break;
                        }

                        processedChunks = true;

                        // Out-of-bounds keys are logged and skipped; failures inside processing
                        // are logged so one bad chunk does not end the thread.
                        if (request.WithinBounds()) {
                            try {
                                ProcessRequest(request, chunkFacade);
                            } catch (Exception exception) {
                                Logger.LogCriticalException("ServerWorldManager.Worker failed to process chunk request: " + request, exception);
                            }
                        }
                        else {
                            Logger.WriteLine("Skipped invalid chunk request: " + request);
                        }

                        // Dequeued in every case, including failure and skip, so the loop moves on
                        // instead of peeking the same key again.
                        _chunkCache.DequeRequest(request);
                    }

                    if (processedChunks) {
                        foreach (var idleEvent in _idleEvents) {
                            idleEvent.Set();
                        }
                    }
                }
            } catch (Exception exception) {
                Logger.LogCriticalException("Dornenor.Server.ServerWorldManager.Worker exited with exception", exception);
            }
        }

        /// <summary>
        /// Returns true when the requested chunk is already Lighted, without generating anything,
        /// and hands it to the chunk cache where needed.
        /// </summary>
        private bool TryQuickComplete(ChunkKey request) {
            using (new TraceScope(TraceKeys.ServerWorldManagerTryQuickComplete)) {
                if (_chunkCache.ContainsChunk(request)) {
                    return true;
                }

                _workerChunkCacheLock.EnterReadLock();

                if (_workerChunkCache.TryGetValue(request, out var chunk)) {
                    // The reference is taken before the read lock is released, so a concurrent
                    // cleanup cannot release the last reference while it is still in use here.
                    chunk.Acquire(CT.Unknown);
                    _workerChunkCacheLock.ExitReadLock();

                    // A cached chunk below Lighted still needs generation, so the caller goes on
                    // to ProcessRequest's level loop.
                    if (chunk.GenerationLevel < ChunkGenerationLevel.Lighted) {
                        Chunk.Release(ref chunk, CT.Unknown);
                        return false;
                    }

                    _chunkCache.Complete(chunk);
                    Chunk.Release(ref chunk, CT.Unknown);
                    return true;
                }

                _workerChunkCacheLock.ExitReadLock();

                // With no level requirement, InnerGetChunk loads the chunk from the database or
                // allocates a new one, caches it, and completes it itself if it is Lighted.
                chunk = InnerGetChunk(request, ChunkGenerationLevel.None);
                var result = chunk.GenerationLevel >= ChunkGenerationLevel.Lighted;
                Chunk.Release(ref chunk, CT.Unknown);
                return result;
            }
        }

        /// <summary>
        /// Callers must hold the write lock; the entry's own reference is taken before replacing
        /// any previous version, whose reference is then released.
        /// </summary>
        private void SetWorkerChunkCache(Chunk chunk) {
            chunk.Acquire(CT.SWWorkerMChunkCache);
            _workerChunkCache.TryGetValue(chunk.Key, out var prev);
            _workerChunkCache.Set(chunk);

            if (prev != null) {
                Chunk.Release(ref prev, CT.SWWorkerMChunkCache);
            }
        }

        /// <summary>
        /// Raises the requested chunk and the chunks around it through every generation level, then
        /// publishes everything changed to the worker cache and save queues.
        /// </summary>
        private void ProcessRequest(ChunkKey request, ChunkFacade facade) {
            if (TryQuickComplete(request)) return;

            using (new TraceScope(TraceKeys.ServerWorldManagerProcessRequest)) {
                // For each level the facade reads at the previous level, and GenerateChunkKeys
                // fills the keys that must reach this level for the request.
                foreach (var level in ChunkGenerationLevelHelper.GenerationLevels) {
                    facade.SetLevel(ChunkGenerationLevelHelper.Previous(level));

                    var chunkKeys = facade.ChunkKeyLystTemp;
                    ChunkGenerationLevelHelper.GenerateChunkKeys(request, level, chunkKeys);
                    var internalKeys = chunkKeys.Internal;
                    var count = chunkKeys.CountInternal;

                    for (var i = 0; i < count; ++i) {
                        var key = internalKeys[i];

                        // Chunks already at or above the level are skipped, so work done for
                        // earlier requests is not repeated.
                        if (facade.GetReadableChunk(key).GenerationLevel >= level) {
                            continue;
                        }

                        GenerateChunk(key, facade, level);
                    }

                    // Empties the shared scratch list so the next level starts from no keys.
                    chunkKeys.Clip(0);
                }

                // Changed chunks are locked and published under one write lock, so readers see all
                // of this request's changes together.
                _workerChunkCacheLock.EnterWriteLock();
                var result = facade.GetWritableChunk(request);

                foreach (var chunk in facade.ChangedChunks()) {
                    chunk.Lock();
                    SetWorkerChunkCache(chunk);
                }

                _workerChunkCacheLock.ExitWriteLock();

                // Each changed chunk gets a SWMSaveChunks reference for the save map, replacing
                // any older pending version.
                lock (this) {
                    foreach (var chunk in facade.ChangedChunks()) {
                        chunk.Acquire(CT.SWMSaveChunks);

                        _saveChunks.TryGetValue(chunk.Key, out var prevChunk);
                        _saveChunks.Set(chunk);

                        if (prevChunk != null) {
                            Chunk.Release(ref prevChunk, CT.SWMSaveChunks);
                        }

                        // Chunks at or below the reliable regeneration level stay in the save map
                        // without being queued; Lighted chunks go to the urgent queue, the others
                        // to the delayed one.
                        if (chunk.GenerationLevel > ChunkGenerationLevelHelper.LastReliableRegenerationLevel) {
                            if (chunk.GenerationLevel == ChunkGenerationLevel.Lighted) {
                                _saveRequests.Enqueue(chunk.Key);
                            } else {
                                _delayedSaveRequests.Enqueue(chunk.Key);
                            }
                        }
                    }
                }

                // The facade is cleaned only after completion, and the writer is woken for the new
                // queue entries.
                if (result != null) {
                    _chunkCache.Complete(result);
                }
                facade.Cleanup();
                _writeEvent.Set();
            }
        }

        /// <summary>
        /// Returns a chunk with a CT.Unknown reference that the caller must release, from the
        /// worker cache, the database or a new allocation, caching it if it is new.
        /// </summary>
        public Chunk InnerGetChunk(ChunkKey key, ChunkGenerationLevel contextLevelRequirement) {
            _workerChunkCacheLock.EnterReadLock();

            if (_workerChunkCache.TryGetValue(key, out var chunk)) {
                // A cached key whose entry is null is treated as an error.
                if (chunk == null) {
                    throw new NullReferenceException("chunk");
                }

                // A level below the requirement is logged; it throws only with a debugger
                // attached, otherwise the chunk is returned anyway.
                if (chunk.GenerationLevel < contextLevelRequirement) {
                    Logger.WriteLine("Chunk found at wrong generation level: " + chunk.GenerationLevel + " required:" + contextLevelRequirement);
                    if (Debugger.IsAttached) {
                        throw new Exception("Chunk found at wrong generation level: " + chunk.GenerationLevel + " required:" + contextLevelRequirement);
                    }
                }

                chunk.Acquire(CT.Unknown);
                _workerChunkCacheLock.ExitReadLock();
                return chunk;
            }

            _workerChunkCacheLock.ExitReadLock();

            // The database is read without the lock, so another thread may cache the same key in
            // the meantime.
            chunk = _database.Get(key);

            if (chunk == null) {
                if (contextLevelRequirement != ChunkGenerationLevel.None) {
                    Logger.WriteLine("Chunk found at wrong generation level: <missing> required:" + contextLevelRequirement);
                    if (Debugger.IsAttached) {
                        throw new Exception("Chunk found at wrong generation level: <missing> required:" + contextLevelRequirement);
                    }
                }

                // A key unknown to the database gets a fresh locked chunk, logged as missing if a
                // level was required.
                chunk = Allocator.AllocateChunk(key, CT.Unknown);
                chunk.Lock();
            }

            _workerChunkCacheLock.EnterWriteLock();

            // If another thread cached the key first, its chunk is used and the one just loaded is
            // released, so exactly one instance per key is cached.
            if (!_workerChunkCache.TryGetValue(key, out var prevChunk)) {
                SetWorkerChunkCache(chunk);
            } else {
                prevChunk.Acquire(CT.Unknown);
                Chunk.Release(ref chunk, CT.Unknown);
                chunk = prevChunk;
            }

            _workerChunkCacheLock.ExitWriteLock();

            // Only a newly inserted chunk that is already Lighted is completed here; a chunk found
            // in the cache is not.
            if (prevChunk == null) {
                if (chunk.GenerationLevel == ChunkGenerationLevel.Lighted) {
                    _chunkCache.Complete(chunk);
                }
            }

            if (chunk.GenerationLevel < contextLevelRequirement) {
                Logger.WriteLine("Chunk found at wrong generation level: " + chunk.GenerationLevel + " required:" + contextLevelRequirement);
            }

            return chunk;
        }

        /// <summary>
        /// Runs one level's step for a key: simplify at Generated, ray lighting at RayLighted,
        /// bounce lighting plus tile-state prefetch at Lighted, and the world generator for every
        /// other level.
        /// </summary>
        private void GenerateChunk(ChunkKey key, ChunkFacade facade, ChunkGenerationLevel level) {
            using (new TraceScope(TraceKeys.ServerWorldManagerGenerateChunk)) {
                var chunk = facade.GetWritableChunk(key);

                switch (level) {
                    case ChunkGenerationLevel.Generated: {
                        chunk.Simplify();
                        break;
                    }
                    case ChunkGenerationLevel.RayLighted: {
                        RayLighting(key, facade);
                        break;
                    }
                    case ChunkGenerationLevel.Lighted: {
                        Lighting(key, facade);
                        EnqueuePrefetchTileState(key, facade);
                        break;
                    }
                    default: {
                        _worldGenerator.Generate(key, facade, level);
                        break;
                    }
                }

                // The level is set before the upgrade check, which may then skip later levels for
                // uniform chunks.
                chunk.GenerationLevel = level;
                CheckForCheapChunkLevelUpgrade(chunk);
            }
        }

        /// <summary>
        /// Lets a chunk made of a single tile type skip later levels when the tile is solid or open
        /// and no building lies in the chunk.
        /// </summary>
        private void CheckForCheapChunkLevelUpgrade(Chunk chunk) {
            var isSolid = false;
            var isOpen = false;

            // isSolid and isOpen come from the mapping of the one tile in the chunk, taken from
            // the low 16 bits of its Data; chunks with mixed tiles return unchanged.
            if (chunk.ScanSingular(out var tile)) {
                var etc = GameContext.TileMapping[tile.Data & 0xFFFF].V;
                isSolid = etc.Solid;
                isOpen = etc.Open;
            }

            if (!(isSolid || isOpen)) {
                return;
            }

            if (_worldGenerator.HasBuilding(chunk.Key)) {
                return;
            }

            // The checks run in sequence, so each sees the level set by the one before it. A
            // solid, not open chunk at BaseTerrain moves to Buildings and then PostBuildings and
            // stops there, because Paths needs isOpen. A solid chunk at DeprecatedShrubs runs
            // straight through to Lighted.
            if (chunk.GenerationLevel == ChunkGenerationLevel.BaseTerrain && isSolid) {
                chunk.GenerationLevel = ChunkGenerationLevel.Buildings;
            }

            if (chunk.GenerationLevel == ChunkGenerationLevel.Buildings && isSolid) {
                chunk.GenerationLevel = ChunkGenerationLevel.PostBuildings;
            }

            if (chunk.GenerationLevel == ChunkGenerationLevel.PostBuildings && isOpen) {
                chunk.GenerationLevel = ChunkGenerationLevel.Paths;
            }

            if (chunk.GenerationLevel == ChunkGenerationLevel.Paths && isSolid) {
                chunk.GenerationLevel = ChunkGenerationLevel.Trees;
            }

            if (chunk.GenerationLevel == ChunkGenerationLevel.Trees && isSolid) {
                chunk.GenerationLevel = ChunkGenerationLevel.PostTrees;
            }

            if (chunk.GenerationLevel == ChunkGenerationLevel.PostTrees && isSolid) {
                chunk.GenerationLevel = ChunkGenerationLevel.DeprecatedShrubs;
            }

            // This step needs no tile flag; an open, not solid chunk at DeprecatedShrubs reaches
            // Grassify and stops at the solid check that follows.
            if (chunk.GenerationLevel == ChunkGenerationLevel.DeprecatedShrubs) {
                chunk.GenerationLevel = ChunkGenerationLevel.Grassify;
            }

            if (chunk.GenerationLevel == ChunkGenerationLevel.Grassify && isSolid) {
                chunk.GenerationLevel = ChunkGenerationLevel.GroundDecoration;
            }

            if (chunk.GenerationLevel == ChunkGenerationLevel.GroundDecoration && isSolid) {
                chunk.GenerationLevel = ChunkGenerationLevel.Gatherables;
            }

            if (chunk.GenerationLevel == ChunkGenerationLevel.Gatherables && isSolid) {
                chunk.GenerationLevel = ChunkGenerationLevel.Generated;
            }

            if (chunk.GenerationLevel == ChunkGenerationLevel.Generated && isSolid) {
                chunk.GenerationLevel = ChunkGenerationLevel.RayLighted;
            }

            if (chunk.GenerationLevel == ChunkGenerationLevel.RayLighted && isSolid) {
                chunk.GenerationLevel = ChunkGenerationLevel.Lighted;
            }
        }

        /// <summary>
        /// Scans all 512 tile indexes of the chunk and records at most one prefetch request, at the
        /// first tile whose mapping asks for it.
        /// </summary>
        private void EnqueuePrefetchTileState(ChunkKey key, ChunkFacade facade) {
            var chunk = facade.GetReadableChunk(key);
            for (var i = 0; i < 512; i++) {
                var tile = chunk.ReadIndex(i);
                var configuration = GameContext.TileMapping[tile.TileId].V;
                if (configuration.PrefetchTileState) {
                    ServerContext.ChunkActivityDatabase.Add("tileStatePrefetchRequest", key);
                    break;
                }
            }
        }

        /// <summary>
        /// Ray lighting produces a single array, passed with a null second array.
        /// </summary>
        private void RayLighting(ChunkKey key, ChunkFacade facade) {
            var lightsYm = _lightingManager.DetermineRayLighting(facade.ComputeState, key, facade);
            TileLight[] lightsY0 = null;
            facade.SetLighting(key, ref lightsYm, ref lightsY0);
        }

        /// <summary>
        /// Bounce lighting returns a pair whose A and B parts are passed to SetLighting.
        /// </summary>
        private void Lighting(ChunkKey key, ChunkFacade facade) {
            var lights = _lightingManager.DetermineBounceLighting(facade.ComputeState, key, facade);
            var lightsY0 = lights.A;
            var lightsYm = lights.B;
            facade.SetLighting(key, ref lightsY0, ref lightsYm);
        }

        /// <summary>
        /// True while either queue holds keys; chunks held only in the save map are not counted.
        /// </summary>
        public bool SaveRequestsPending() {
            return _saveRequests.Count > 0 || _delayedSaveRequests.Count > 0;
        }

        /// <summary>
        /// Stops both threads; ResumeGeneration creates new ones through Start.
        /// </summary>
        public void SuspendGeneration() {
            Stop();
        }

        public void ResumeGeneration() {
            Start();
        }

        /// <summary>
        /// Only entity data is flushed here; chunk writes continue on the write thread.
        /// </summary>
        public void SaveAndFlushAllData() {
            ChunkEntitiesManager.SaveAndFlushAllData();
        }
    }
}
