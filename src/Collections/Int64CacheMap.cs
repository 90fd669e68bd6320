/*
 * Caches values by long key in an Int64Map of entries that also form a doubly linked recency list,
 * newest at _head and oldest at _tail. The indexer and TryGetValue move an entry to the head and
 * restamp it with milliseconds from a stopwatch started at construction. Cleanup and PopStale
 * evict from the tail using the age and count limits. With autoCleanup set, Cleanup runs after
 * each new entry and after each move to the head.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace Dornenor.Collections
{
    public sealed class Int64CacheMap<TValue> : IEnumerable<KeyValuePair<long, TValue>>
    {
        private readonly int _maxAge;
        private readonly int _maxCount;
        private readonly int _minAge;
        private readonly int _minCount;
        /// <summary>
        /// Most recently used entry; Next links point from older toward newer entries, and Prev
        /// points back toward older ones.
        /// </summary>
        private Entry _head;
        /// <summary>
        /// Least recently used entry, which is the first one evicted.
        /// </summary>
        private Entry _tail;
        private readonly bool _autoCleanup;

        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly Int64Map<Entry> _storage = new Int64Map<Entry>();

        public Int64CacheMap(int minAgeMs, int maxAgeMs, int minCount, int maxCount, bool autoCleanup)
        {
            _minAge = minAgeMs;
            _maxAge = maxAgeMs;
            _minCount = minCount;
            _maxCount = maxCount;
            _autoCleanup = autoCleanup;
        }

        #region Collection

        public TValue this[long key]
        {
            get
            {
                // A missing key throws from the Int64Map indexer before any bump.
                var entry = _storage[key];

                Bump(entry);

                return entry.Value;
            }
            set
            {
                Entry entry;
                if (_storage.TryGetValue(key, out entry))
                {
                    Bump(entry);
                    entry.Value = value;
                }
                else
                {
                    // Create links the entry and may run Cleanup before the Add below, so that
                    // Cleanup counts storage without the new key.
                    entry = Create(key, value);
                    _storage.Add(key, entry);
                }
            }
        }

        public bool TryGetValue(long key, out TValue value)
        {
            Entry entry;

            if (_storage.TryGetValue(key, out entry))
            {
                Bump(entry);
                value = entry.Value;
                return true;
            }

            value = default(TValue);
            return false;
        }

        #endregion

        #region Storage

        private Entry Create(long key, TValue value)
        {
            var entry = new Entry(key, value)
            {
                Prev = _head
            };

            if (_head != null)
                _head.Next = entry;
            _head = entry;

            if (_tail == null)
                _tail = entry;

            entry.Stamp = _stopwatch.ElapsedMilliseconds;

            if (_autoCleanup) Cleanup();

            return entry;
        }

        private void Bump(Entry entry)
        {
            entry.Stamp = _stopwatch.ElapsedMilliseconds;

            // The head is already the newest entry, so only its stamp changes and no cleanup runs.
            if (entry == _head) return;

            // Moving the tail makes its newer neighbour the new tail; the tail's Prev is null, so
            // the unlink below only detaches Next.
            if (entry == _tail)
                _tail = entry.Next;
            if (entry.Prev != null)
                entry.Prev.Next = entry.Next;
            if (entry.Next != null)
                entry.Next.Prev = entry.Prev;
            entry.Next = null;
            entry.Prev = _head;
            _head.Next = entry;
            _head = entry;

            // User may disable this to avoid doing it after every TryGetValue operation.
            if (_autoCleanup) Cleanup();
        }

        public void Remove(long key)
        {
            Entry entry;
            if (_storage.TryGetValue(key, out entry))
            {
                // Removing the head makes the next older entry the head, and removing the tail
                // makes the next newer one the tail; the two neighbours are then joined.
                if (_head == entry)
                    _head = entry.Prev;
                if (_tail == entry)
                    _tail = entry.Next;
                if (entry.Prev != null)
                    entry.Prev.Next = entry.Next;
                if (entry.Next != null)
                    entry.Next.Prev = entry.Prev;
                _storage.Remove(key);
            }
        }

        public void Cleanup()
        {
            var now = _stopwatch.ElapsedMilliseconds;

            // Evicts the oldest entry while the map holds at least maxCount entries or that entry
            // is at least maxAge old, but never below minCount entries and never an entry younger
            // than minAge. For example, with minCount 2, maxCount 10, minAge 100 and maxAge 1000,
            // a map of 10 evicts a 150 ms old tail, while a map of 5 keeps a 500 ms one.
            while (_tail != null && (_storage.Count >= _maxCount || now - _tail.Stamp >= _maxAge) && _storage.Count > _minCount &&
                   now - _tail.Stamp >= _minAge)
            {
                _storage.Remove(_tail.Key);
                _tail = _tail.Next;
                if (_tail != null)
                    _tail.Prev = null;
                else
                    _head = null;
            }
        }

        public void Clear()
        {
            _storage.Clear();
            _head = null;
            _tail = null;
        }

        public bool PopStale(out TValue value)
        {
            value = default(TValue);

            // Unlike Cleanup, this ignores maxCount and maxAge and uses a strict age test: the map
            // must hold more than minCount entries and the tail must be older than minAge.
            if (_tail == null) return false;
            if (_storage.Count <= _minCount) return false;
            if (_stopwatch.ElapsedMilliseconds - _tail.Stamp <= _minAge) return false;

            var tail = _tail;
            value = tail.Value;
            _storage.Remove(tail.Key);
            _tail = tail.Next;
            if (_tail != null) _tail.Prev = null;
            else _head = null;
            return true;
        }

        #endregion

        public Enumerator GetEnumerator()
        {
            return new Enumerator(_storage.GetEnumerator());
        }

        IEnumerator<KeyValuePair<long, TValue>> IEnumerable<KeyValuePair<long, TValue>>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal sealed class Entry
        {
            public readonly long Key;
            public Entry Next;
            public Entry Prev;
            public long Stamp;
            public TValue Value;

            public Entry(long key, TValue value)
            {
                Key = key;
                Value = value;
            }
        }

        /// <summary>
        /// Wraps the storage enumerator and yields each entry's key and stored value; the order
        /// follows storage slots, not recency, and enumerating does not bump entries.
        /// </summary>
        public struct Enumerator : IEnumerator<KeyValuePair<long, TValue>>
        {
            private Int64Map<Entry>.Enumerator _source;

            public void Reset()
            {
                _source.Reset();
            }

            object IEnumerator.Current { get { return Current; } }

            public KeyValuePair<long, TValue> Current
            {
                get
                {
                    return new KeyValuePair<long, TValue>
                    (
                        _source.Current.Key,
                        _source.Current.Value.Value
                    );
                }
            }

            internal Enumerator(Int64Map<Entry>.Enumerator source)
            {
                _source = source;
            }

            public bool MoveNext()
            {
                return _source.MoveNext();
            }

            public void Dispose()
            {
            }
        }
    }
}
