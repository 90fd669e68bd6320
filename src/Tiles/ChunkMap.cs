/*
 * Hash map from chunk keys to chunks that also keeps every entry on a doubly linked list in
 * insertion order. Each key's UniqueHash is masked to pick a bucket in _localChunks, and entries
 * in a bucket are chained through Chain, newest first. Next and Prev link entries across buckets:
 * _head is the newest entry, and Prev leads to older ones. Entries are taken from _allocator and
 * handed back with Release on Remove and Clear after their links are cleared. Values, Keys and
 * Entries all walk from newest to oldest.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Tiles {
    public sealed class ChunkMap {
        /// <summary>
        /// Chain links collisions within one bucket, Next points to the next newer entry and Prev
        /// to the next older one.
        /// </summary>
        public sealed class Entry {
            public Entry Chain;
            public Entry Next;
            public Entry Prev;
            public Chunk Chunk;
            /// <summary>
            /// Full hash used to tell apart keys that share a bucket; keys are compared only by
            /// this value.
            /// </summary>
            public long UniqueHash;
            /// <summary>
            /// Cached bucket index, so Clear can empty the bucket without rehashing.
            /// </summary>
            public int ChunkMapHash;
        }

        /// <summary>
        /// Wraps one bucket head so the array element can be updated in place through V.
        /// </summary>
        private struct EntryHolder {
            public Entry V;
        }

        private Entry _head;
        /// <summary>
        /// Incremented only when a new entry is added and decremented by Remove; Clear resets it to
        /// zero.
        /// </summary>
        public int Count;
        private readonly BatchedInstanceAllocator<Entry> _allocator;

        private readonly EntryHolder[] _localChunks = new EntryHolder[Constants.ClientLocalChunksCount];

        /// <summary>
        /// A foreach over this struct binds to the public GetEnumerator and its struct enumerator,
        /// while the interface forms box the enumerator.
        /// </summary>
        public struct ValuesEnumerable : IEnumerable<Chunk> {
            private readonly Entry _head;

            public ValuesEnumerable(Entry head)
            {
                _head = head;
            }

            public ValuesEnumerator GetEnumerator()
            {
                return new ValuesEnumerator(_head);
            }

            [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "PossibleInterfaceMemberAmbiguity")]
            IEnumerator<Chunk> IEnumerable<Chunk>.GetEnumerator() {
                return new ValuesEnumerator(_head);
            }

            [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "PossibleInterfaceMemberAmbiguity")]
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return new ValuesEnumerator(_head);
            }

            public struct ValuesEnumerator : IEnumerator<Chunk> {
                private Entry _entry;
                private Chunk _current;

                public ValuesEnumerator(Entry head)
                {
                    _entry = head;
                    _current = null;
                }

                public void Dispose()
                {
                    _current = null;
                    _entry = null;
                }

                /// <summary>
                /// Follows Prev, so chunks come newest first; Current is null once the end is
                /// reached.
                /// </summary>
                public bool MoveNext()
                {
                    if (_entry == null) {
                        _current = null;
                        return false;
                    }
                    _current = _entry.Chunk;
                    _entry = _entry.Prev;
                    return true;
                }

                public void Reset()
                {
                    throw new NotSupportedException();
                }

                public Chunk Current {
                    get { return _current; }
                }

                [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "PossibleInterfaceMemberAmbiguity")]
                object System.Collections.IEnumerator.Current
                {
                    get { return _current; }
                }
            }
        }

        public ChunkMap()
        {
            // Entries come from the shared chunk map entry allocator, batched 200 at a time.
            _allocator = new BatchedInstanceAllocator<Entry>(Allocator.ChunkMapEntryAllocator, 200);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Runtime.TargetedPatchingOptOut("")]
        public bool TryGetValue(ChunkKey key, out Chunk chunk) {
            var uniqueHash = key.UniqueHash;
            // The mask keeps the low 18 bits of the hash; for example, a hash of 262145 lands in
            // bucket 1. The chain is then walked for an exact UniqueHash match.
            var entry = _localChunks[(int)(uniqueHash & 262143)].V;
            while (entry != null && entry.UniqueHash != uniqueHash) {
                entry = entry.Chain;
            }
            chunk = entry != null ? entry.Chunk : null;
            return entry != null;
        }

        public void Set(Chunk chunk) {
            var uniqueHash = chunk.Key.UniqueHash;
            var chunkMapHash = (int)(uniqueHash & 262143);
            var head = _localChunks[chunkMapHash].V;

            var entry = head;
            while (entry != null) {
                if (entry.UniqueHash == uniqueHash) {
                    break;
                }
                entry = entry.Chain;
            }
            // An existing key keeps its entry and its list position; only the chunk is replaced.
            if (entry != null) {
                entry.Chunk = chunk;
                return;
            }
            Count++;
            entry = _allocator.Allocate();
            entry.ChunkMapHash = chunkMapHash;
            entry.UniqueHash = uniqueHash;
            entry.Chunk = chunk;
            // A new entry goes in front of both its bucket chain and the ordered list, and becomes
            // _head.
            entry.Chain = head;
            entry.Next = null;
            entry.Prev = _head;
            if (_head != null) _head.Next = entry;
            _head = entry;
            _localChunks[chunkMapHash].V = entry;
        }

        public void Clear() {
            if (_head != null) {
                var iter = _head;
                var locals = _localChunks;
                var allocator = _allocator;
                _head = null;

                // Prev is read before the entry is cleared and released. Every bucket holding an
                // entry is set to null because every entry goes.
                while (iter != null) {
                    var entry = iter;
                    iter = iter.Prev;
                    locals[entry.ChunkMapHash].V = null;
                    entry.Chunk = null;
                    entry.Chain = null;
                    entry.Next = null;
                    entry.Prev = null;
                    allocator.Release(ref entry);
                }
            }
            Count = 0;
        }

        public void Entries(Lyst<Chunk> result) {
            result.Clear();

            // Fills result newest first, after clearing it.
            for (var entry = _head; entry != null; entry = entry.Prev) {
                result.Add(entry.Chunk);
            }
        }

        public bool IsEmpty() {
            return null == _head;
        }

        public Chunk Remove(ChunkKey key) {
            var uniqueHash = key.UniqueHash;
            var chunkMapHash = (int)(uniqueHash & 262143);
            var entry = _localChunks[chunkMapHash].V;
            Entry priorEntry = null;
            while (entry != null) {
                if (entry.UniqueHash == uniqueHash) {
                    break;
                }
                priorEntry = entry;
                entry = entry.Chain;
            }
            if (entry != null) {
                Count--;
                // The bucket head is replaced when the entry was first in its chain; otherwise its
                // predecessor is linked past it.
                if (priorEntry != null) {
                    priorEntry.Chain = entry.Chain;
                } else {
                    _localChunks[chunkMapHash].V = entry.Chain;
                }

                // Unlinks the entry from the ordered list, moving _head to the next older entry
                // when the newest one is removed.
                if (_head == entry) _head = entry.Prev;
                if (entry.Next != null) entry.Next.Prev = entry.Prev;
                if (entry.Prev != null) entry.Prev.Next = entry.Next;
                entry.Next = null;
                entry.Prev = null;
                entry.Chain = null;
                // The chunk is read before the entry is released, and is returned to the caller.
                var chunk = entry.Chunk;
                entry.Chunk = null;
                _allocator.Release(ref entry);
                return chunk;
            }
            return null;
        }

        public bool Contains(ChunkKey key) {
            var uniqueHash = key.UniqueHash;
            var chunkMapHash = (int)(uniqueHash & 262143);
            var chunkEntry = _localChunks[chunkMapHash].V;
            for (var entry = chunkEntry; entry != null; entry = entry.Chain) {
                if (entry.UniqueHash == uniqueHash)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Lazy iterator over keys, newest first; it reads each Prev only after resuming, so the
        /// map should not change while it runs.
        /// </summary>
        public IEnumerable<ChunkKey> Keys()
        {
            for (var entry = _head; entry != null; entry = entry.Prev) {
                yield return entry.Chunk.Key;
            }
        }

        public ValuesEnumerable Values() {
            return new ValuesEnumerable(_head);
        }

        public int RemoveWhere(Func<ChunkKey, bool> func) {
            var removed = 0;
            Entry nextEntry;
            for (var entry = _head; entry != null; entry = nextEntry) {
                // The older neighbour is saved first because Remove clears the current entry's
                // Prev link.
                nextEntry = entry.Prev;
                if (!func(entry.Chunk.Key)) continue;
                Remove(entry.Chunk.Key);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// Like Set, but an existing chunk stays in place and the call returns false; it returns
        /// true only when a new entry was added.
        /// </summary>
        public bool SetIfUnset(Chunk chunk) {
            var uniqueHash = chunk.Key.UniqueHash;
            var chunkMapHash = (int)(uniqueHash & 262143);
            var head = _localChunks[chunkMapHash].V;

            var entry = head;
            while (entry != null) {
                if (entry.UniqueHash == uniqueHash) {
                    break;
                }
                entry = entry.Chain;
            }
            if (entry != null) {
                return false;
            }
            Count++;
            entry = _allocator.Allocate();
            entry.ChunkMapHash = chunkMapHash;
            entry.UniqueHash = uniqueHash;
            entry.Chunk = chunk;
            entry.Chain = head;
            entry.Next = null;
            entry.Prev = _head;
            if (_head != null) _head.Next = entry;
            _head = entry;
            _localChunks[chunkMapHash].V = entry;
            return true;
        }
    }
}
