/*
 * Keeps pending chunk fetch requests in one ChunkKeyUniqueQueue per pair of fetch kind and entity,
 * where client mode and most kinds share a single null-entity queue. Peek builds a sorted snapshot
 * of the registered queue keys and moves one entry further on each call, so successive calls
 * rotate between queues instead of draining one. Peek never dequeues: a chunk leaves only through
 * Remove, which strips it from every queue and parks emptied queues for reuse, or through Clear.
 * SetNightTransitionMode changes which queues the next snapshot may include.
 */
using System;
using System.Collections.Generic;
using Dornenor.Collections;
using Dornenor.Tiles;

namespace Dornenor.Logic {
    // Because priority ordering is too fickle,
    // unification for overlaping keys goes to first-in gets to blend.
    public class ChunkRequestQueue {
        /// <summary>
        /// Emptied queues waiting to be handed out again, so a new queue object is allocated only
        /// when this stack is empty.
        /// </summary>
        private readonly Stack<ChunkKeyUniqueQueue> _freeQueues = new Stack<ChunkKeyUniqueQueue>();
        private readonly Dictionary<CRQKey, ChunkKeyUniqueQueue> _queues = new Dictionary<CRQKey, ChunkKeyUniqueQueue>();
        private readonly bool _clientMode;
        /// <summary>
        /// Scratch list for Remove, since keys can't be deleted from _queues while it is being
        /// enumerated.
        /// </summary>
        private readonly List<CRQKey> _cleanups = new List<CRQKey>();
        /// <summary>
        /// Snapshot of queue keys built by Peek, sorted by kind then entity id and possibly cut
        /// down to one kind; it can go stale, which Peek handles by skipping keys no longer in
        /// _queues.
        /// </summary>
        private readonly List<CRQKey> _sortedRequests = new List<CRQKey>();
        /// <summary>
        /// Next snapshot entry Peek will try; it survives between calls, which is what makes Peek
        /// rotate across queues.
        /// </summary>
        private int _sortedRequestsIndex = 0;

        private bool _nightTransitionActive;

        public ChunkRequestQueue(bool clientMode) {
            _clientMode = clientMode;
        }

        /// <summary>
        /// In server mode only the player radius hint, player chunk fetch and merchant totem kinds
        /// keep the entity id, giving each entity its own queue; every other kind, and every kind
        /// in client mode, folds to NullEntityId so all its requests land in one queue.
        /// </summary>
        private CRQKey MakeKey(ChunkFetchKind kind, EntityId entityId) {
            if (_clientMode) {
                entityId = EntityId.NullEntityId;
            } else {
                switch (kind) {
                case ChunkFetchKind.PlayerEntityChunkRadiusHint:
                case ChunkFetchKind.PlayerChunkFetch:
                case ChunkFetchKind.MerchantTotem: {
                    break;
                }
                default: {
                    entityId = EntityId.NullEntityId;
                    break;
                }
                }
            }

            return new CRQKey {
                EntityId = entityId,
                Kind = kind
            };
        }

        public bool RequestChunk(ChunkKey key, ChunkFetchKind kind, EntityId entityId) {
            var k = MakeKey(kind, entityId);
            ChunkKeyUniqueQueue queue;
            if (_queues.TryGetValue(k, out queue)) {
                return queue.Enqueue(key);
            }

            // A queue created here is only seen by Peek once the snapshot is rebuilt.
            queue = _freeQueues.Count > 0 ? _freeQueues.Pop() : new ChunkKeyUniqueQueue();
            _queues.Add(k, queue);
            return queue.Enqueue(key);
        }

        /// <summary>
        /// Returns the queue itself, registering an empty one if needed so the caller can enqueue
        /// directly; an empty queue left this way stays registered until a Remove call finds it
        /// empty.
        /// </summary>
        public ChunkKeyUniqueQueue RequestChunkKeyUniqueQueue(ChunkFetchKind kind, EntityId entityId) {
            var k = MakeKey(kind, entityId);
            ChunkKeyUniqueQueue queue;
            if (_queues.TryGetValue(k, out queue)) {
                return queue;
            }

            queue = _freeQueues.Count > 0 ? _freeQueues.Pop() : new ChunkKeyUniqueQueue();
            _queues.Add(k, queue);
            return queue;
        }

        /// <summary>
        /// Returns the head of the next non-empty queue in the snapshot without removing it. Each
        /// call rebuilds the snapshot at most once: if the remaining entries and a fresh snapshot
        /// all yield nothing, it gives ChunkKey.Invalid and false.
        /// </summary>
        public bool Peek(out ChunkKey key) {
            // The null chunk requests can't return anything useful.
            // There may be entity chunk requests in another queue though,
            // and looking through all queues for an alternative each time null chunk requests happened to dominate speed.
            var retried = false;

            while (true) {
                if (_sortedRequests.Count <= _sortedRequestsIndex) {
                    if (retried || _queues.Count == 0) {
                        key = ChunkKey.Invalid;
                        return false;
                    }
                    retried = true;
                    _sortedRequestsIndex = 0;
                    _sortedRequests.Clear();

                    // In night transition mode only kinds accepted by NightTransitionSynchonous
                    // are taken; if none of those has a queue, every queue is taken instead.
                    if (_nightTransitionActive) {
                        foreach (var q in _queues) {
                            if (NightTransitionSynchonous(q.Key.Kind)) {
                                _sortedRequests.Add(q.Key);
                            }
                        }
                        if (_sortedRequests.Count == 0) {
                            foreach (var q in _queues) {
                                _sortedRequests.Add(q.Key);
                            }
                        }
                    } else {
                        foreach (var q in _queues) {
                            _sortedRequests.Add(q.Key);
                        }
                    }

                    if (_sortedRequests.Count == 0) {
                        key = ChunkKey.Invalid;
                        return false;
                    }

                    // Lower kind values sort first and ties order by entity id, e.g. radius hint
                    // queues for entities 9, 2 and 5 come out as 2, 5, 9.
                    _sortedRequests.Sort(RequestSorterInstance);

                    // When the first kind is Synchronous or the player radius hint, entries of
                    // other kinds are cut, so Peeks rotate only among those queues until the
                    // snapshot is used up. With three players' radius hint queues, three
                    // successive Peeks visit each player once.
                    if (_sortedRequests[0].Kind == ChunkFetchKind.Synchronous) {
                        // Pick everything with highest priority.
                        for (var i = 1; i < _sortedRequests.Count; ++i) {
                            if (_sortedRequests[i].Kind != ChunkFetchKind.Synchronous) {
                                _sortedRequests.RemoveRange(i, _sortedRequests.Count - i);
                                break;
                            }
                        }
                    } else if (_sortedRequests[0].Kind == ChunkFetchKind.PlayerEntityChunkRadiusHint) {
                        // Pick everything with highest priority.
                        for (var i = 1; i < _sortedRequests.Count; ++i) {
                            if (_sortedRequests[i].Kind != ChunkFetchKind.PlayerEntityChunkRadiusHint){
                                _sortedRequests.RemoveRange(i, _sortedRequests.Count - i);
                                break;
                            }
                        }
                    }
                }

                // A key whose queue was removed since the snapshot was taken, or whose queue is
                // empty, is skipped and the loop tries the next entry.
                var chosenRequest = _sortedRequests[_sortedRequestsIndex++];
                ChunkKeyUniqueQueue queue;
                if (_queues.TryGetValue(chosenRequest, out queue)) {
                    if (queue.Peek(out key)) {
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the chunk from every queue, since one chunk may be requested under several kinds
        /// or entities. Any queue found empty, including ones left empty earlier, is parked and
        /// unregistered after the loop.
        /// </summary>
        public void Remove(ChunkKey key) {
            foreach (var q in _queues) {
                q.Value.Remove(key);
                if (q.Value.Count == 0) {
                    _freeQueues.Push(q.Value);
                    _cleanups.Add(q.Key);
                }
            }
            foreach (var c in _cleanups) {
                _queues.Remove(c);
            }
            _cleanups.Clear();
        }

        /// <summary>
        /// Parks every queue for reuse; resetting the snapshot makes the next Peek rebuild it.
        /// </summary>
        public void Clear() {
            foreach (var q in _queues) {
                var v = q.Value;
                v.Clear();
                _freeQueues.Push(v);
            }
            _queues.Clear();
            _cleanups.Clear();
            _sortedRequests.Clear();
            _sortedRequestsIndex = 0;
        }

        /// <summary>
        /// Looks only at the chunk renderer queue. The hand-built key with NullEntityId matches
        /// MakeKey because that kind folds to the null entity in both modes.
        /// </summary>
        public bool PeekTransientRequests(out ChunkKey chunkKey) {
            const ChunkFetchKind kind = ChunkFetchKind.ChunkRenderer;
            var key = new CRQKey { Kind = kind, EntityId = EntityId.NullEntityId };
            ChunkKeyUniqueQueue queue;
            if (_queues.TryGetValue(key, out queue)) {
                if (queue.Peek(out chunkKey)) {
                    return true;
                }
            }

            chunkKey = ChunkKey.Invalid;
            return false;
        }

        /// <summary>
        /// A mode change discards the snapshot so the next Peek rebuilds it under the new filter;
        /// setting the current mode again keeps the rotation position.
        /// </summary>
        public void SetNightTransitionMode(bool nightTransitionActive) {
            if (nightTransitionActive != _nightTransitionActive) {
                _sortedRequestsIndex = 0;
                _sortedRequests.Clear();
                _nightTransitionActive = nightTransitionActive;
            }
        }

        /// <summary>
        /// Splits the fetch kinds into those allowed in night transition snapshots and those held
        /// back; a kind in neither list throws ArgumentOutOfRangeException, so a new kind must be
        /// added to one group.
        /// </summary>
        public static bool NightTransitionSynchonous(ChunkFetchKind kind) {
            switch (kind) {
            case ChunkFetchKind.Synchronous:
            case ChunkFetchKind.PlayerAction:
            case ChunkFetchKind.LivingWorld:
            case ChunkFetchKind.NonPlayerEntityAction:
            case ChunkFetchKind.TileStateEntityPrefetcher:
            case ChunkFetchKind.MerchantTotem:
            case ChunkFetchKind.TotemTileRegionBatch:
            case ChunkFetchKind.LivingWorldGathering:
            case ChunkFetchKind.ImportExport:
            case ChunkFetchKind.AvatarPhysics:
            case ChunkFetchKind.EntityPhysics: {
                return true;
            }
            case ChunkFetchKind.PlayerEntityChunkRadiusHint:
            case ChunkFetchKind.ClientChunkSubscribe:
            case ChunkFetchKind.PlayerChunkFetch:
            case ChunkFetchKind.NonPlayerEntityChunkRadiusHint:
            case ChunkFetchKind.ClientLightingWorker:
            case ChunkFetchKind.ClientQuickRelight:
            case ChunkFetchKind.LightingServer:
            case ChunkFetchKind.DestructionEntity:
            case ChunkFetchKind.PathFinder:
            case ChunkFetchKind.LodServer:
            case ChunkFetchKind.ChunkRenderer:
            case ChunkFetchKind.ClientWorldManager:
            case ChunkFetchKind.DropChunks: {
                return false;
            }
            default:
                throw new ArgumentOutOfRangeException("kind", kind, null);
            }
        }

        /// <summary>
        /// Equality compares the kind and the entity's Id only. The hash shifts the kind 20 bits
        /// left and XORs the Id's hash, e.g. kind 3 with an Id hash of 7 gives 3145728 ^ 7 =
        /// 3145735.
        /// </summary>
        private struct CRQKey : IEquatable<CRQKey> {
            public EntityId EntityId;
            public ChunkFetchKind Kind;

            public bool Equals(CRQKey other) {
                return Kind == other.Kind && EntityId.Id == other.EntityId.Id;
            }

            public override bool Equals(object obj) {
                var v = (CRQKey)obj;
                return Kind == v.Kind && EntityId.Id == v.EntityId.Id;
            }

            public override int GetHashCode() {
                return (((int)Kind) << 20) ^ (EntityId.Id.GetHashCode());
            }
        }

        private static readonly RequestSorter RequestSorterInstance = new RequestSorter();

        /// <summary>
        /// Orders keys by kind value, then by entity Id; one static instance serves every Peek.
        /// </summary>
        private class RequestSorter : IComparer<CRQKey> {
            public int Compare(CRQKey x, CRQKey y) {
                var c = ((int)x.Kind).CompareTo((int)y.Kind);
                if (c != 0) {
                    return c;
                }
                return x.EntityId.Id.CompareTo(y.EntityId.Id);
            }
        }
    }
}
