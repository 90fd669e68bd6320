/*
 * Keeps a hash set of EntityId values with chained buckets over one slot array, hashing the Id
 * field and comparing whole values with ==. Add, Contains and Remove each walk the chain of one
 * bucket. Removed slots get a -1 hash and go onto a free list, which Add uses before taking a
 * fresh slot at _lastIndex. Each mutation bumps _version, so the struct Enumerator throws if the
 * set changed under it; it scans slots below _lastIndex and skips removed ones. RemoveAllRecursive
 * uses that enumerator to delete matching values, needing no list for the first hundred or so
 * matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Collections {
    public class EntityIdSet : IEnumerable<EntityId> {
        /// <summary>
        /// Holds the slot index plus one for the head of each chain, so the zero a fresh array
        /// holds means an empty bucket; Slot.Next instead stores a plain index, with -1 ending the
        /// chain.
        /// </summary>
        private int[] _buckets;

        private Slot[] _slots;

        private int _count;

        /// <summary>
        /// Number of slots handed out since the last reset; slots at or past it are unused, and it
        /// always equals _count plus the length of the free list.
        /// </summary>
        private int _lastIndex;

        /// <summary>
        /// Head of the chain of removed slots, linked through Next, or -1 when that chain is empty.
        /// </summary>
        private int _freeList;

        /// <summary>
        /// Bumped by every Add, Remove and Clear, even a Clear on an empty set, so open enumerators
        /// can detect the change.
        /// </summary>
        private int _version;

        public int Count {
            get {
                return _count;
            }
        }

        public EntityIdSet() {
            _lastIndex = 0;
            _count = 0;
            _freeList = -1;
            _version = 0;
        }

        public EntityIdSet(int capacity) {
            _lastIndex = 0;
            _count = 0;
            _freeList = -1;
            _version = 0;
            Initialize(capacity);
        }

        public void Clear() {
            if (_lastIndex > 0) {
                // Only the first _lastIndex slots can hold data, so only they are cleared; the
                // buckets are zeroed in full because any of them may point into that range.
                Array.Clear(_slots, 0, _lastIndex);
                Array.Clear(_buckets, 0, _buckets.Length);
                _lastIndex = 0;
                _count = 0;
                _freeList = -1;
            }
            ++_version;
        }

        public bool Contains(EntityId value) {
            if (_buckets != null) {
                // Masking the sign bit keeps the hash non-negative, so a removed slot's -1 hash
                // never matches and the modulo gives a valid bucket.
                var hashCode = value.Id.GetHashCode() & int.MaxValue;
                // Buckets store index plus one, hence the -1 here; an empty bucket yields -1 and
                // the loop does not run.
                for (var index = _buckets[hashCode % _buckets.Length] - 1; index >= 0; index = _slots[index].Next) {
                    if (_slots[index].HashCode == hashCode && _slots[index].Value == value)
                        return true;
                }
            }
            return false;
        }

        public bool Remove(EntityId value) {
            if (_buckets != null) {
                var hashCode = value.Id.GetHashCode() & int.MaxValue;
                var bucket = hashCode % _buckets.Length;
                var previous = -1;
                for (var i = _buckets[bucket] - 1; i >= 0; i = _slots[i].Next) {
                    if (_slots[i].HashCode == hashCode && _slots[i].Value == value) {
                        // Unlinking the first slot of a chain writes its successor back in
                        // plus-one form, so a Next of -1 leaves the bucket at 0, which means
                        // empty.
                        if (previous < 0)
                            _buckets[bucket] = _slots[i].Next + 1;
                        else
                            _slots[previous].Next = _slots[i].Next;
                        _slots[i].HashCode = -1;
                        _slots[i].Value = default(EntityId);
                        _slots[i].Next = _freeList;
                        --_count;
                        ++_version;
                        // When the last value goes, every slot below _lastIndex is removed, so the
                        // range restarts at zero and the free list is dropped; later adds reuse
                        // slots in order.
                        if (_count == 0) {
                            _lastIndex = 0;
                            _freeList = -1;
                        } else
                            _freeList = i;
                        return true;
                    }
                    previous = i;
                }
            }
            return false;
        }

        private void Initialize(int capacity) {
            var prime = PrimeHelper.GetSizingPrime(capacity);
            _buckets = new int[prime];
            _slots = new Slot[prime];
        }

        private void IncreaseCapacity() {
            // Only reached from Add when the free list is empty and _lastIndex equals the array
            // length, so _count here equals the full slot count.
            var prime = PrimeHelper.NextSizingPrime(_count);
            SetCapacity(prime);
        }

        /// <summary>
        /// Grows to a sizing prime for the requested capacity when there is no slot array yet or it
        /// is shorter; it does nothing otherwise, and on a fresh set SetCapacity skips the copy
        /// because _slots is null.
        /// </summary>
        public void EnsureCapacity(int capacity) {
            if (_slots == null || _slots.Length < capacity) {
                var sizingPrime = PrimeHelper.GetSizingPrime(capacity);
                SetCapacity(sizingPrime);
            }
        }

        /// <summary>
        /// Rebuilds every chain for the new size. Removed slots below _lastIndex keep their
        /// free-list link and are not relinked into buckets.
        /// </summary>
        private void SetCapacity(int newSize) {
            var destinationArray = new Slot[newSize];
            if (_slots != null)
                Array.Copy(_slots, 0, destinationArray, 0, _lastIndex);
            var buckets = new int[newSize];
            for (var i = 0; i < _lastIndex; ++i) {
                // A removed slot has a -1 hash, which would give a negative bucket index, and its
                // Next belongs to the free list, so it is skipped.
                if (destinationArray[i].HashCode < 0)
                    continue;
                var bucket = destinationArray[i].HashCode % newSize;
                // Each live slot is pushed onto the front of its new chain: the old head goes into
                // Next as a plain index, and the bucket takes this index plus one.
                destinationArray[i].Next = buckets[bucket] - 1;
                buckets[bucket] = i + 1;
            }
            _slots = destinationArray;
            _buckets = buckets;
        }

        public bool Add(EntityId value) {
            // A set built without a capacity allocates its arrays here, sized by PrimeHelper for
            // zero.
            if (_buckets == null) Initialize(0);
            var hashCode = value.Id.GetHashCode() & int.MaxValue;
            var bucket = hashCode % _buckets.Length;

            var chainLength = 0;
            // Scans the chain and returns false without changing anything if the value is already
            // present; it also counts the chain's length for the rehash check below.
            for (var i = _buckets[hashCode % _buckets.Length] - 1; i >= 0; i = _slots[i].Next) {
                if (_slots[i].HashCode == hashCode && _slots[i].Value == value)
                    return false;
                ++chainLength;
            }
            int slot;
            // A removed slot is taken first, and its Next holds the following free slot.
            if (_freeList >= 0) {
                slot = _freeList;
                _freeList = _slots[slot].Next;
            } else {
                // Growing rehashes every slot into a longer bucket array, so the bucket computed
                // above is stale and is taken again.
                if (_lastIndex == _slots.Length) {
                    IncreaseCapacity();
                    bucket = hashCode % _buckets.Length;
                }
                slot = _lastIndex;
                ++_lastIndex;
            }
            _slots[slot].HashCode = hashCode;
            _slots[slot].Value = value;
            _slots[slot].Next = _buckets[bucket] - 1;
            _buckets[bucket] = slot + 1;
            ++_count;
            ++_version;
            // A chain longer than 100 means many hashes share one bucket, so the table grows by a
            // quarter plus one, for example from 101 to 127, which spreads them over new
            // remainders.
            if (chainLength > 100) {
                SetCapacity(_buckets.Length + _buckets.Length / 4 + 1);
            }
            return true;
        }

        public Enumerator GetEnumerator() {
            return new Enumerator(this);
        }
        IEnumerator<EntityId> IEnumerable<EntityId>.GetEnumerator() {
            return GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        /// <summary>
        /// A struct that keeps a reference to the parent set and copies its version when created;
        /// any later Add, Remove or Clear makes MoveNext throw.
        /// </summary>
        public struct Enumerator : IEnumerator<EntityId> {
            private readonly EntityIdSet _parent;
            private readonly int _version;
            private int _index;
            private EntityId _current;
            internal const int DictEntry = 1;
            internal const int KeyValuePair = 2;

            public void Reset() {
                _index = 0;
                _current = new EntityId();
            }

            object IEnumerator.Current {
                get {
                    return Current;
                }
            }

            public EntityId Current {
                get {
                    return _current;
                }
            }

            internal Enumerator(EntityIdSet parent) {
                _parent = parent;
                _version = parent._version;
                _index = 0;
                _current = new EntityId();
            }

            public bool MoveNext() {
                if (_version != _parent._version)
                    ThrowHelper.InvalidOperationException();
                var lastIndex = _parent._lastIndex;
                for (; _index < lastIndex; ++_index) {
                    // Slots with a negative hash are removed ones left in place, so they are
                    // skipped; values come out in slot order, which differs from insertion order
                    // once freed slots are reused.
                    if (_parent._slots[_index].HashCode >= 0) {
                        _current = _parent._slots[_index].Value;
                        ++_index;
                        return true;
                    }
                }
                // Parks the index past the end so that later calls return false without scanning
                // again.
                _index = _parent._lastIndex + 1;
                _current = new EntityId();
                return false;
            }

            public void Dispose() {
            }
        }

        /// <summary>
        /// HashCode is the masked hash of Id, or -1 once the slot is removed; Next links the bucket
        /// chain while the slot is live and the free list after removal.
        /// </summary>
        internal struct Slot {
            internal int HashCode;
            internal EntityId Value;
            internal int Next;
        }

        /// <summary>
        /// Removes every value matching condition. Each recursion level finds the next match ahead
        /// of the shared enumerator, advances past it, recurses, and removes its match only while
        /// unwinding, so no Remove bumps the version while MoveNext is still in use. For {a, b, c}
        /// with a and c matching: level 0 holds a, level 1 skips b and holds c, reaches the end and
        /// removes c, then level 0 removes a.
        /// </summary>
        public void RemoveAllRecursive(Func<EntityId, bool> condition) {
            if (Count == 0)
                return;
            var itemIt = GetEnumerator();
            if (itemIt.MoveNext()) RecursiveRemoveAll(condition, ref itemIt, 0);
        }

        private void RecursiveRemoveAll(Func<EntityId, bool> condition, ref Enumerator enumerator, int depth) {
            // Past depth 100 the recursion stops and the remaining matches are collected into a
            // list, which bounds the stack depth; removal still waits until enumeration ends.
            if (depth > 100) {
                var toRemove = new Lyst<EntityId>();

                // Current is already valid here, because the caller recursed only after MoveNext
                // returned true, so a do-while tests it before advancing.
                do {
                    if (condition(enumerator.Current)) {
                        toRemove.Add(enumerator.Current);
                    }
                } while (enumerator.MoveNext());

                foreach (var remove in toRemove) Remove(remove);
                return;
            }

            // Skips non-matching values; reaching the end without another match ends this level
            // and lets the outer levels remove theirs.
            while (!condition(enumerator.Current))
                if (!enumerator.MoveNext()) return;

            var valueToMove = enumerator.Current;
            if (enumerator.MoveNext()) RecursiveRemoveAll(condition, ref enumerator, depth + 1);

            Remove(valueToMove);
        }
    }
}
