using System;
using System.Threading;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Server {
    /// <summary>
    /// The server's completed chunks, as the game reads them, and the queue of chunks it still
    /// wants. A missing chunk becomes a request that the world manager's worker picks up
    /// (PeekDequeRequest), loads or generates, hands back with Complete, and then dequeues. The
    /// cache holds one CT.ServerChunkCache reference per chunk; every chunk it hands out carries a
    /// reference of the caller's. One lock guards everything, and waiting callers sleep on it until
    /// a completion pulses them.
    /// </summary>
    public sealed class ServerChunkCache : IDisposable {
        private sealed class Entry {
            public Chunk Chunk;
            public int LastUse;
        }

        /// <summary>
        /// A chunk nobody fetched, hinted or wrote for this long leaves the cache; the worker's
        /// cache or the database give it back when it is wanted again.
        /// </summary>
        private const int ExpiryMillis = 60000;
        private const int CleanupIntervalMillis = 5000;
        private const int SynchronousWaitMillis = 120000;

        /// <summary>
        /// Set whenever a request is queued; the world manager's worker sleeps on its WaitHandle.
        /// </summary>
        internal readonly ManualResetEventSlim _requestEvent = new ManualResetEventSlim(false);

        private readonly object _lock = new object();
        private readonly ChunkKeyMap<Entry> _chunks = new ChunkKeyMap<Entry>();
        private readonly ChunkRequestQueue _requests = new ChunkRequestQueue(false);
        private readonly Lyst<ChunkKey> _expired = new Lyst<ChunkKey>();
        private int _lastCleanup = Environment.TickCount;
        private bool _disposed;

        /// <summary>
        /// Called with the lock held. Returns the cached chunk and marks it used.
        /// </summary>
        private Chunk Lookup(ChunkKey key) {
            Entry entry;
            if (!_chunks.TryGetValue(key, out entry)) return null;
            entry.LastUse = Environment.TickCount;
            return entry.Chunk;
        }

        /// <summary>
        /// Called with the lock held.
        /// </summary>
        private void Request(ChunkKey key, ChunkFetchKind kind, EntityId entityId) {
            if (_requests.RequestChunk(key, kind, entityId)) {
                _requestEvent.Set();
            }
        }

        /// <summary>
        /// Called with the lock held. Sleeps until a completion or the deadline; false on timeout.
        /// </summary>
        private bool WaitForCompletion(int deadline, bool dontThrow) {
            if (_disposed) {
                if (dontThrow) return false;
                throw new ObjectDisposedException("ServerChunkCache");
            }
            var remaining = deadline - Environment.TickCount;
            if (remaining <= 0 || !Monitor.Wait(_lock, remaining)) {
                if (dontThrow) return false;
                throw new TimeoutException("Timed out waiting for a chunk to be generated.");
            }
            return true;
        }

        public bool FetchChunk(ChunkKey key, bool synchronousWait, bool synchronousWaitDontThrow, ChunkFetchKind kind, EntityId entityId, out Chunk chunk) {
            var deadline = Environment.TickCount + SynchronousWaitMillis;
            lock (_lock) {
                while (true) {
                    chunk = Lookup(key);
                    if (chunk != null) {
                        chunk.Acquire(CT.Unknown);
                        return true;
                    }
                    Request(key, synchronousWait ? ChunkFetchKind.Synchronous : kind, entityId);
                    if (!synchronousWait) return false;
                    if (!WaitForCompletion(deadline, synchronousWaitDontThrow)) return false;
                }
            }
        }

        /// <summary>
        /// Fills the empty active slots from the cache and requests the rest; at most
        /// MaxPendingRequests new requests when that is set. With synchronousWait it returns once
        /// every active slot is filled.
        /// </summary>
        public void FetchChunks(ChunkFetch fetches, bool synchronousWait, bool synchronousWaitDontThrow, ChunkFetchKind kind, EntityId entityId) {
            fetches.KnownLifetime = fetches.RequestWithKnownLifetime;
            var acquire = !fetches.KnownLifetime;
            var deadline = Environment.TickCount + SynchronousWaitMillis;
            lock (_lock) {
                while (true) {
                    var missing = 0;
                    for (var i = 0; i < fetches.Count; i++) {
                        if (!fetches.Actives[i] || fetches.Chunks[i].V != null) continue;
                        var chunk = Lookup(fetches.Keys[i]);
                        if (chunk != null) {
                            if (acquire) chunk.Acquire(CT.UnknownChunkFetch);
                            fetches.Chunks[i] = new ChunkHolder(chunk);
                            continue;
                        }
                        if (synchronousWait || fetches.MaxPendingRequests < 0 || missing < fetches.MaxPendingRequests) {
                            Request(fetches.Keys[i], synchronousWait ? ChunkFetchKind.Synchronous : kind, entityId);
                        }
                        missing++;
                    }
                    if (missing == 0 || !synchronousWait) return;
                    if (!WaitForCompletion(deadline, synchronousWaitDontThrow)) return;
                }
            }
        }

        /// <summary>
        /// All or nothing: true with every slot filled and acquired, or false with every slot
        /// empty and the missing chunks requested.
        /// </summary>
        public bool FetchChunksFully(ChunkFetch fetches, ChunkFetchKind kind, EntityId entityId) {
            lock (_lock) {
                var complete = true;
                for (var i = 0; i < fetches.Count; i++) {
                    var chunk = Lookup(fetches.Keys[i]);
                    fetches.Chunks[i].V = chunk;
                    if (chunk == null) {
                        complete = false;
                        Request(fetches.Keys[i], kind, entityId);
                    }
                }
                if (!complete) {
                    for (var i = 0; i < fetches.Count; i++) fetches.Chunks[i].V = null;
                    return false;
                }
                for (var i = 0; i < fetches.Count; i++) fetches.Chunks[i].V.Acquire(CT.UnknownChunkFetch);
                return true;
            }
        }

        public void HintChunks(ChunkKey[] chunks, int count, ChunkFetchKind kind, EntityId entityId) {
            lock (_lock) {
                for (var i = 0; i < count; i++) {
                    if (Lookup(chunks[i]) == null) Request(chunks[i], kind, entityId);
                }
            }
        }

        /// <summary>
        /// True when the chunk is already here; otherwise it is requested.
        /// </summary>
        public bool HintChunk(ChunkKey key, ChunkFetchKind kind, EntityId entityId) {
            lock (_lock) {
                if (Lookup(key) != null) return true;
                Request(key, kind, entityId);
                return false;
            }
        }

        /// <summary>
        /// Hints the chunk and its 26 neighbours; true when all 27 are here.
        /// </summary>
        public bool HintChunk27(ChunkKey key, ChunkFetchKind kind, EntityId entityId) {
            var all = true;
            lock (_lock) {
                for (var y = -8; y <= 8; y += 8) {
                    for (var z = -8; z <= 8; z += 8) {
                        for (var x = -8; x <= 8; x += 8) {
                            var neighbour = new ChunkKey(key.X + x, key.Y + y, key.Z + z);
                            if (!neighbour.WithinBounds()) continue;
                            if (Lookup(neighbour) != null) continue;
                            Request(neighbour, kind, entityId);
                            all = false;
                        }
                    }
                }
            }
            return all;
        }

        public bool ContainsChunk(ChunkKey key) {
            lock (_lock) {
                return _chunks.ContainsKey(key);
            }
        }

        /// <summary>
        /// A newer revision written by the game replaces whatever the cache holds.
        /// </summary>
        public void SetChunk(Chunk chunk) {
            Store(chunk, true);
        }

        /// <summary>
        /// A chunk the worker finished. A revision the game wrote in the meantime is kept.
        /// </summary>
        public void Complete(Chunk chunk) {
            Store(chunk, false);
        }

        private void Store(Chunk chunk, bool replace) {
            lock (_lock) {
                if (_disposed) return;
                Entry entry;
                if (_chunks.TryGetValue(chunk.Key, out entry)) {
                    if (replace && !ReferenceEquals(entry.Chunk, chunk)) {
                        chunk.Acquire(CT.ServerChunkCache);
                        var previous = entry.Chunk;
                        entry.Chunk = chunk;
                        Chunk.Release(ref previous, CT.ServerChunkCache);
                    }
                } else {
                    chunk.Acquire(CT.ServerChunkCache);
                    _chunks.Add(chunk.Key, new Entry {Chunk = chunk});
                    entry = _chunks[chunk.Key];
                }
                entry.LastUse = Environment.TickCount;
                Monitor.PulseAll(_lock);
            }
        }

        public void DropChunks(DroppedChunkRegion region) {
            lock (_lock) {
                for (var y = region.NearKey.Y; y <= region.FarKey.Y; y += 8) {
                    for (var z = region.NearKey.Z; z <= region.FarKey.Z; z += 8) {
                        for (var x = region.NearKey.X; x <= region.FarKey.X; x += 8) {
                            Evict(new ChunkKey(x, y, z));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called with the lock held.
        /// </summary>
        private void Evict(ChunkKey key) {
            Entry entry;
            if (!_chunks.TryGetValue(key, out entry)) return;
            _chunks.Remove(key);
            Chunk.Release(ref entry.Chunk, CT.ServerChunkCache);
        }

        /// <summary>
        /// Drops the chunks that went unused for ExpiryMillis; runs at most every
        /// CleanupIntervalMillis.
        /// </summary>
        public void Cleanup() {
            var now = Environment.TickCount;
            if (now - _lastCleanup < CleanupIntervalMillis) return;
            _lastCleanup = now;
            lock (_lock) {
                foreach (var pair in _chunks) {
                    if (now - pair.Value.LastUse > ExpiryMillis) _expired.Add(pair.Key);
                }
                for (var i = 0; i < _expired.Count; i++) Evict(_expired[i]);
                _expired.Clear();
            }
        }

        /// <summary>
        /// Sleeps until a request is queued or the timeout passes, then re-arms the event.
        /// </summary>
        public void WaitForEvent(int timeoutMillis) {
            _requestEvent.Wait(timeoutMillis);
            _requestEvent.Reset();
        }

        /// <summary>
        /// The next wanted chunk, left in the queue until DequeRequest. Requests for chunks that
        /// arrived meanwhile are dropped on the way.
        /// </summary>
        public bool PeekDequeRequest(out ChunkKey key) {
            lock (_lock) {
                while (_requests.Peek(out key)) {
                    if (!_chunks.ContainsKey(key)) return true;
                    _requests.Remove(key);
                }
                return false;
            }
        }

        public void DequeRequest(ChunkKey key) {
            lock (_lock) {
                _requests.Remove(key);
                // A key the worker could not complete wakes its waiters anyway, so they see the
                // miss and request it again instead of sleeping out their deadline.
                Monitor.PulseAll(_lock);
            }
        }

        public void SetNightTransitionMode(bool nightTransitionActive) {
            lock (_lock) {
                _requests.SetNightTransitionMode(nightTransitionActive);
            }
        }

        public void Dispose() {
            lock (_lock) {
                if (_disposed) return;
                _disposed = true;
                foreach (var pair in _chunks) {
                    var chunk = pair.Value.Chunk;
                    Chunk.Release(ref chunk, CT.ServerChunkCache);
                }
                _chunks.Clear();
                _requests.Clear();
                Monitor.PulseAll(_lock);
            }
            _requestEvent.Set();
            _requestEvent.Dispose();
        }
    }
}
