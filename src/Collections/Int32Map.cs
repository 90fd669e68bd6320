using System;
using System.Collections;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Collections
{
    /// <summary>
    /// Hash map keyed by int, laid out like Int64Map: buckets hold entry indices, with -1 as
    /// empty, and removed entries form a free list linked through Next.
    /// </summary>
    public class Int32Map<TValue> :
        IEnumerable<KeyValuePair<int, TValue>>
    {
        private int[] _buckets;
        private Entry[] _entries;
        private int _count;
        private int _version;
        private int _freeList;
        private int _freeCount;

        public Int32Map() : this(0) {}

        public Int32Map(int capacity)
        {
            if (capacity < 0) ThrowHelper.ArgumentOutOfRangeException();
            if (capacity > 0) Initialize(capacity);
        }

        public void Add(int key, TValue value)
        {
            Insert(key, value, true);
        }

        public void Clear()
        {
            // When nothing was ever inserted, the arrays may be null, and the version is left
            // unchanged.
            if (_count <= 0)
                return;
            for (int index = 0; index < _buckets.Length; ++index)
                _buckets[index] = -1;
            Array.Clear(_entries, 0, _count);
            _freeList = -1;
            _count = 0;
            _freeCount = 0;
            ++_version;
        }

        private int FindEntry(int key)
        {
            if (_buckets != null)
            {
                int hashCode = key & int.MaxValue;
                for (int index = _buckets[hashCode % _buckets.Length]; index >= 0; index = _entries[index].Next)
                {
                    if (_entries[index].HashCode == hashCode && _entries[index].Key == key)
                        return index;
                }
            }
            return -1;
        }

        private void Initialize(int capacity)
        {
            int prime = PrimeHelper.GetSizingPrime(capacity);
            _buckets = new int[prime];
            // Buckets start at -1 because index 0 is a valid entry.
            for (int index = 0; index < _buckets.Length; ++index)
                _buckets[index] = -1;
            _entries = new Entry[prime];
            _freeList = -1;
        }

        private void Insert(int key, TValue value, bool add)
        {
            if (_buckets == null) Initialize(0);
            int hashCode = key & int.MaxValue;
            int targetBucket = hashCode % _buckets.Length;

            // Chains longer than 100 trigger a rehash at about 1.25 times the entry count, for
            // example 101 becomes 127.
            int collissionCount = 0;
            for (int index = _buckets[targetBucket]; index >= 0; index = _entries[index].Next)
            {
                if (_entries[index].HashCode == hashCode && _entries[index].Key == key)
                {
                    // Add throws on a duplicate key. The indexer's setter overwrites the value
                    // instead.
                    if (add) ThrowHelper.ArgumentException();
                    _entries[index].Value = value;
                    ++_version;
                    return;
                }
                ++collissionCount;
            }

            int newIndex;
            // Freed entries are reused before the array grows, so a resize only happens when no
            // slot is free.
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
                    // The bucket array was replaced, so the target bucket is recomputed for the
                    // new length.
                    targetBucket = hashCode % _buckets.Length;
                }
                newIndex = _count;
                ++_count;
            }

            _entries[newIndex].HashCode  = hashCode;
            _entries[newIndex].Next      = _buckets[targetBucket];
            _entries[newIndex].Key       = key;
            _entries[newIndex].Value     = value;
            _buckets[targetBucket]       = newIndex;
            ++_version;

            if (collissionCount <= 100) return;
            Resize(_entries.Length + (_entries.Length / 4) + 1);
        }

        private void Resize()
        {
            // Grows to the next sizing prime above the current entry count.
            Resize(PrimeHelper.NextSizingPrime(_count));
        }

        private void Resize(int newSize)
        {
            var destBuckets = new int[newSize];
            for (int index = 0; index < destBuckets.Length; ++index)
                destBuckets[index] = -1;
            var destEntries = new Entry[newSize];
            Array.Copy(_entries, 0, destEntries, 0, _count);

            for (int entryIndex = 0; entryIndex < _count; ++entryIndex)
            {
                // Freed entries keep their -1 hash and stay out of every bucket. They remain
                // linked through the free list by their existing Next values.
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

        public bool TryGetValue(int key, out TValue value)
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

        IEnumerator<KeyValuePair<int, TValue>> IEnumerable<KeyValuePair<int, TValue>>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public struct Enumerator : IEnumerator<KeyValuePair<int, TValue>>
        {
            private readonly Int32Map<TValue> _parent;
            private readonly int _version;
            private int _index;
            private KeyValuePair<int, TValue> _current;

            public void Reset()
            {
                _index = 0;
                _current = new KeyValuePair<int, TValue>();
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public KeyValuePair<int, TValue> Current
            {
                get { return _current; }
            }

            internal Enumerator(Int32Map<TValue> parent)
            {
                _parent = parent;
                _version = parent._version;
                _index = 0;
                _current = new KeyValuePair<int, TValue>();
            }

            /// <summary>
            /// Throws if the map changed since creation. Freed entries, marked by a negative hash,
            /// are skipped.
            /// </summary>
            public bool MoveNext()
            {
                if (_version != _parent._version)
                    ThrowHelper.InvalidOperationException();
                var count = _parent._count;
                for (; _index < count; ++_index)
                {
                    if (_parent._entries[_index].HashCode >= 0)
                    {
                        _current = new KeyValuePair<int, TValue>(_parent._entries[_index].Key,
                            _parent._entries[_index].Value);
                        ++_index;
                        return true;
                    }
                }
                _index = (_parent._count + 1);
                _current = new KeyValuePair<int, TValue>();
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
            public int Key;
            public TValue Value;
        }
    }
}
