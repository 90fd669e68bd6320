/*
 * Keeps named, persistent work queues of chunk keys that other systems fill and drain. Initialize
 * builds one Store per entry of the "activity" section of storage.config, each with its own
 * storage engine, and the public methods look a store up by name and forward to it. A Store pairs
 * a FIFO KeyQueue with a KeySet of live keys: removal only touches the set, and stale queue
 * entries are skipped and discarded when they reach the front. SetRecentlyChangedChunks and
 * NotifyCursorWorkaround push keys into the stores whose flags subscribe to them, and Update
 * flushes one store's engine per call in turn. The chunklog engine replays and compacts a log file
 * of packed add/remove records when it is built, then appends the changes on each flush.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.Trace;

namespace Dornenor.Storage {
    /// <summary>
    /// Registry of named Store objects. Stores exist only between Initialize and Dispose; the
    /// name-based methods below reach them through GetStore, while Update, SetRecentlyChangedChunks
    /// and NotifyCursorWorkaround walk the whole dictionary.
    /// </summary>
    public sealed class ChunkActivityDatabase {
        /// <summary>
        /// Stores keyed by the names read from the config; filled by Initialize and emptied by
        /// Dispose.
        /// </summary>
        private readonly Dictionary<string, Store> _stores = new Dictionary<string, Store>();
        /// <summary>
        /// Counter for Update's round-robin flush; its remainder modulo the store count picks the
        /// store that is flushed.
        /// </summary>
        private int _updateTick;

        /// <summary>
        /// Forwards to the named store, as the other store-name methods in this class do; the Store
        /// methods hold the locking and duplicate rules.
        /// </summary>
        public void AddRange(string store, IEnumerable<ChunkKey> chunkKeys) {
            GetStore(store).AddRange(chunkKeys);
        }

        /// <summary>
        /// Returns true only when the key was new to the store and within bounds.
        /// </summary>
        public bool Add(string store, ChunkKey chunkKey) {
            return GetStore(store).Add(chunkKey);
        }

        /// <summary>
        /// Uses the dictionary indexer, so an unknown store name throws KeyNotFoundException
        /// instead of returning null.
        /// </summary>
        private Store GetStore(string store) {
            return _stores[store];
        }

        /// <summary>
        /// Does not remove the key, but stale queue entries ahead of it are discarded as a side
        /// effect.
        /// </summary>
        public bool Peek(string store, out ChunkKey key) {
            return GetStore(store).Peek(out key);
        }

        public bool Pop(string store, out ChunkKey key) {
            return GetStore(store).Pop(out key);
        }

        /// <summary>
        /// Appends to result without clearing it; the order follows KeySet enumeration, not the
        /// queue.
        /// </summary>
        public void GetAll(string store, Lyst<ChunkKey> result) {
            GetStore(store).GetAll(result);
        }

        /// <summary>
        /// On success the key leaves the store; peekDepthLimit bounds how far past the queue head
        /// the search may look.
        /// </summary>
        public bool TryDequeueChunk(string store, World world, int peekDepthLimit, ChunkFetchKind kind, EntityId entityId, out Chunk chunk) {
            return GetStore(store).TryDequeueChunk(world, peekDepthLimit, kind, entityId, out chunk);
        }

        /// <summary>
        /// Only hints chunks to the world; no key leaves the store.
        /// </summary>
        public bool PrefetchChunk(string store, World world, int peekDepthLimit, ChunkFetchKind kind, EntityId entityId) {
            return GetStore(store).PrefetchChunk(world, peekDepthLimit, kind, entityId);
        }

        public bool PrefetchChunk27(string store, World world, int peekDepthLimit, ChunkFetchKind kind, EntityId entityId) {
            return GetStore(store).PrefetchChunk27(world, peekDepthLimit, kind, entityId);
        }

        public bool TryDequeueChunkWithNeighbours27(string store, World world, int peekDepthLimit, ChunkFetchKind kind, EntityId entityId, out Chunk chunk) {
            return GetStore(store).TryDequeueChunkWithNeighbours27(world, peekDepthLimit, kind, entityId, out chunk);
        }

        /// <summary>
        /// Looks only at the queue head; a head whose neighbourhood is not ready stays in place and
        /// holds back every key behind it.
        /// </summary>
        public bool TryDequeueChunkWithNeighbours216TS(string store, World world, ChunkFetch chunks, ChunkFetchKind kind, EntityId entityId, out ChunkKey key) {
            return GetStore(store).TryDequeueChunkWithNeighbours216TS(world, chunks, kind, entityId, out key);
        }

        /// <summary>
        /// Issues the same neighbourhood request for the current head without dequeuing it, so it
        /// can be called ahead of TryDequeueChunkWithNeighbours216TS on the same key.
        /// </summary>
        public void HintNextTryDequeueChunkWithNeighbours216TS(string store, World world, ChunkFetch chunksTemp, ChunkFetchKind kind, EntityId entityId) {
            GetStore(store).HintNextTryDequeueChunkWithNeighbours216TS(world, chunksTemp, kind, entityId);
        }

        /// <summary>
        /// Removes the key from the set only; its queue entry stays until it is skipped at the
        /// front.
        /// </summary>
        public bool Remove(string store, ChunkKey key) {
            return GetStore(store).Remove(key);
        }

        /// <summary>
        /// Must run before any other call: each key under "activity" becomes a Store of that name,
        /// built from its sub-blob. A repeated name would make Dictionary.Add throw.
        /// </summary>
        public void Initialize() {
            var config = BlobResourceLoader.FetchBlob(GameContext.Resources, "storage.config");
            foreach (var kv in config.FetchBlob("activity").KeyValueIteratable) {
                var name = kv.Key;
                _stores.Add(name, new Store(name, kv.Value.Blob()));
            }

            // Freed after the loop; the Store and engine constructors read their settings only
            // while being constructed and keep no reference to the blob.
            Blob.Deallocate(ref config);
        }

        /// <summary>
        /// Each store is disposed in its own try, so one failing engine is logged and the remaining
        /// stores are still closed; the dictionary is cleared afterwards.
        /// </summary>
        public void Dispose() {
            foreach (var entry in _stores) {
                try {
                    entry.Value.Dispose();
                } catch (Exception e) {
                    Logger.LogException("Failed to close ChunkActivityDatabase", e);
                }
            }

            _stores.Clear();
        }

        /// <summary>
        /// Flushes exactly one store per call, cycling in dictionary order: with three stores,
        /// ticks 0, 1, 2 and 3 flush stores 0, 1, 2 and then 0 again, spreading file writes over
        /// calls. Needs at least one store, since the remainder divides by _stores.Count.
        /// </summary>
        public void Update() {
            using (new TraceScope(TraceKeys.ChunkActivityDatabase_Update)) {
                var i = _updateTick++ % _stores.Count;
                var j = 0;
                // Dictionary has no index access, so the loop walks to the i-th entry and stops
                // there.
                foreach (var entry in _stores) {
                    if (i == j) {
                        entry.Value.FlushStorage();
                        break;
                    }
                    j++;
                }
            }
        }

        /// <summary>
        /// Hands world change notifications to each store according to its subscription flags, and
        /// returns early when all three lists are empty.
        /// </summary>
        public void SetRecentlyChangedChunks(Lyst<ChunkKey> changedChunks, Lyst<ChunkKey> changedSignificantChunks, Lyst<DroppedChunkRegion> droppedChunkRegions) {
            if (changedChunks.Count == 0 && changedSignificantChunks.Count == 0 && droppedChunkRegions.Count == 0) {
                return;
            }

            foreach (var entry in _stores) {
                if (entry.Value.SubscribeToChangedChunks) {
                    entry.Value.AddRange(changedChunks);
                }

                if (entry.Value.SubscribeToChangedSignificantChunks) {
                    entry.Value.AddRange(changedSignificantChunks);
                }

                // Dropped regions are removed before being added back, so a store with both
                // RemoveDroppedChunks and SubscribeToDroppedChunks ends up holding those keys
                // again, each with a new queue entry appended.
                if (entry.Value.RemoveDroppedChunks) {
                    entry.Value.RemoveRange(droppedChunkRegions);
                }

                if (entry.Value.SubscribeToDroppedChunks) {
                    entry.Value.AddRange(droppedChunkRegions);
                }
            }
        }

        /// <summary>
        /// Queues the chunks holding the block just below and the block just above location, for
        /// stores with SubscribeToCursorWorkaround.
        /// </summary>
        public void NotifyCursorWorkaround(Vector3I location) {
            var location0 = location + new Vector3I(0, -1, 0);
            var key0 = new ChunkKey(location0);
            foreach (var entry in _stores) {
                if (entry.Value.SubscribeToCursorWorkaround) {
                    entry.Value.Add(key0);
                }
            }

            var location1 = location + new Vector3I(0, 1, 0);
            // When both positions fall in the same chunk only one key is added; otherwise the
            // chunk above is added as well.
            if(!key0.Contains(location1)) {
                var key1 = new ChunkKey(location1);
                foreach (var entry in _stores) {
                    if (entry.Value.SubscribeToCursorWorkaround) {
                        entry.Value.Add(key1);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the "engine" string to an engine: "none" and "chunklog" are accepted, and any other
        /// value throws while the Store is being constructed.
        /// </summary>
        private static IChunkActivityStorageEngine InstanceStorageEngine(Blob config, Store store) {
            var engine = config.GetString("engine");

            if (engine == "none") {
                return new NoStorageEngine(store);
            } else if (engine == "chunklog") {
                return new ChunkLogStorageEngine(config, store);
            } else {
                throw new Exception("Unknown storage engine " + engine);
            }
        }

        /// <summary>
        /// Counts live keys in the set, not queue entries, which may include stale ones.
        /// </summary>
        public int Count(string store) {
            return GetStore(store).Count();
        }

        public bool PeekAhead(string store, int peekDepthLimit, Func<ChunkKey, bool> filter, out ChunkKey request) {
            return GetStore(store).PeekAhead(peekDepthLimit, filter, out request);
        }

        public bool PeekAheadNearest(string store, int peekDepthLimit, ChunkKey reference, double distanceLimit, Func<ChunkKey, bool> filter, out ChunkKey request) {
            return GetStore(store).PeekAheadNearest(peekDepthLimit, reference, distanceLimit, filter, out request);
        }

        /// <summary>
        /// Copies every key of from into to, leaving from unchanged. temp is caller-supplied
        /// scratch: GetAll appends to it, so it should be empty on entry, and it is clipped back to
        /// zero afterwards.
        /// </summary>
        public void AddRangeFrom(string to, string from, Lyst<ChunkKey> temp) {
            GetStore(from).GetAll(temp);
            GetStore(to).AddRange(temp);
            temp.Clip(0);
        }

        /// <summary>
        /// Like AddRangeFrom, but then removes the copied keys from the source. Each step locks
        /// only its own store, so keys added to from between GetAll and RemoveRange stay in from.
        /// </summary>
        public void MoveRangeFrom(string to, string from, Lyst<ChunkKey> temp) {
            var fromStore = GetStore(from);
            fromStore.GetAll(temp);
            GetStore(to).AddRange(temp);
            fromStore.RemoveRange(temp);
            temp.Clip(0);
        }

        /// <summary>
        /// Registered events are Set by the store's Add, AddRange and RemoveRange methods, so
        /// waiting consumers can wake.
        /// </summary>
        public void RegisterEvent(string store, Event event_) {
            GetStore(store).RegiserEvent(event_);
        }

        public void UnregisterEvent(string store, Event event_) {
            GetStore(store).UnregisterEvent(event_);
        }

        /// <summary>
        /// Like TryDequeueChunkWithNeighbours27, but keys outside the universe's active chunks are
        /// dropped from the store instead of fetched.
        /// </summary>
        public bool TryDequeueActiveChunkWithNeighbours27(string store, Universe universe, int peekDepthLimit, ChunkFetchKind kind, EntityId entityId, out Chunk chunk) {
            return GetStore(store).TryDequeueActiveChunkWithNeighbours27(universe, peekDepthLimit, kind, entityId, out chunk);
        }

        /// <summary>
        /// Persists a store's KeySet to an append-only log of 8-byte records. Each record packs a
        /// ChunkKey as (packed &lt;&lt; 1) | flag, where flag 0 means added and 1 means removed.
        /// The constructor replays and compacts the file and then opens it for appending; Update
        /// writes the difference between the store and _current.
        /// </summary>
        internal sealed class ChunkLogStorageEngine : IChunkActivityStorageEngine {
            private readonly Store _store;
            /// <summary>
            /// Keys the log file currently records as present; Update compares KeySet against this
            /// to decide which add and remove records to write.
            /// </summary>
            private readonly ChunkKeySet _current = new ChunkKeySet();
            /// <summary>
            /// Predicate built once in the constructor and passed to RemoveAllRecursive on each
            /// Update; it selects _current keys no longer in the store.
            /// </summary>
            private readonly Func<ChunkKey, bool> _storeKeySetDoesntContains;

            /// <summary>
            /// Opened for appending at the end of the constructor and kept open until Dispose.
            /// </summary>
            private FileStream _stream;
            /// <summary>
            /// Scratch buffer for one 8-byte record, used by reads during loading and by writes
            /// during Update.
            /// </summary>
            private readonly byte[] _writeBuffer = new byte[8];

            /// <summary>
            /// Rebuilds the store from the log file in four steps: replay, rewrite a compacted
            /// file, refill the queue, then reopen the file for appending. Any IOException is
            /// passed through FileUtil.AnnotateInUseIOException before it leaves.
            /// </summary>
            public ChunkLogStorageEngine(Blob config, Store store) {
                var file = PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, config.GetString("file"));
                try {
                    _store = store;
                    _storeKeySetDoesntContains = x => !_store.KeySet.Contains(x);

                    // The file alone defines the starting contents, so whatever the store held is
                    // discarded first; Added is left as it is.
                    store.KeySet.Clear();
                    if (store.KeyQueue.Count > 0) {
                        store.KeyQueue.Clear();
                    }

                    // Shared by both retry loops; null means no attempt has failed yet.
                    Stopwatch sw = null;

                    // With no file the store starts empty, and the compaction step below writes
                    // out no records.
                    if (PathFacade.FileExists(file)) {
                        //load old store
                        MemoryStream bytes = null;
                        try {
                            FileStream stream = null;
                            try {
                                while (true) {
                                    try {
                                        // Buffer size 1 with SequentialScan, because the whole
                                        // file is copied into memory right after opening.
                                        stream = new FileStream(
                                            file,
                                            FileMode.Open,
                                            FileAccess.Read,
                                            FileShare.Read,
                                            1,
                                            FileOptions.SequentialScan);
                                        break;
                                    } catch (SystemException exception) {
                                        // Only the two listed HResult codes are retried; any other
                                        // error is rethrown at once.
                                        if (exception.HResult != -2147024864 && exception.HResult != -2147024891) {
                                            throw;
                                        }
                                        // The first failure starts the stopwatch and logs who
                                        // holds the file. Later failures keep retrying every 10 ms
                                        // until 15 seconds have passed, then rethrow.
                                        if (sw == null) {
                                            sw = Stopwatch.StartNew();
                                            Console.WriteLine("Failed to open file for writing '" + file + "' locked by: '" + FileUtil.DescribeWhoIsLocking(file) + "' retrying.");
                                        } else if (sw.ElapsedMilliseconds > 15000L) {
                                            throw;
                                        }

                                        Thread.Sleep(10);
                                    }
                                }

                                // The whole file goes into a pooled memory stream sized to its
                                // length, and the file is closed before parsing starts.
                                bytes = Allocator.MemoryStreamAllocator.Allocate((int)stream.Length);
                                stream.CopyToMemoryStream(bytes);
                            } finally {
                                if (stream != null) {
                                    stream.Dispose();
                                }
                            }

                            // Copying leaves the position at the end, so it is rewound before
                            // records are read.
                            bytes.Seek(0, SeekOrigin.Begin);

                            var totalBytes = bytes.Length;
                            while (true) {
                                // Stops when fewer than 8 bytes remain, so a partial trailing
                                // record, for example 5 bytes after the last full one, is ignored.
                                if ((totalBytes - bytes.Position) < 8) {
                                    break;
                                }
                                // Unpacking: a removal of packed key 5 is stored as (5 << 1) | 1 =
                                // 11, which gives type 11 & 1 = 1 and key 11 >> 1 = 5.
                                var packedValue = bytes.ReadULong(_writeBuffer);
                                var type = packedValue & 0x1;
                                var key = packedValue >> 1;

                                // Records whose key part is zero or all ones are skipped.
                                if (key == 0UL) {
                                    continue;
                                }

                                if (key == (ulong.MaxValue >> 1)) {
                                    continue;
                                }

                                var chunkKey = ChunkKey.FromPacked(key);
                                // Replaying in file order leaves the net result, so add A, add B,
                                // remove A yields {B}. Out-of-bounds keys are dropped.
                                if (chunkKey.WithinBounds()) {
                                    if (type == 0UL) {
                                        store.KeySet.Add(chunkKey);
                                    } else if (type == 1UL) {
                                        store.KeySet.Remove(chunkKey);
                                    }
                                }
                            }
                        } finally {
                            if (bytes != null) {
                                Allocator.MemoryStreamAllocator.Release(ref bytes);
                            }
                        }
                    }

                    //Create store
                    var writeBytes = Allocator.MemoryStreamAllocator.Allocate(16 + store.KeySet.Count * 8);
                    // Compaction: the buffer just above is sized at 16 bytes plus 8 per key, and
                    // one add record per surviving key replaces the old log, so removals and
                    // repeated records stop piling up.
                    foreach (var chunkKey in store.KeySet) {
                        writeBytes.WriteULong(chunkKey.ToPacked() << 1);
                    }
                    // Rewound so the write starts from the first record.
                    writeBytes.Seek(0, SeekOrigin.Begin);
                    AtomicFile.WriteStream(file, writeBytes);
                    Allocator.MemoryStreamAllocator.Release(ref writeBytes);

                    //Fill the KeyQueue
                    foreach (var key in store.KeySet) {
                        store.KeyQueue.Enqueue(key);
                        // Marks each key as already on disk, so Update won't write it again.
                        _current.Add(key);
                    }

                    //open stream for writing
                    sw = null;
                    // Same retry rules as the read above: the two listed HResult codes are retried
                    // every 10 ms for up to 15 seconds, and anything else is rethrown.
                    while (true) {
                        try {
                            _stream = File.OpenWrite(file);
                            break;
                        } catch (SystemException exception) {
                            if (exception.HResult != -2147024864 && exception.HResult != -2147024891) {
                                throw;
                            }
                            if (sw == null) {
                                sw = Stopwatch.StartNew();
                                Console.WriteLine("Failed to open file for writing '" + file + "' locked by: '" + FileUtil.DescribeWhoIsLocking(file) + "' retrying.");
                            } else if (sw.ElapsedMilliseconds > 15000L) {
                                throw;
                            }

                            Thread.Sleep(10);
                        }
                    }
                    // OpenWrite positions the stream at the start of the existing file, so this
                    // Seek moves it to the end and new records are appended rather than
                    // overwriting the compacted ones.
                    _stream.Seek(0, SeekOrigin.End);
                } catch (IOException cause) {
                    // If annotation returns the same exception, it is rethrown with its original
                    // stack; otherwise the annotated replacement is thrown.
                    var mod = FileUtil.AnnotateInUseIOException(file, cause);
                    var actSw = ReferenceEquals(mod, cause);
                    if (actSw) {
                        throw;
                    }
                    throw mod;
                }
            }

            /// <summary>
            /// Writes pending changes first; the finally still flushes and closes the stream if
            /// that Update throws.
            /// </summary>
            public void Dispose() {
                try {
                    Update();
                } finally {
                    if (_stream != null) {
                        // Flush(true) also asks the operating system to write its buffers to the
                        // device, not just the FileStream's own buffer.
                        _stream.Flush(true);
                        _stream.Close();
                        _stream = null;
                    }
                }
            }

            /// <summary>
            /// FlushStorage calls this under the store lock, so KeySet and Added cannot change
            /// during the comparison.
            /// </summary>
            public void Update() {
                var ksCount = _store.KeySet.Count;
                var preAddedKc = _current.Count;

                // Counts keys added since the last flush that the file doesn't hold yet; Added is
                // emptied afterwards whatever the result.
                var addedKc = 0;
                foreach (var key in _store.Added) {
                    if (!_current.Contains(key)) {
                        addedKc++;
                    }
                }
                _store.Added.Clear();

                // When anything new was seen, every KeySet key missing from _current is appended
                // as an add record, not only the keys in Added.
                if (addedKc > 0) {
                    foreach (var key in _store.KeySet) {
                        if (!_current.Contains(key)) {
                            _stream.WriteULong(key.ToPacked() << 1, _writeBuffer);
                            _current.Add(key);
                        }
                    }
                }

                // Derives how many keys left the set: with 10 keys on disk, 3 new ones and 11 now
                // in KeySet, 10 + 3 - 11 = 2 removals are due. The scan then writes a removal
                // record for each _current key absent from KeySet and drops those keys from
                // _current.
                var removedKc = preAddedKc + addedKc - ksCount;
                if (removedKc > 0) {
                    foreach (var key in _current) {
                        if (!_store.KeySet.Contains(key)) {
                            _stream.WriteULong((key.ToPacked() << 1) | 1, _writeBuffer);
                        }
                    }
                    _current.RemoveAllRecursive(_storeKeySetDoesntContains);
                }

                // The stream is flushed only when a record may have been written.
                if (addedKc > 0 || removedKc > 0) {
                    _stream.Flush();
                }
            }
        }

        /// <summary>
        /// One named queue. KeyQueue gives the processing order, KeySet says which keys are live,
        /// and Added records new keys for the storage engine. Methods that read or change these
        /// collections lock on the Store itself. Keys leave by being removed from KeySet only;
        /// their queue entries go stale and are discarded when they reach the front.
        /// </summary>
        internal sealed class Store {
            /// <summary>
            /// Keys added since the engine's last Update; the engine clears it on each flush.
            /// </summary>
            internal readonly ChunkKeySet Added = new ChunkKeySet();
            /// <summary>
            /// FIFO order of keys. It may hold stale entries no longer in KeySet and, after a key
            /// is removed and added again, duplicates.
            /// </summary>
            internal readonly Queue<ChunkKey> KeyQueue = new Queue<ChunkKey>();
            /// <summary>
            /// Set of pending keys; a key counts as live only while it is in here.
            /// </summary>
            internal readonly ChunkKeySet KeySet = new ChunkKeySet();
            /// <summary>
            /// Reused scratch for Neighbourhood27 lookups, cleared after each use; the store lock
            /// keeps concurrent dequeues from sharing it.
            /// </summary>
            private readonly ChunkFetch _neighbourhoodCache27 = new ChunkFetch();

            private IChunkActivityStorageEngine _storage;
            /// <summary>
            /// Events Set after the store's contents change.
            /// </summary>
            private readonly List<Event> _events = new List<Event>();

            /// <summary>
            /// Creates the engine first, which for chunklog loads the saved keys into KeySet and
            /// KeyQueue, then reads the subscription flags, each defaulting to false.
            /// </summary>
            public Store(string name, Blob config) {
                Name = name;
                _storage = InstanceStorageEngine(config.FetchBlob("storage"), this);
                SubscribeToChangedChunks = config.GetBool("subscribeToChangedChunks", false);
                SubscribeToChangedSignificantChunks = config.GetBool("subscribeToChangedSignificantChunks", false);
                SubscribeToCursorWorkaround = config.GetBool("subscribeToCursorWorkaround", false);
                RemoveDroppedChunks = config.GetBool("removeDroppedChunks", false);
                SubscribeToDroppedChunks = config.GetBool("subscribeToDroppedChunks", false);
            }

            public bool SubscribeToChangedChunks { get; private set; }
            public bool SubscribeToChangedSignificantChunks { get; private set; }
            public bool SubscribeToCursorWorkaround { get; private set; }
            public bool RemoveDroppedChunks { get; private set; }
            public bool SubscribeToDroppedChunks { get; private set; }

            public string Name { get; private set; }

            /// <summary>
            /// Adds keys that are not yet present and are within bounds, appending each to the
            /// queue and to Added in list order. Events are Set once per call and only when
            /// something was added. An empty list returns false without taking the lock.
            /// </summary>
            public bool AddRange(Lyst<ChunkKey> chunkKeys) {
                var added = false;
                if (chunkKeys.Count > 0) {
                    lock (this) {
                        foreach (var chunkKey in chunkKeys) {
                            if (!KeySet.Contains(chunkKey)) {
                                if (chunkKey.WithinBounds()) {
                                    KeySet.Add(chunkKey);
                                    KeyQueue.Enqueue(chunkKey);
                                    Added.Add(chunkKey);
                                    added = true;
                                }
                            }
                        }

                        if (added) {
                            foreach (var @event in _events) {
                                @event.Set();
                            }
                        }
                    }
                }

                return added;
            }

            /// <summary>
            /// Same as the Lyst overload, but it always takes the lock, since an enumerable's
            /// emptiness isn't known up front.
            /// </summary>
            public bool AddRange(IEnumerable<ChunkKey> chunkKeys) {
                var added = false;
                lock (this) {
                    foreach (var chunkKey in chunkKeys) {
                        if (!KeySet.Contains(chunkKey)) {
                            if (chunkKey.WithinBounds()) {
                                KeySet.Add(chunkKey);
                                KeyQueue.Enqueue(chunkKey);
                                Added.Add(chunkKey);
                                added = true;
                            }
                        }
                    }

                    if (added) {
                        foreach (var @event in _events) {
                            @event.Set();
                        }
                    }
                }

                return added;
            }

            /// <summary>
            /// Adds one key if it is new and within bounds, Sets every registered event and returns
            /// true. A key already present or out of bounds returns false.
            /// </summary>
            public bool Add(ChunkKey key) {
                lock (this) {
                    if (!KeySet.Contains(key)) {
                        if (key.WithinBounds()) {
                            KeySet.Add(key);
                            KeyQueue.Enqueue(key);
                            Added.Add(key);
                            foreach (var @event in _events) {
                                @event.Set();
                            }
                            return true;
                        }
                    }

                    return false;
                }
            }

            /// <summary>
            /// Appends live keys to result after growing its capacity once; result is not cleared
            /// first.
            /// </summary>
            public void GetAll(Lyst<ChunkKey> result) {
                lock (this) {
                    result.EnsureCapacity(result.Count + KeySet.Count);
                    foreach (var key in KeySet) {
                        result.Add(key);
                    }
                }
            }

            /// <summary>
            /// Removes keys from the set only, leaving the queue alone. When the set becomes empty,
            /// the queue and Added are cleared outright, since every remaining entry would be
            /// stale.
            /// </summary>
            public void RemoveRange(Lyst<ChunkKey> keys) {
                if (keys.Count == 0) {
                    return;
                }

                lock (this) {
                    foreach (var key in keys) {
                        KeySet.Remove(key);
                    }

                    if (KeySet.Count == 0) {
                        KeyQueue.Clear();
                        Added.Clear();
                    }

                    //Remove elements at the top of the Queue that don't make sense anymore
                    ChunkKey t0;
                    // Only Peek's side effect matters here; its key and result are ignored.
                    // Monitor locks are re-entrant, so calling it while holding the lock does not
                    // block.
                    Peek(out t0);

                    // Events are Set even when none of the keys was present.
                    foreach (var @event in _events) {
                        @event.Set();
                    }
                }
            }

            /// <summary>
            /// Expands each dropped region into keys spaced 8 apart on each axis, both ends
            /// inclusive: near (0,0,0) to far (8,0,16) gives x 0 and 8 and z 0, 8 and 16, so six
            /// keys. New in-bounds keys are added as in the other AddRange overloads.
            /// </summary>
            public bool AddRange(Lyst<DroppedChunkRegion> chunkKeyRegions) {
                var added = false;
                lock (this) {
                    foreach (var chunkKeyRegion in chunkKeyRegions) {
                        var rgn = chunkKeyRegion;
                        for (var y = rgn.NearKey.Y; y <= rgn.FarKey.Y; y += 8) {
                            for (var z = rgn.NearKey.Z; z <= rgn.FarKey.Z; z += 8) {
                                for (var x = rgn.NearKey.X; x <= rgn.FarKey.X; x += 8) {
                                    var vt = new ChunkKey(x, y, z);
                                    if (!KeySet.Contains(vt)) {
                                        if (vt.WithinBounds()) {
                                            KeySet.Add(vt);
                                            KeyQueue.Enqueue(vt);
                                            Added.Add(vt);
                                            added = true;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (added) {
                        foreach (var @event in _events) {
                            @event.Set();
                        }
                    }
                }

                return added;
            }

            /// <summary>
            /// Walks the same grid as the region AddRange and removes each in-bounds key from Added
            /// and KeySet. removed becomes true for any in-bounds key, even one that wasn't
            /// present, so events can be Set without a change.
            /// </summary>
            public bool RemoveRange(Lyst<DroppedChunkRegion> chunkKeyRegions) {
                var removed = false;
                lock (this) {
                    foreach (var chunkKeyRegion in chunkKeyRegions) {
                        var rgn = chunkKeyRegion;
                        for (var y = rgn.NearKey.Y; y <= rgn.FarKey.Y; y += 8) {
                            for (var z = rgn.NearKey.Z; z <= rgn.FarKey.Z; z += 8) {
                                for (var x = rgn.NearKey.X; x <= rgn.FarKey.X; x += 8) {
                                    var vt = new ChunkKey(x, y, z);
                                    if (vt.WithinBounds()) {
                                        Added.Remove(vt);
                                        KeySet.Remove(vt);
                                        removed = true;
                                    }
                                }
                            }
                        }
                    }

                    if (removed) {
                        foreach (var @event in _events) {
                            @event.Set();
                        }
                    }
                }

                return removed;
            }

            /// <summary>
            /// Finds the first live key within peekDepthLimit queue entries that the world can
            /// fetch, removes it from the set and returns its chunk. Stale entries count toward the
            /// limit. When the match isn't at the head, its queue entry stays behind and is
            /// discarded once it reaches the front.
            /// </summary>
            public bool TryDequeueChunk(World world, int peekDepthLimit, ChunkFetchKind kind, EntityId entityId, out Chunk chunk) {
                lock (this) {
                    // Discards stale entries at the head, so that when i is 0 the head is the live
                    // key that Dequeue removes.
                    while (true) {
                        if (KeyQueue.Count == 0) {
                            break;
                        }

                        var location = KeyQueue.Peek();
                        if (KeySet.Contains(location)) {
                            break;
                        }

                        KeyQueue.Dequeue();
                    }

                    // The limit cannot exceed the queue length; a limit of 0 or less returns false
                    // without fetching.
                    peekDepthLimit = Math.Min(peekDepthLimit, KeyQueue.Count);
                    var enumerator = KeyQueue.GetEnumerator();
                    var i = 0;

                    while (i < peekDepthLimit) {
                        if (!enumerator.MoveNext()) {
                            break;
                        }
                        var key = enumerator.Current;

                        if (!KeySet.Contains(key)) {
                            ++i;
                            continue;
                        }

                        var fetched = world.FetchChunk(key, TileAccessFlags.None, kind, entityId, out chunk);

                        if (fetched) {
                            // A Queue can only lose its head; a deeper match just leaves the set.
                            if (i == 0) KeyQueue.Dequeue();
                            KeySet.Remove(key);
                            // The queue enumerator is a struct and is disposed by hand on every
                            // exit path.
                            enumerator.Dispose();
                            return true;
                        }
                        
                        ++i;
                    }

                    enumerator.Dispose();
                    chunk = null;
                    return false;
                }
            }

            /// <summary>
            /// Hints every live key within peekDepthLimit entries to the world and returns true if
            /// any hint returned true. No key is removed from the set.
            /// </summary>
            public bool PrefetchChunk(World world, int peekDepthLimit, ChunkFetchKind kind, EntityId entityId) {
                var prefetched = false;
                lock (this) {
                    while (true) {
                        if (KeyQueue.Count == 0) {
                            break;
                        }

                        var location = KeyQueue.Peek();
                        if (KeySet.Contains(location)) {
                            break;
                        }
                        KeyQueue.Dequeue();
                    }

                    peekDepthLimit = Math.Min(peekDepthLimit, KeyQueue.Count);
                    var enumerator = KeyQueue.GetEnumerator();
                    var i = 0;

                    while (i < peekDepthLimit) {
                        if (!enumerator.MoveNext()) {
                            break;
                        }
                        var location = enumerator.Current;

                        if (!KeySet.Contains(location)) {
                            ++i;
                            continue;
                        }

                        if (world.HintChunk(location, kind, entityId)) {
                            prefetched = true;
                        }

                        ++i;
                    }

                    enumerator.Dispose();
                }
                return prefetched;
            }

            /// <summary>
            /// Same as PrefetchChunk, but through HintChunk27.
            /// </summary>
            public bool PrefetchChunk27(World world, int peekDepthLimit, ChunkFetchKind kind, EntityId entityId) {
                var prefetched = false;
                lock (this) {
                    while (true) {
                        if (KeyQueue.Count == 0) {
                            break;
                        }

                        var location = KeyQueue.Peek();
                        if (KeySet.Contains(location)) {
                            break;
                        }
                        KeyQueue.Dequeue();
                    }

                    peekDepthLimit = Math.Min(peekDepthLimit, KeyQueue.Count);
                    var enumerator = KeyQueue.GetEnumerator();
                    var i = 0;

                    while (i < peekDepthLimit) {
                        if (!enumerator.MoveNext()) {
                            break;
                        }
                        var location = enumerator.Current;

                        if (!KeySet.Contains(location)) {
                            ++i;
                            continue;
                        }

                        if (world.HintChunk27(location, kind, entityId)) {
                            prefetched = true;
                        }

                        ++i;
                    }

                    enumerator.Dispose();
                }
                return prefetched;
            }

            /// <summary>
            /// Like TryDequeueChunk, but a key qualifies only when Neighbourhood27 leaves no
            /// pending chunks; slot 13 of the fetch is returned as the chunk.
            /// </summary>
            public bool TryDequeueChunkWithNeighbours27(World world, int peekDepthLimit, ChunkFetchKind kind, EntityId entityId, out Chunk chunk) {
                lock (this) {
                    while (true) {
                        if (KeyQueue.Count == 0) {
                            break;
                        }

                        var location = KeyQueue.Peek();
                        if (KeySet.Contains(location)) {
                            break;
                        }
                        KeyQueue.Dequeue();
                    }

                    peekDepthLimit = Math.Min(peekDepthLimit, KeyQueue.Count);
                    var enumerator = KeyQueue.GetEnumerator();
                    var i = 0;

                    while (i < peekDepthLimit) {
                        if (!enumerator.MoveNext()) {
                            break;
                        }
                        var location = enumerator.Current;

                        if (!KeySet.Contains(location)) {
                            ++i;
                            continue;
                        }

                        world.Neighbourhood27(location, _neighbourhoodCache27, kind, entityId);
                        chunk = _neighbourhoodCache27.Chunks[13].V;
                        // Acquired before Clear so the reference outlives the cache reset; on
                        // success this acquisition is handed to the caller.
                        if (chunk != null) chunk.Acquire(CT.Unknown);

                        // Read before Clear empties the fetch.
                        var hasNeighbours = _neighbourhoodCache27.PendingCount() == 0;
                        _neighbourhoodCache27.Clear();
                        

                        if (hasNeighbours) {
                            if (i == 0) KeyQueue.Dequeue();
                            KeySet.Remove(location);
                            enumerator.Dispose();
                            return true;
                        }
                        // Not ready: the acquisition is undone and the search moves on to the next
                        // entry.
                        if (chunk != null) Chunk.Release(ref chunk, CT.Unknown);

                        ++i;
                    }

                    enumerator.Dispose();
                    chunk = null;
                    return false;
                }
            }

            /// <summary>
            /// Like TryDequeueChunkWithNeighbours27, but checks universe.IsInActiveChunk: inactive
            /// keys met at the head or during the scan are removed from the set rather than waited
            /// on.
            /// </summary>
            public bool TryDequeueActiveChunkWithNeighbours27(Universe universe, int peekDepthLimit, ChunkFetchKind kind, EntityId entityId, out Chunk chunk) {
                lock (this) {
                    while (true) {
                        if (KeyQueue.Count == 0) {
                            break;
                        }

                        var location = KeyQueue.Peek();
                        if (KeySet.Contains(location)) {
                            // A live head in an active chunk ends the cleanup; an inactive one
                            // leaves the set and is dequeued along with the stale entries.
                            if (universe.IsInActiveChunk(location)) {
                                break;
                            }
                            KeySet.Remove(location);
                        }
                        KeyQueue.Dequeue();
                    }

                    peekDepthLimit = Math.Min(peekDepthLimit, KeyQueue.Count);
                    var enumerator = KeyQueue.GetEnumerator();
                    var i = 0;

                    while (i < peekDepthLimit) {
                        if (!enumerator.MoveNext()) {
                            break;
                        }
                        var location = enumerator.Current;

                        if (!KeySet.Contains(location)) {
                            ++i;
                            continue;
                        }

                        if (!universe.IsInActiveChunk(location)) {
                            KeySet.Remove(location);
                            ++i;
                            continue;
                        }

                        universe.World.Neighbourhood27(location, _neighbourhoodCache27, kind, entityId);
                        chunk = _neighbourhoodCache27.Chunks[13].V;
                        if (chunk != null) chunk.Acquire(CT.Unknown);

                        var hasNeighbours = _neighbourhoodCache27.PendingCount() == 0;
                        _neighbourhoodCache27.Clear();

                        
                        if (hasNeighbours) {
                            if (i == 0) KeyQueue.Dequeue();
                            KeySet.Remove(location);
                            enumerator.Dispose();
                            return true;
                        }
                        if (chunk != null) Chunk.Release(ref chunk, CT.Unknown);

                        ++i;
                    }

                    enumerator.Dispose();
                    chunk = null;
                    return false;
                }
            }

            /// <summary>
            /// Returns the first live key within peekDepthLimit entries that passes filter, leaving
            /// it queued. filter runs under the store lock. The limit is not clamped here, but the
            /// enumerator ending stops the loop anyway.
            /// </summary>
            public bool PeekAhead(int peekDepthLimit, Func<ChunkKey, bool> filter, out ChunkKey chunk) {
                lock (this) {
                    while (true) {
                        if (KeyQueue.Count == 0) {
                            break;
                        }

                        var location = KeyQueue.Peek();
                        if (KeySet.Contains(location)) {
                            break;
                        }
                        KeyQueue.Dequeue();
                    }

                    var enumerator = KeyQueue.GetEnumerator();
                    var i = 0;

                    while (i < peekDepthLimit) {
                        if (!enumerator.MoveNext()) {
                            break;
                        }
                        var location = enumerator.Current;

                        if (!KeySet.Contains(location)) {
                            ++i;
                            continue;
                        }
                        if (!filter(location)) {
                            ++i;
                            continue;
                        }

                        enumerator.Dispose();
                        chunk = location;
                        return true;
                    }

                    enumerator.Dispose();
                    chunk = ChunkKey.Invalid;
                    return false;
                }
            }

            /// <summary>
            /// Among live keys in the first peekDepthLimit entries, picks the one nearest to the
            /// centre of reference, within distanceLimit, that passes filter.
            /// </summary>
            public bool PeekAheadNearest(int peekDepthLimit, ChunkKey reference, double distanceLimit, Func<ChunkKey, bool> filter, out ChunkKey chunk) {
                var foundKey = ChunkKey.Invalid;
                var foundRange = double.MaxValue;
                var referenceCenter = reference.CenterCoordinate().ToVector3D();
                // Squared once so it compares directly with squared distances: a limit of 32
                // becomes 1024.
                distanceLimit *= distanceLimit;

                lock (this) {
                    while (true) {
                        if (KeyQueue.Count == 0) {
                            break;
                        }

                        var location = KeyQueue.Peek();
                        if (KeySet.Contains(location)) {
                            break;
                        }
                        KeyQueue.Dequeue();
                    }

                    var enumerator = KeyQueue.GetEnumerator();
                    var i = 0;

                    while (i < peekDepthLimit) {
                        if (!enumerator.MoveNext()) {
                            break;
                        }
                        var location = enumerator.Current;

                        if (KeySet.Contains(location)) {
                            var dist = location.DistanceFromCenterSquared(referenceCenter);

                            if (dist <= distanceLimit) {
                                // filter runs only for candidates that would beat the current
                                // best, saving calls; on equal distances the earlier queue entry
                                // wins because the test is strict.
                                if (foundKey.IsInvalid() || dist < foundRange) {
                                    if (filter(location)) {
                                        foundKey = location;
                                        foundRange = dist;
                                    }
                                }
                            }
                        }

                        ++i;
                    }

                    enumerator.Dispose();
                    chunk = foundKey;
                    return !foundKey.IsInvalid();
                }
            }

            /// <summary>
            /// Considers only the head key. If Neighbourhood216TS succeeds, the key leaves both
            /// queue and set; otherwise it stays at the head and key still names it. An empty queue
            /// gives ChunkKey.Invalid.
            /// </summary>
            public bool TryDequeueChunkWithNeighbours216TS(World world, ChunkFetch chunks, ChunkFetchKind kind, EntityId entityId, out ChunkKey key) {
                lock (this) {
                    while (true) {
                        if (KeyQueue.Count == 0) {
                            key = ChunkKey.Invalid;
                            return false;
                        }
                        key = KeyQueue.Peek();
                        if (KeySet.Contains(key)) {
                            break;
                        }
                        KeyQueue.Dequeue();
                    }

                    if (world.Neighbourhood216TS(key, chunks, kind, entityId)) {
                        KeyQueue.Dequeue();
                        KeySet.Remove(key);
                        return true;
                    }

                    return false;
                }
            }

            /// <summary>
            /// Finds the same head key that TryDequeueChunkWithNeighbours216TS would use and
            /// requests its neighbourhood into chunksTemp, ignoring the result; nothing is removed.
            /// </summary>
            public void HintNextTryDequeueChunkWithNeighbours216TS(World world, ChunkFetch chunksTemp, ChunkFetchKind kind, EntityId entityId) {
                lock (this) {
                    var key = ChunkKey.Invalid;
                    while (true) {
                        if (KeyQueue.Count == 0) {
                            return;
                        }
                        key = KeyQueue.Peek();
                        if (KeySet.Contains(key)) {
                            break;
                        }
                        KeyQueue.Dequeue();
                    }

                    world.Neighbourhood216TS(key, chunksTemp, kind, entityId);
                }
            }

            /// <summary>
            /// Leaves the queue entry in place to be skipped later and returns whether the key was
            /// live. No event is Set.
            /// </summary>
            public bool Remove(ChunkKey key) {
                lock (this) {
                    Added.Remove(key);
                    return KeySet.Remove(key);
                }
            }

            /// <summary>
            /// Disposes the engine once; later calls find _storage null and do nothing. Runs
            /// without the store lock.
            /// </summary>
            public void Dispose() {
                if (_storage != null) {
                    _storage.Dispose();
                    _storage = null;
                }
            }

            /// <summary>
            /// Runs the engine's Update under the store lock, so the comparison sees a consistent
            /// KeySet and Added.
            /// </summary>
            public void FlushStorage() {
                lock (this) {
                    if (_storage != null) _storage.Update();
                }
            }

            /// <summary>
            /// Discards stale head entries until a live key is at the front, then returns it
            /// without removing it; an empty queue gives ChunkKey.Invalid and false.
            /// </summary>
            public bool Peek(out ChunkKey key) {
                lock (this) {
                    while (true) {
                        if (KeyQueue.Count == 0) {
                            key = ChunkKey.Invalid;
                            return false;
                        }

                        key = KeyQueue.Peek();
                        if (KeySet.Contains(key)) {
                            return true;
                        }

                        KeyQueue.Dequeue();
                    }
                }
            }

            /// <summary>
            /// Like Peek, but also takes the live key out of queue, set and Added, so a key popped
            /// before the next flush is never written as added.
            /// </summary>
            public bool Pop(out ChunkKey key) {
                lock (this) {
                    while (true) {
                        if (KeyQueue.Count == 0) {
                            key = ChunkKey.Invalid;
                            return false;
                        }

                        key = KeyQueue.Peek();
                        if (KeySet.Contains(key)) {
                            KeyQueue.Dequeue();
                            KeySet.Remove(key);
                            Added.Remove(key);
                            return true;
                        }

                        KeyQueue.Dequeue();
                    }
                }
            }

            public int Count() {
                lock (this) {
                    return KeySet.Count;
                }
            }

            /// <summary>
            /// Repeated registrations are allowed; List.Remove in UnregisterEvent drops only one of
            /// them.
            /// </summary>
            public void RegiserEvent(Event @event) {
                lock (this) {
                    _events.Add(@event);
                }
            }

            public void UnregisterEvent(Event @event) {
                lock (this) {
                    _events.Remove(@event);
                }
            }
        }
    }
}
