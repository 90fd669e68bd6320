/*
 * Maps Vector3I keys to values with chained hashing over two parallel arrays: each _buckets slot
 * holds the index of the first entry in its chain, and each Entry points to the next through Next.
 * Insert either overwrites a matching key or claims a slot, first from the free list that Remove
 * builds and otherwise at _count, calling Resize when the entries array is full. A freed slot is
 * marked with HashCode -1, and both Resize and the enumerator skip such slots. Each add, overwrite
 * and removal, and each Clear of a map that has been filled, increments _version, so an enumerator
 * that is already open throws on its next MoveNext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Collections
{
    /// <summary>
    /// Hash map keyed by tile position (Vector3I), laid out like Int64Map: buckets hold entry
    /// indices, with -1 as empty, and removed entries form a free list linked through Next.
    /// </summary>
    public class Vector3IMap<TValue> :
        IEnumerable<KeyValuePair<Vector3I, TValue>>
    {
        /// <summary>
        /// Holds the index of the first entry of each bucket's chain, or -1 for an empty chain;
        /// stays null until the first insert or a positive capacity.
        /// </summary>
        private int[] _buckets;
        private Entry[] _entries;
        /// <summary>
        /// High-water mark of used entry slots, freed ones included.
        /// </summary>
        private int _count;
        private int _version;
        /// <summary>
        /// Index of the most recently removed entry, or -1; the free slots link to one another
        /// through Entry.Next.
        /// </summary>
        private int _freeList;
        private int _freeCount;

        public int Count
        {
            // Three adds and one removal give _count 3 and _freeCount 1, so Count is 2.
            get { return _count - _freeCount; }
        }

        public TValue this[Vector3I key]
        {
            get
            {
                int index = FindEntry(key);
                if (index < 0)
                    ThrowHelper.KeyNotFoundException();
                return _entries[index].Value;
            }
            set
            {
                Insert(key, value, false);
            }
        }

        public Vector3IMap() : this(0) {}

        public Vector3IMap(int capacity)
        {
            if (capacity < 0) ThrowHelper.ArgumentOutOfRangeException();
            if (capacity > 0) Initialize(capacity);
        }

        public void Add(Vector3I key, TValue value)
        {
            Insert(key, value, true);
        }

        public void Clear()
        {
            // When _count is 0 the map may have no buckets yet, and nothing needs resetting.
            if (_count <= 0)
                return;
            for (int index = 0; index < _buckets.Length; ++index)
                _buckets[index] = -1;
            // Resets the used slots so the map holds no keys or values; MoveNext and Resize only
            // scan below _count, which is now 0.
            Array.Clear(_entries, 0, _count);
            _freeList = -1;
            _count = 0;
            _freeCount = 0;
            ++_version;
        }

        private int FindEntry(Vector3I key)
        {
            if (_buckets != null)
            {
                // Masking off the sign bit keeps the hash non-negative, so the modulo gives a
                // valid bucket and -1 can only mean a freed slot.
                int hashCode = key.GetHashCode() & int.MaxValue;
                for (int index = _buckets[hashCode % _buckets.Length]; index >= 0; index = _entries[index].Next)
                {
                    if (_entries[index].HashCode == hashCode && _entries[index].Key.Equals(key))
                        return index;
                }
            }
            return -1;
        }

        private void Initialize(int capacity)
        {
            // Insert calls this with 0 and then divides by _buckets.Length, so the prime returned
            // here must be positive.
            int prime = PrimeHelper.GetSizingPrime(capacity);
            _buckets = new int[prime];
            for (int index = 0; index < _buckets.Length; ++index)
                _buckets[index] = -1;
            _entries = new Entry[prime];
            _freeList = -1;
        }

        private void Insert(Vector3I key, TValue value, bool add)
        {
            if (_buckets == null) Initialize(0);
            int hashCode = key.GetHashCode() & int.MaxValue;
            int targetBucket = hashCode % _buckets.Length;

            // Counts the entries passed in the target chain; a count above 100 makes Insert grow
            // the arrays after linking the new entry.
            int collissionCount = 0;
            for (int index = _buckets[targetBucket]; index >= 0; index = _entries[index].Next)
            {
                if (_entries[index].HashCode == hashCode && _entries[index].Key.Equals(key))
                {
                    // Add throws on an existing key, while the indexer setter overwrites the value
                    // in place.
                    if (add) ThrowHelper.ArgumentException();
                    _entries[index].Value = value;
                    ++_version;
                    return;
                }
                ++collissionCount;
            }

            int newIndex;
            // Freed slots are reused before new ones are claimed, so the arrays grow only when
            // there are no holes left below _count.
            if (_freeCount > 0)
            {
                newIndex = _freeList;
                _freeList = _entries[newIndex].Next;
                --_freeCount;
            }
            else
            {
                if (_count == _entries.Length)
                {
                    Resize();
                    // Resize changes _buckets.Length, so the bucket has to be computed again
                    // before the new entry is linked in.
                    targetBucket = hashCode % _buckets.Length;
                }
                newIndex = _count;
                ++_count;
            }

            _entries[newIndex].HashCode  = hashCode;
            // The new entry is placed at the head of its chain.
            _entries[newIndex].Next      = _buckets[targetBucket];
            _entries[newIndex].Key       = key;
            _entries[newIndex].Value     = value;
            _buckets[targetBucket]       = newIndex;
            ++_version;

            if (collissionCount <= 100) return;
            // Grows by about a quarter, for example from 100 slots to 100 + 25 + 1 = 126; this
            // size need not be prime.
            Resize(_entries.Length + (_entries.Length / 4) + 1);
        }

        private void Resize()
        {
            Resize(PrimeHelper.NextSizingPrime(_count));
        }

        private void Resize(int newSize)
        {
            var destBuckets = new int[newSize];
            for (int index = 0; index < destBuckets.Length; ++index)
                destBuckets[index] = -1;
            var destEntries = new Entry[newSize];
            // Entries keep their indices, so the free list and the enumerator order survive the
            // copy.
            Array.Copy(_entries, 0, destEntries, 0, _count);

            for (int entryIndex = 0; entryIndex < _count; ++entryIndex)
            {
                // Freed slots are not placed in any chain, and their copied Next values still form
                // the free list.
                if (destEntries[entryIndex].HashCode >= 0)
                {
                    int newBucket = destEntries[entryIndex].HashCode % newSize;
                    destEntries[entryIndex].Next = destBuckets[newBucket];
                    destBuckets[newBucket] = entryIndex;
                }
            }
            _buckets = destBuckets;
            _entries = destEntries;
        }

        public bool Remove(Vector3I key)
        {
            if (_buckets != null)
            {
                int hashCode = key.GetHashCode() & int.MaxValue;
                int targetBucket = hashCode % _buckets.Length;
                int prevIndex = -1;
                for (int index = _buckets[targetBucket]; index >= 0; index = _entries[index].Next)
                {
                    if (_entries[index].HashCode == hashCode && _entries[index].Key.Equals(key))
                    {
                        // Removing the head of a chain means updating the bucket; otherwise the
                        // previous entry is linked past the removed one.
                        if (prevIndex < 0)
                            _buckets[targetBucket] = _entries[index].Next;
                        else
                            _entries[prevIndex].Next = _entries[index].Next;
                        // Marking the slot with HashCode -1 keeps Resize and MoveNext from
                        // treating it as live; clearing Key and Value drops the map's references
                        // to them.
                        _entries[index].HashCode = -1;
                        // Pushes the slot onto the front of the free list, so the next Insert
                        // reuses it.
                        _entries[index].Next = _freeList;
                        _entries[index].Key = default(Vector3I);
                        _entries[index].Value = default(TValue);
                        _freeList = index;
                        ++_freeCount;
                        ++_version;
                        return true;
                    }
                    prevIndex = index;
                }
            }
            return false;
        }

        public bool TryGetValue(Vector3I key, out TValue value)
        {
            int index = FindEntry(key);
            if (index >= 0)
            {
                value = _entries[index].Value;
                return true;
            }
            value = default(TValue);
            return false;
        }

        public Enumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        IEnumerator<KeyValuePair<Vector3I, TValue>> IEnumerable<KeyValuePair<Vector3I, TValue>>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public struct Enumerator : IEnumerator<KeyValuePair<Vector3I, TValue>>
        {
            private readonly Vector3IMap<TValue> _parent;
            private readonly int _version;
            private int _index;
            private KeyValuePair<Vector3I, TValue> _current;

            public void Reset()
            {
                // Reset keeps the version captured at creation, so it still throws after the map
                // has changed.
                _index = 0;
                _current = new KeyValuePair<Vector3I, TValue>();
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public KeyValuePair<Vector3I, TValue> Current
            {
                get { return _current; }
            }

            internal Enumerator(Vector3IMap<TValue> parent)
            {
                _parent = parent;
                _version = parent._version;
                _index = 0;
                _current = new KeyValuePair<Vector3I, TValue>();
            }

            public bool MoveNext()
            {
                // Any change to the map after this enumerator was created makes this call throw.
                if (_version != _parent._version)
                    ThrowHelper.InvalidOperationException();
                var count = _parent._count;
                // Scans slots in index order and skips freed ones; _index is left one past the
                // returned slot so the next call resumes from there.
                for (; _index < count; ++_index)
                {
                    if (_parent._entries[_index].HashCode >= 0)
                    {
                        _current = new KeyValuePair<Vector3I, TValue>(_parent._entries[_index].Key,
                            _parent._entries[_index].Value);
                        ++_index;
                        return true;
                    }
                }
                // Moves _index beyond the end so later calls return false at once.
                _index = (_parent._count + 1);
                _current = new KeyValuePair<Vector3I, TValue>();
                return false;
            }

            public void Dispose()
            {
            }
        }

        private struct Entry
        {
            public int HashCode;
            public int Next;
            public Vector3I Key;
            public TValue Value;
        }
    }
}
