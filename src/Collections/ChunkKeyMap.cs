/*
 * Hash containers keyed on the 64-bit UniqueHash of a ChunkKey: a map from key to value, a set of
 * keys, a set of raw hashes, and a FIFO queue that refuses duplicates. The three tables fold the
 * hash to a 27-bit code, pick a bucket by modulo, chain colliding slots through index links, reuse
 * removed slots through a free list, and grow when slots run out or a chain passes 100 collisions.
 * Each insert and removal bumps a version counter, and the struct enumerators stop with an
 * exception once it changes. RemoveAllRecursive therefore walks first and removes afterwards. The
 * queue keeps order in a Queue<ChunkKey> and membership in a ChunkHashSet.
 */
using Plukit.Base;
using Dornenor.Tiles;
using System;
using System.Collections;
using System.Collections.Generic;


namespace Dornenor.Collections
{
    // Modified version of C# Dictionary<TKey, TValue> for TKey = ChunkKey
    // entries are matched by the precomputed ChunkKey.UniqueHash

    public class ChunkKeyMap<TValue> : IEnumerable<KeyValuePair<ChunkKey, TValue>>
    {
        /// <summary>
        /// Head slot index of each bucket's chain, -1 when the bucket is empty; created with the
        /// same length as _entries, so Resize must replace both together.
        /// </summary>
        private int[] _buckets;
        /// <summary>
        /// Entry slots; live ones have HashCode &gt;= 0, freed ones HashCode -1 and sit on the free
        /// list.
        /// </summary>
        private Entry[] _entries;
        /// <summary>
        /// Number of slots handed out so far, freed ones included; Resize, EntriesMove and the
        /// enumerator scan slots 0 to _count - 1.
        /// </summary>
        private int _count;
        /// <summary>
        /// Changed by inserts, overwrites, removals and non-empty clears, and compared by
        /// Enumerator.MoveNext to detect changes during a walk.
        /// </summary>
        private int _version;
        /// <summary>
        /// Most recently freed slot, with older freed slots chained through Entry.Next; -1 when
        /// there are none.
        /// </summary>
        private int _freeList;
        /// <summary>
        /// Slots currently on the free list, needed because _count alone does not shrink on Remove.
        /// </summary>
        private int _freeCount;

        /// <summary>
        /// Live entries only: for example, 6 slots handed out with 2 of them removed gives 4.
        /// </summary>
        public int Count
        {
            get { return _count - _freeCount; }
        }

        /// <summary>
        /// The getter reports a missing key through ThrowHelper.KeyNotFoundException; the setter
        /// adds a new key or overwrites an existing one without complaint.
        /// </summary>
        public TValue this[ChunkKey key]
        {
            get
            {
                var i = FindEntry(key);
                if (i < 0) ThrowHelper.KeyNotFoundException();
                return _entries[i].Value;
            }
            set
            {
                Insert(key, value, false);
            }
        }

        public ChunkKeyMap() : this(0) {
        }

        /// <summary>
        /// A capacity of 0 leaves both arrays null until the first Insert calls Initialize(0),
        /// which is why every lookup checks _buckets for null first.
        /// </summary>
        public ChunkKeyMap(int capacity) {
            if (capacity < 0) ThrowHelper.ArgumentOutOfRangeException();
            if (capacity > 0) Initialize(capacity);
        }

        public void Add(ChunkKey key, TValue value)
        {
            Insert(key, value, true);
        }

        /// <summary>
        /// Keeps the allocated arrays and only resets them, so the map keeps its size for reuse;
        /// returns without bumping _version when nothing was ever inserted.
        /// </summary>
        public void Clear()
        {
            if (_count <= 0) {
                return;
            }

            // Buckets use -1 for empty, so they must be refilled rather than zeroed, since 0 would
            // point at slot 0.
            for (var i = 0; i < _buckets.Length; i++) _buckets[i] = -1;
            // Only the first _count slots can hold data, and clearing them also drops references
            // held by Value.
            Array.Clear(_entries, 0, _count);
            _freeList = -1;
            _count = 0;
            _freeCount = 0;
            _version++;
        }

        /// <summary>
        /// Same bucket walk as FindEntry, returning only whether a match exists.
        /// </summary>
        public bool ContainsKey(ChunkKey key)
        {
            if (_buckets != null) {
                // Example: UniqueHash 0x0000000100000005 shifted right 32 gives 1, XOR gives
                // 0x0000000100000004, and masking to 27 bits leaves 4; with 7 buckets that is
                // bucket 4.
                var hashCode = (int)((key.UniqueHash ^ key.UniqueHash >> 32) & 0x7FFFFFFL);
                for (var i = _buckets[hashCode % _buckets.Length]; i >= 0; i = _entries[i].Next) {
                    // HashCode is compared first as a cheap filter; the full 64-bit hash then
                    // separates keys whose 27-bit codes coincide.
                    if (_entries[i].HashCode == hashCode && _entries[i].KeyUniqueHash == key.UniqueHash) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the slot index of the key, or -1 when absent or never allocated; used by the
        /// indexer getter, TrySwapValue and GetValueOrDefault.
        /// </summary>
        private int FindEntry(ChunkKey key) {
            if (_buckets != null) {
                var hashCode = (int)((key.UniqueHash ^ key.UniqueHash >> 32) & 0x7FFFFFFL);
                for (var i = _buckets[hashCode % _buckets.Length]; i >= 0; i = _entries[i].Next) {
                    if (_entries[i].HashCode == hashCode && _entries[i].KeyUniqueHash == key.UniqueHash) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Buckets and entries get the same prime size from PrimeHelper, and the free list starts
        /// empty.
        /// </summary>
        private void Initialize(int capacity)
        {
            var size = PrimeHelper.GetSizingPrime(capacity);
            _buckets = new int[size];
            for (var i = 0; i < _buckets.Length; i++) _buckets[i] = -1;
            _entries = new Entry[size];
            _freeList = -1;
        }

        /// <summary>
        /// With add true a present key throws ArgumentException; with add false its value is
        /// replaced in place. A new key goes into a freed slot when one exists, otherwise the next
        /// unused slot, growing first if all are used, and is pushed at the head of its bucket
        /// chain.
        /// </summary>
        private void Insert(ChunkKey key, TValue value, bool add)
        {
            if (_buckets == null) Initialize(0);
            var hashCode = (int)((key.UniqueHash ^ key.UniqueHash >> 32) & 0x7FFFFFFL);
            var targetBucket = hashCode % _buckets.Length;
            var collisionCount = 0;
            // Counts the chain length walked, which later decides whether the table is spread out.
            for (var i = _buckets[targetBucket]; i >= 0; i = _entries[i].Next)
            {
                if (_entries[i].HashCode == hashCode && _entries[i].KeyUniqueHash == key.UniqueHash)
                {
                    if (add) throw new ArgumentException("Duplicate entry");
                    // Overwriting keeps the slot and chain position, but still bumps _version, so
                    // open enumerators stop.
                    _entries[i].Value = value;
                    _version++;
                    return;
                }
                collisionCount++;
            }

            int index;
            // Reusing a freed slot leaves _count untouched and only shrinks _freeCount.
            if (_freeCount > 0)
            {
                index = _freeList;
                _freeList = _entries[index].Next;
                _freeCount--;
            }
            else
            {
                // This can only be reached with no free slots, so every slot up to _entries.Length
                // is live.
                if (_count == _entries.Length)
                {
                    Resize();
                    // The bucket count changed, so the bucket must be recomputed: a code of 20 is
                    // bucket 6 with 7 buckets but bucket 9 with 11.
                    targetBucket = hashCode % _buckets.Length;
                }
                index = _count;
                _count++;
            }

            _entries[index].HashCode = hashCode;
            // Pushes the new slot at the head of the chain, so the newest key of a bucket is found
            // first.
            _entries[index].Next = _buckets[targetBucket];
            _entries[index].KeyUniqueHash = key.UniqueHash;
            _entries[index].Value = value;
            _buckets[targetBucket] = index;
            _version++;

            // too many collisions in one bucket: spread the entries over more buckets
            if (collisionCount > 100) {
                // Grows by a quarter plus one, for example 100 slots become 126, and rehashes
                // every live entry with the new modulo.
                Resize(_entries.Length + (_entries.Length / 4) + 1);
            }
        }

        /// <summary>
        /// Takes the new size from PrimeHelper.NextSizingPrime of the current slot count.
        /// </summary>
        private void Resize()
        {
            Resize(PrimeHelper.NextSizingPrime(_count));
        }

        /// <summary>
        /// Slot indices are kept, so the free list threaded through the copied Next fields stays
        /// valid; only live slots are relinked into the new buckets.
        /// </summary>
        private void Resize(int newSize)
        {
            var newBuckets = new int[newSize];
            for (var i = 0; i < newBuckets.Length; i++) newBuckets[i] = -1;
            var newEntries = new Entry[newSize];
            Array.Copy(_entries, 0, newEntries, 0, _count);

            for (var i = 0; i < _count; i++)
            {
                // Freed slots have HashCode -1 and must not enter any bucket chain.
                if (newEntries[i].HashCode >= 0)
                {
                    var bucket = newEntries[i].HashCode % newSize;
                    newEntries[i].Next = newBuckets[bucket];
                    newBuckets[bucket] = i;
                }
            }
            _buckets = newBuckets;
            _entries = newEntries;
        }

        /// <summary>
        /// Copies every live value, in slot order, into the given Lyst and then clears the map, so
        /// the values leave the map rather than being shared.
        /// </summary>
        public void EntriesMove(Lyst<TValue> result)
        {
            result.Clear();
            var count = Count;
            // Count is read before the copy loop because the loop fills exactly that many
            // positions of the internal array.
            result.Prepare_internal(count);
            var arry = result.Internal;
            var jj = 0;
            for (var ii = 0; ii < _count; ++ii) {
                if(_entries[ii].HashCode >= 0) {
                    arry[jj++] = _entries[ii].Value;
                }
            }
            // Clear runs after the copy, since it wipes the entries the loop reads.
            Clear();
        }

        /// <summary>
        /// Unlinks the matching slot from its chain, marks it free with HashCode -1 and pushes it
        /// on the free list; returns false when the key is absent.
        /// </summary>
        public bool Remove(ChunkKey key)
        {
            if (_buckets != null)
            {
                var hashCode = (int)((key.UniqueHash ^ key.UniqueHash >> 32) & 0x7FFFFFFL);
                var bucket = hashCode % _buckets.Length;
                var last = -1;
                for (var i = _buckets[bucket]; i >= 0; i = _entries[i].Next)
                {
                    if (_entries[i].HashCode == hashCode && _entries[i].KeyUniqueHash == key.UniqueHash)
                    {
                        // When the match is the chain head the bucket itself must be redirected;
                        // otherwise the previous slot skips over it.
                        if (last < 0) _buckets[bucket] = _entries[i].Next;
                        else _entries[last].Next = _entries[i].Next;
                        // HashCode -1 is what Resize, EntriesMove and the enumerator test to skip
                        // the slot.
                        _entries[i].HashCode = -1;
                        // Next now threads the free list instead of the bucket chain.
                        _entries[i].Next = _freeList;
                        _entries[i].KeyUniqueHash = default(ChunkKey).UniqueHash;
                        _entries[i].Value = default(TValue);
                        _freeList = i;
                        _freeCount++;
                        _version++;
                        return true;
                    }
                    last = i;
                }
            }
            return false;
        }

        /// <summary>
        /// An inlined copy of the FindEntry walk that also hands back the value, with
        /// default(TValue) when missing.
        /// </summary>
        public bool TryGetValue(ChunkKey key, out TValue value)
        {
            if (_buckets != null)
            {
                var hashCode = (int)((key.UniqueHash ^ key.UniqueHash >> 32) & 0x7FFFFFFL);
                for (var i = _buckets[hashCode % _buckets.Length]; i >= 0; i = _entries[i].Next)
                {
                    if (_entries[i].HashCode == hashCode && _entries[i].KeyUniqueHash == key.UniqueHash)
                    {
                        value = _entries[i].Value;
                        return true;
                    }
                }
            }
            value = default(TValue);
            return false;
        }

        /// <summary>
        /// Replaces the value of an existing key and returns the old one; a missing key is not
        /// added. It leaves _version unchanged, so open enumerators continue.
        /// </summary>
        public bool TrySwapValue(ChunkKey key, TValue swapValue, out TValue value)
        {
            var entryIndex = FindEntry(key);
            if (entryIndex >= 0)
            {
                value = _entries[entryIndex].Value;
                _entries[entryIndex].Value = swapValue;
                return true;
            }
            value = default(TValue);
            return false;
        }

        /// <summary>
        /// Returns default(TValue) for a missing key, so callers cannot tell a missing key from a
        /// stored default.
        /// </summary>
        internal TValue GetValueOrDefault(ChunkKey key)
        {
            var i = FindEntry(key);
            if (i >= 0) return _entries[i].Value;
            return default(TValue);
        }

        /// <summary>
        /// foreach on the map binds to this struct enumerator directly, without boxing.
        /// </summary>
        public Enumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        IEnumerator<KeyValuePair<ChunkKey, TValue>> IEnumerable<KeyValuePair<ChunkKey, TValue>>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Returns early on an empty map and primes the enumerator on the first entry, since
        /// RecursiveRemoveAll expects Current to be valid.
        /// </summary>
        public void RemoveAllRecursive(Func<KeyValuePair<ChunkKey, TValue>, bool> condition)
        {
            if (Count == 0) {
                return;
            }
            var iterator = GetEnumerator();
            if (!iterator.MoveNext()) {
                return;
            }
            RecursiveRemoveAll(condition, ref iterator, 0);
        }

        // recursively removes every entry matching the condition
        // each call holds one matching key and removes it once the rest of the map has been walked
        // depth         a safe guard against a deep recursion
        // enumerator    the map iterator position
        // condition     a boolean operator for each key-value pair
        private void RecursiveRemoveAll(Func<KeyValuePair<ChunkKey, TValue>, bool> condition, ref Enumerator enumerator, int depth)
        {
            // Past 101 nested calls the remaining matches are gathered in a list and removed after
            // the loop, bounding the stack depth.
            if (depth > 100) {
                var list = new Lyst<ChunkKey>();
                do {
                    if (condition(enumerator.Current)) {
                        list.Add(enumerator.Current.Key);
                    }
                } while (enumerator.MoveNext());
                foreach (var key in list) Remove(key);
                return;
            }

            // Skips non-matching entries; running off the end means nothing further to hold, so
            // the unwinding calls begin removing.
            while (!condition(enumerator.Current)) {
                if (!enumerator.MoveNext()) {
                    return;
                }
            }

            // we already know enumerator.Current has a matching key: safe to backup that key
            // and do not need to continue doing the check on it
            var key0 = enumerator.Current.Key;

            // do the same thing with what remains in the map
            if (enumerator.MoveNext()) {
                // Example: entries A, B, C with A and C matching; the first call holds A, the
                // nested call skips B and holds C, MoveNext then returns false, C is removed, and
                // on return A is removed.
                RecursiveRemoveAll(condition, ref enumerator, depth + 1);
            }

            // got to do the removal at the "leaf" of the call stack so we do not affect the
            // parts of the map that we had yet to go through
            Remove(key0);
        }

        /// <summary>
        /// One slot of the table; Value is the only field carrying user data, the rest is
        /// bookkeeping.
        /// </summary>
        private struct Entry
        {
            /// <summary>
            /// The full 64-bit key identity, from which the enumerator rebuilds the ChunkKey.
            /// </summary>
            public long KeyUniqueHash;
            /// <summary>
            /// 27-bit folded hash, or -1 while the slot is free.
            /// </summary>
            public int HashCode;
            /// <summary>
            /// Next slot in the bucket chain, or in the free list when the slot is free; -1 ends
            /// either.
            /// </summary>
            public int Next;
            public TValue Value;
        }

        /// <summary>
        /// Walks slots 0 to _count - 1 in slot order, skipping freed ones; Reset is not supported.
        /// </summary>
        public struct Enumerator : IEnumerator<KeyValuePair<ChunkKey, TValue>>
        {
            private readonly ChunkKeyMap<TValue> _parent;
            /// <summary>
            /// Snapshot of the map's version at creation, compared on every MoveNext.
            /// </summary>
            private readonly int _version;
            private int _index;
            private KeyValuePair<ChunkKey, TValue> _current;

            internal const int DictEntry = 1;
            internal const int KeyValuePair = 2;

            public void Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }

            public KeyValuePair<ChunkKey, TValue> Current
            {
                get
                {
                    return _current;
                }
            }

            /// <summary>
            /// Starts before the first entry; Current is a default pair until MoveNext succeeds.
            /// </summary>
            internal Enumerator(ChunkKeyMap<TValue> parent)
            {
                this._parent = parent;
                this._version = parent._version;
                this._index = 0;
                this._current = new KeyValuePair<ChunkKey, TValue>();
            }

            public bool MoveNext()
            {
                // Any insert, overwrite, removal or non-empty clear since creation is reported
                // through ThrowHelper.InvalidOperationException.
                if (this._version != this._parent._version) ThrowHelper.InvalidOperationException();

                // The unsigned compare also rejects a negative index.
                while ((uint)this._index < (uint)this._parent._count)
                {
                    if (this._parent._entries[_index].HashCode >= 0)
                    {
                        // Builds a fresh pair each step, with the key rebuilt from the stored
                        // 64-bit hash.
                        _current = new KeyValuePair<ChunkKey, TValue>(new ChunkKey(this._parent._entries[_index].KeyUniqueHash), this._parent._entries[_index].Value);
                        this._index++;
                        return true;
                    }
                    this._index++;
                }

                // Parks the index past _count so further calls keep returning false without
                // rescanning.
                this._index = this._parent._count + 1;
                this._current = new KeyValuePair<ChunkKey, TValue>();
                return false;
            }

            public void Dispose()
            {
            }
        }

    }

    /// <summary>
    /// Same design as ChunkKeyMap without values, but buckets store slot index plus one so a zeroed
    /// array means all buckets are empty.
    /// </summary>
    public class ChunkKeySet : IEnumerable<ChunkKey>
    {
        /// <summary>
        /// Slot index plus one of each chain head; 0 means empty.
        /// </summary>
        private int[] _buckets;
        private ChunkKey[] _values;
        /// <summary>
        /// Zero-based next slot for each slot, -1 ending a chain or the free list.
        /// </summary>
        private int[] _nexts;
        /// <summary>
        /// Live keys; unlike ChunkKeyMap this is the true count.
        /// </summary>
        private int _count;
        /// <summary>
        /// One past the highest slot ever used since the set was last emptied; scans stop here.
        /// </summary>
        private int _lastIndex;
        /// <summary>
        /// Head of the free list threaded through _nexts, -1 when empty.
        /// </summary>
        private int _freeList;
        private int _version;

        public int Count
        {
            get
            {
                return this._count;
            }
        }

        public ChunkKeySet() {
            _lastIndex = 0;
            _count = 0;
            _freeList = -1;
            _version = 0;
        }

        public ChunkKeySet(int capacity) {
            _lastIndex = 0;
            _count = 0;
            _freeList = -1;
            _version = 0;

            Initialize(capacity);
        }

        /// <summary>
        /// Zeroing works for all three arrays because buckets are stored plus one; the version is
        /// bumped even when the set is already empty.
        /// </summary>
        public void Clear() {
            if (_lastIndex > 0) {
                Array.Clear(_values, 0, _lastIndex);
                Array.Clear(_nexts, 0, _lastIndex);
                Array.Clear(_buckets, 0, _buckets.Length);
                _lastIndex = 0;
                _count = 0;
                _freeList = -1;
            }
            ++_version;
        }

        public bool Contains(ChunkKey value) {
            if (_buckets != null) {
                var hashCode = (int)((value.UniqueHash ^ value.UniqueHash >> 32) & 0x7FFFFFFL);
                // The minus one turns the stored head back into a slot index, so an empty bucket
                // gives -1 and the loop does not run.
                for (var i = _buckets[hashCode % _buckets.Length] - 1; i >= 0; i = _nexts[i]) {
                    if (_values[i].UniqueHash == value.UniqueHash) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Unlinks the matching slot, overwrites it with ChunkKey.Invalid, and pushes it on the
        /// free list; returns false when absent.
        /// </summary>
        public bool Remove(ChunkKey value) {
            if (_buckets != null) {
                var hashCode = (int)((value.UniqueHash ^ value.UniqueHash >> 32) & 0x7FFFFFFL);
                var bucketIndex = hashCode % _buckets.Length;
                var previous = -1;
                for (var i = _buckets[bucketIndex] - 1; i >= 0; i = _nexts[i]) {
                    if (_values[i].UniqueHash == value.UniqueHash) {
                        if (previous < 0) {
                            // A chain end of -1 stores back as 0, the empty-bucket value.
                            _buckets[bucketIndex] = _nexts[i] + 1;
                        } else {
                            _nexts[previous] = _nexts[i];
                        }
                        _values[i] = ChunkKey.Invalid;
                        _nexts[i] = _freeList;
                        _count--;
                        _version++;
                        // When the last key leaves, every chain is already unlinked, so slot use
                        // restarts at 0 and the free list is dropped.
                        if (_count == 0) {
                            _lastIndex = 0;
                            _freeList = -1;
                        } else {
                            _freeList = i;
                        }
                        return true;
                    }
                    previous = i;
                }
            }
            return false;
        }

        /// <summary>
        /// Allocates all three arrays at one prime size; zeroed buckets are already empty.
        /// </summary>
        private void Initialize(int capacity) {
            var size         = PrimeHelper.GetSizingPrime(capacity);
            _buckets         = new int[size];
            _values          = new ChunkKey[size];
            _nexts           = new int[size];
        }

        /// <summary>
        /// Reached only with no free slots, so _count equals _lastIndex and the array is full.
        /// </summary>
        private void IncreaseCapacity() {
            var newSize = PrimeHelper.NextSizingPrime(_count);
            SetCapacity(newSize);
        }

        /// <summary>
        /// Ensures that the capacity of this Set is at least the specified <paramref name="capacity"/>.
        /// </summary>
        /// <param name="capacity">The minimum capacity to ensure.</param>
        public void EnsureCapacity(int capacity) {
            // Also works on a set with no arrays yet, since SetCapacity then copies nothing.
            if (_values == null || _values.Length < capacity) {
                int newSize = PrimeHelper.GetSizingPrime(capacity);
                SetCapacity(newSize);
            }
        }

        private void SetCapacity(int newSize) {
            var newValues = new ChunkKey[newSize];
            var newNexts = new int[newSize];

            if (_values != null) {
                Array.Copy(_values,    0, newValues,    0, _lastIndex);
                Array.Copy(_nexts,     0, newNexts,     0, _lastIndex);
            }

            var newBuckets = new int[newSize];
            // Rebuilds every live chain for the new modulus; removed slots up to _lastIndex keep
            // their copied next links, so the free list stays intact.
            for (var i = 0; i < _lastIndex; i++) {
                if (newValues[i].UniqueHash == ChunkKey.Invalid.UniqueHash) continue;
                var hashCode = (int)((newValues[i].UniqueHash ^ newValues[i].UniqueHash >> 32) & 0x7FFFFFFL);
                var bucket = hashCode % newSize;
                // Links each live slot at the head of its new bucket, converting the stored
                // plus-one head back to zero-based.
                newNexts[i] = newBuckets[bucket] - 1;
                newBuckets[bucket] = i + 1;
            }
            _values = newValues;
            _nexts = newNexts;
            _buckets = newBuckets;
        }

        /// <summary>
        /// Returns false without changes when the key is already present; otherwise stores it in a
        /// freed slot or the next unused one and links it at its bucket head.
        /// </summary>
        public bool Add(ChunkKey value) {
            if (_buckets == null) Initialize(0);
            var hashCode = (int)((value.UniqueHash ^ value.UniqueHash >> 32) & 0x7FFFFFFL);
            var bucket = hashCode % _buckets.Length;
            var collisionCount = 0;
            for (var i = _buckets[bucket] - 1; i >= 0; i = _nexts[i]) {
                if (_values[i].UniqueHash == value.UniqueHash) {
                    // Duplicates are detected by full 64-bit hash equality.
                    return false;
                }

                collisionCount++;
            }

            int index;
            if (_freeList >= 0) {
                index = _freeList;
                _freeList = _nexts[index];
            } else {
                // Free slots are used first, so growth happens only when every slot below
                // _lastIndex is live.
                if (_lastIndex == _values.Length) {
                    IncreaseCapacity();
                    // The modulo changed with the resize, so the bucket is recomputed.
                    bucket = hashCode % _buckets.Length;
                }
                index = _lastIndex;
                ++_lastIndex;
            }

            _values[index] = value;
            _nexts[index] = _buckets[bucket] - 1;
            // Stored as index plus one, keeping 0 free to mean an empty bucket.
            _buckets[bucket] = index + 1;
            _count++;
            _version++;

            // too many collisions in one bucket: spread the values over more buckets
            if (collisionCount > 100)
            {
                // Example: 100 buckets become 126, and every live key is relinked.
                SetCapacity(_buckets.Length + _buckets.Length / 4 + 1);
            }
            return true;
        }

        public Enumerator GetEnumerator() {
            return new Enumerator(this);
        }

        IEnumerator<ChunkKey> IEnumerable<ChunkKey>.GetEnumerator() {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        /// <summary>
        /// Returns early on an empty set and primes the enumerator, since RecursiveRemoveAll reads
        /// Current before moving.
        /// </summary>
        public void RemoveAllRecursive(Func<ChunkKey, bool> condition)
        {
            if (Count == 0) {
                return;
            }

            var iterator = GetEnumerator();
            if (!iterator.MoveNext()) {
                return;
            }

            RecursiveRemoveAll(condition, ref iterator, 0);
        }

        // recursively removes every key matching the condition
        // each call holds one matching key and removes it once the rest of the set has been walked
        // depth        a safe guard against a deep recursion
        // enumerator   the set iterator position
        // condition    a boolean operator for each key
        private void RecursiveRemoveAll(Func<ChunkKey, bool> condition, ref Enumerator enumerator, int depth)
        {
            // Past 101 nested calls the rest of the walk collects matches into a list and removes
            // them afterwards, bounding stack depth.
            if (depth > 100) {
                var list = new Lyst<ChunkKey>();
                do {
                    if (condition(enumerator.Current)) {
                        list.Add(enumerator.Current);
                    }
                } while (enumerator.MoveNext());
                foreach (var key in list) Remove(key);
                return;
            }

            while (!condition(enumerator.Current)) {
                if (!enumerator.MoveNext()) {
                    return;
                }
            }

            // we already know enumerator.Current has a matching key: safe to backup that key
            // and do not need to continue doing the check on it
            var key0 = enumerator.Current;

            // do the same thing with what remains in the map
            if (enumerator.MoveNext())
            {
                RecursiveRemoveAll(condition, ref enumerator, depth + 1);
            }

            // got to do the removal at the "leaf" of the call stack so we do not affect the
            // parts of the map that we had yet to go through
            Remove(key0);
        }

        /// <summary>
        /// Scans slots 0 to _lastIndex - 1 in slot order; Reset is not supported.
        /// </summary>
        public struct Enumerator : IEnumerator<ChunkKey>
        {
            private readonly ChunkKeySet _parent;
            private readonly int _version;
            private int _index;
            private ChunkKey _current;

            internal const int DictEntry = 1;
            internal const int KeyValuePair = 2;

            public void Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }

            public ChunkKey Current
            {
                get
                {
                    return _current;
                }
            }

            internal Enumerator(ChunkKeySet parent)
            {
                this._parent = parent;
                this._version = parent._version;
                this._index = 0;
                this._current = ChunkKey.Invalid;
            }

            public bool MoveNext()
            {
                // Add, Remove and Clear all bump the version, so any of them during a walk throws
                // on the next step.
                if (this._version != this._parent._version) ThrowHelper.InvalidOperationException();

                while ((uint)this._index < (uint)this._parent._lastIndex)
                {
                    // A slot counts as empty when its UniqueHash equals long.MaxValue.
                    if (this._parent._values[_index].UniqueHash != long.MaxValue) {
                        _current = this._parent._values[_index];
                        this._index++;
                        return true;
                    }
                    this._index++;
                }

                // Parks the index past _lastIndex so later calls return false immediately.
                this._index = this._parent._lastIndex + 1;
                this._current = ChunkKey.Invalid;
                return false;
            }

            public void Dispose()
            {
            }
        }
    }

    // a copy of ChunkKeySet that stores the precomputed long unique hashes of ChunkKeys instead of the keys
    public class ChunkHashSet : IEnumerable<long>
    {
        /// <summary>
        /// Same layout as ChunkKeySet: buckets hold slot index plus one, 0 meaning empty.
        /// </summary>
        private int[] _buckets;
        /// <summary>
        /// Stored hashes; long.MaxValue marks a removed slot below _lastIndex.
        /// </summary>
        private long[] _values;
        private int[] _nexts;
        private int _count;
        private int _lastIndex;
        private int _freeList;
        private int _version;

        public int Count
        {
            get
            {
                return this._count;
            }
        }

        public ChunkHashSet() {
            _lastIndex = 0;
            _count = 0;
            _freeList = -1;
            _version = 0;
        }

        public ChunkHashSet(int capacity) {
            _lastIndex = 0;
            _count = 0;
            _freeList = -1;
            _version = 0;

            Initialize(capacity);
        }

        public void Clear() {
            if (_lastIndex > 0) {
                Array.Clear(_values, 0, _lastIndex);
                Array.Clear(_nexts, 0, _lastIndex);
                Array.Clear(_buckets, 0, _buckets.Length);
                _lastIndex = 0;
                _count = 0;
                _freeList = -1;
            }
            ++_version;
        }

        /// <summary>
        /// Hashes the value exactly as ChunkKeySet hashes UniqueHash, so the same key lands in the
        /// same bucket for the same table size.
        /// </summary>
        public bool Contains(long value) {
            if (_buckets != null) {
                var hashCode = (int)((value ^ value >> 32) & 0x7FFFFFFL);
                for (var i = _buckets[hashCode % _buckets.Length] - 1; i >= 0; i = _nexts[i]) {
                    if (_values[i] == value) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Unlinks, writes the long.MaxValue marker and frees the slot; with the last value gone,
        /// slot use restarts at 0.
        /// </summary>
        public bool Remove(long value) {
            if (_buckets != null) {
                var hashCode = (int)((value ^ value >> 32) & 0x7FFFFFFL);
                var bucketIndex = hashCode % _buckets.Length;
                var previous = -1;
                for (var i = _buckets[bucketIndex] - 1; i >= 0; i = _nexts[i]) {
                    if (_values[i] == value) {
                        if (previous < 0) {
                            _buckets[bucketIndex] = _nexts[i] + 1;
                        } else {
                            _nexts[previous] = _nexts[i];
                        }
                        // The marker lets SetCapacity and the enumerator skip this slot.
                        _values[i] = long.MaxValue;
                        _nexts[i] = _freeList;
                        _count--;
                        _version++;
                        if (_count == 0) {
                            _lastIndex = 0;
                            _freeList = -1;
                        } else {
                            _freeList = i;
                        }
                        return true;
                    }
                    previous = i;
                }
            }
            return false;
        }

        private void Initialize(int capacity) {
            var size         = PrimeHelper.GetSizingPrime(capacity);
            _buckets         = new int[size];
            _values          = new long[size];
            _nexts           = new int[size];
        }

        private void IncreaseCapacity() {
            var newSize = PrimeHelper.NextSizingPrime(_count);
            SetCapacity(newSize);
        }

        /// <summary>
        /// Ensures that the capacity of this Set is at least the specified <paramref name="capacity"/>.
        /// </summary>
        /// <param name="capacity">The minimum capacity to ensure.</param>
        public void EnsureCapacity(int capacity) {
            if (_values == null || _values.Length < capacity) {
                int newSize = PrimeHelper.GetSizingPrime(capacity);
                SetCapacity(newSize);
            }
        }

        /// <summary>
        /// Copies slots up to _lastIndex, then relinks only those not holding long.MaxValue;
        /// removed slots keep their copied links, so the free list survives.
        /// </summary>
        private void SetCapacity(int newSize) {
            var newValues = new long[newSize];
            var newNexts = new int[newSize];

            if (_values != null) {
                Array.Copy(_values,    0, newValues,    0, _lastIndex);
                Array.Copy(_nexts,     0, newNexts,     0, _lastIndex);
            }

            var newBuckets = new int[newSize];
            for (var i = 0; i < _lastIndex; i++) {
                // Removed slots stay out of every bucket chain.
                if (newValues[i] == long.MaxValue) continue;
                var hashCode = (int)((newValues[i] ^ newValues[i] >> 32) & 0x7FFFFFFL);
                var bucket = hashCode % newSize;
                newNexts[i] = newBuckets[bucket] - 1;
                newBuckets[bucket] = i + 1;
            }
            _values = newValues;
            _nexts = newNexts;
            _buckets = newBuckets;
        }

        /// <summary>
        /// Returns false for a value already present; otherwise reuses a freed slot or takes the
        /// next one, growing and recomputing the bucket first when full.
        /// </summary>
        public bool Add(long value) {
            if (_buckets == null) Initialize(0);
            var hashCode = (int)((value ^ value >> 32) & 0x7FFFFFFL);
            var bucket = hashCode % _buckets.Length;
            var collisionCount = 0;
            for (var i = _buckets[bucket] - 1; i >= 0; i = _nexts[i]) {
                if (_values[i] == value) {
                    return false;
                }

                collisionCount++;
            }

            int index;
            if (_freeList >= 0) {
                index = _freeList;
                _freeList = _nexts[index];
            } else {
                if (_lastIndex == _values.Length) {
                    IncreaseCapacity();
                    bucket = hashCode % _buckets.Length;
                }
                index = _lastIndex;
                ++_lastIndex;
            }

            _values[index] = value;
            _nexts[index] = _buckets[bucket] - 1;
            _buckets[bucket] = index + 1;
            _count++;
            _version++;

            // too many collisions in one bucket: spread the values over more buckets
            if (collisionCount > 100)
            {
                // Example: 50 buckets become 63.
                SetCapacity(_buckets.Length + _buckets.Length / 4 + 1);
            }
            return true;
        }

        public Enumerator GetEnumerator() {
            return new Enumerator(this);
        }

        IEnumerator<long> IEnumerable<long>.GetEnumerator() {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        /// <summary>
        /// Returns early on an empty set and primes the enumerator before recursion.
        /// </summary>
        public void RemoveAllRecursive(Func<long, bool> condition)
        {
            if (Count == 0) {
                return;
            }

            var iterator = GetEnumerator();
            if (!iterator.MoveNext()) {
                return;
            }

            RecursiveRemoveAll(condition, ref iterator, 0);
        }

        // recursively removes every hash matching the condition
        // each call holds one matching hash and removes it once the rest of the set has been walked
        // depth        a safe guard against a deep recursion
        // enumerator   the set iterator position
        // condition    a boolean operator for each hash
        private void RecursiveRemoveAll(Func<long, bool> condition, ref Enumerator enumerator, int depth)
        {
            // Past 101 nested calls the remaining matches are removed through a list instead of
            // deeper recursion.
            if (depth > 100) {
                var list = new Lyst<long>();
                do {
                    if (condition(enumerator.Current)) {
                        list.Add(enumerator.Current);
                    }
                } while (enumerator.MoveNext());
                foreach (var key in list) Remove(key);
                return;
            }

            while (!condition(enumerator.Current)) {
                if (!enumerator.MoveNext()) {
                    return;
                }
            }

            // we already know enumerator.Current has a matching key: safe to backup that key
            // and do not need to continue doing the check on it
            var key0 = enumerator.Current;

            // do the same thing with what remains in the map
            if (enumerator.MoveNext())
            {
                RecursiveRemoveAll(condition, ref enumerator, depth + 1);
            }

            // got to do the removal at the "leaf" of the call stack so we do not affect the
            // parts of the map that we had yet to go through
            Remove(key0);
        }

        /// <summary>
        /// Yields stored hashes in slot order, skipping long.MaxValue markers; Reset is not
        /// supported.
        /// </summary>
        public struct Enumerator : IEnumerator<long>
        {
            private readonly ChunkHashSet _parent;
            private readonly int _version;
            private int _index;
            private long _current;

            internal const int DictEntry = 1;
            internal const int KeyValuePair = 2;

            public void Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }

            public long Current
            {
                get
                {
                    return _current;
                }
            }

            internal Enumerator(ChunkHashSet parent)
            {
                this._parent = parent;
                this._version = parent._version;
                this._index = 0;
                this._current = long.MaxValue;
            }

            public bool MoveNext()
            {
                // Any add, remove or clear since creation fails the walk through
                // ThrowHelper.InvalidOperationException.
                if (this._version != this._parent._version) ThrowHelper.InvalidOperationException();

                while ((uint)this._index < (uint)this._parent._lastIndex)
                {
                    // Slots holding long.MaxValue are treated as removed.
                    if (this._parent._values[_index] != long.MaxValue) {
                        _current = this._parent._values[_index];
                        this._index++;
                        return true;
                    }
                    this._index++;
                }

                // Parks past _lastIndex so repeated calls stay false.
                this._index = this._parent._lastIndex + 1;
                this._current = long.MaxValue;
                return false;
            }

            public void Dispose()
            {
            }
        }
    }

    // A unique FIFO! Insert fails for non-unique items
    public sealed class ChunkKeyUniqueQueue : IEnumerable<ChunkKey>
    {
        /// <summary>
        /// The set alone decides membership and Count.
        /// </summary>
        private readonly Queue<ChunkKey> _queue;
        /// <summary>
        /// Keyed by UniqueHash, so two ChunkKeys with equal UniqueHash count as the same member.
        /// </summary>
        private readonly ChunkHashSet _set;

        public ChunkKeyUniqueQueue()
        {
            this._queue = new Queue<ChunkKey>();
            this._set = new ChunkHashSet();
        }

        /// <summary>
        /// Taken from the set, which only ever holds keys that are queued and not yet taken out.
        /// </summary>
        public int Count
        {
            get { return this._set.Count; }
        }

        /// <summary>
        /// The explicit interface versions return the struct Queue enumerator as an interface,
        /// which boxes it.
        /// </summary>
        [AllowBoxing]
        IEnumerator<ChunkKey> IEnumerable<ChunkKey>.GetEnumerator()
        {
            return this._queue.GetEnumerator();
        }

        [AllowBoxing]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this._queue.GetEnumerator();
        }

        /// <summary>
        /// Enumerates the underlying queue in FIFO order, including any entry whose hash the set no
        /// longer holds.
        /// </summary>
        public Queue<ChunkKey>.Enumerator GetEnumerator()
        {
            return this._queue.GetEnumerator();
        }

        /// <summary>
        /// Returns false and leaves the order unchanged when the key is already a member.
        /// </summary>
        public bool Enqueue(ChunkKey value)
        {
            // The set decides uniqueness first, so a rejected key never reaches the queue.
            if (!this._set.Add(value.UniqueHash)) return false;
            this._queue.Enqueue(value);
            return true;
        }

        public bool Contains(ChunkKey value)
        {
            return this._set.Contains(value.UniqueHash);
        }

        /// <summary>
        /// Entries that are no longer members are discarded here; if nothing live is left,
        /// Queue.Dequeue throws on the empty queue.
        /// </summary>
        public ChunkKey Dequeue()
        {
            while (true)
            {
                // Queue.Dequeue throws once the queue runs empty.
                var value = this._queue.Dequeue();
                if (!this._set.Contains(value.UniqueHash))
                {
                    continue;
                }
                // Membership ends as the key leaves, so the same key can be enqueued again
                // afterwards.
                this._set.Remove(value.UniqueHash);
                return value;
            }
        }

        /// <summary>
        /// Drops the membership and the key's queue entry, keeping the order of the others.
        /// </summary>
        public void Remove(ChunkKey value)
        {
            // Non-members return at once, leaving the queue untouched.
            if (!this._set.Remove(value.UniqueHash)) return;
            // Rotates the queue exactly once: for example A, B, C with B removed becomes A, C,
            // with the other keys in their original order.
            for (var n = this._queue.Count; n > 0; n--)
            {
                var key = this._queue.Dequeue();
                if (key.UniqueHash != value.UniqueHash) this._queue.Enqueue(key);
            }
        }

        /// <summary>
        /// Returns the oldest member without taking it, or ChunkKey.Invalid with false when none is
        /// left.
        /// </summary>
        public bool Peek(out ChunkKey result)
        {
            while (this._queue.Count > 0)
            {
                result = this._queue.Peek();
                if (this._set.Contains(result.UniqueHash))
                {
                    return true;
                }
                // Heads whose hash is not in the set are dropped here, so the next Peek or Dequeue
                // starts at a member.
                this._queue.Dequeue();
            }
            result = ChunkKey.Invalid;
            return false;
        }

        /// <summary>
        /// Clears the set and the queue together, so members and queued entries stay in step.
        /// </summary>
        public void Clear()
        {
            this._set.Clear();
            if (this._queue.Count > 0)
            {
                this._queue.Clear();
            }
        }

        /// <summary>
        /// Like Enqueue for each key in order; duplicates within the source or already present are
        /// skipped silently.
        /// </summary>
        public void AddAll(IEnumerable<ChunkKey> source)
        {
            foreach (var key in source)
            {
                if (this._set.Add(key.UniqueHash))
                {
                    this._queue.Enqueue(key);
                }
            }
        }

        /// <summary>
        /// Copies the underlying queue in FIFO order, oldest first.
        /// </summary>
        public ChunkKey[] ToArray()
        {
            var ret = new ChunkKey[this._queue.Count];
            this._queue.CopyTo(ret, 0);
            return ret;
        }
    }
}
