using System.Diagnostics;
using Plukit.Base;

namespace Dornenor.Collections
{
    /// <summary>
    /// Cache keyed by Vector3I with the eviction rules of Int64CacheMap: entries are kept in
    /// recency order, and the oldest are dropped while the count is at or above maxCount or the
    /// oldest is at least maxAge old, but never below minCount entries nor younger than minAge.
    /// </summary>
    public sealed class Vector3ICacheMap<TValue>
    {
        private readonly int _minAge;
        private readonly int _maxAge;
        private readonly int _minCount;
        private readonly int _maxCount;
        private readonly bool _autoCleanup;

        // _head is the most recently used entry, _tail the oldest; Next points towards the head.
        private Entry _head;
        private Entry _tail;

        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly Vector3IMap<Entry> _storage = new Vector3IMap<Entry>();

        public Vector3ICacheMap(int minAgeMs, int maxAgeMs, int minCount, int maxCount, bool autoCleanup)
        {
            _minAge = minAgeMs;
            _maxAge = maxAgeMs;
            _minCount = minCount;
            _maxCount = maxCount;
            _autoCleanup = autoCleanup;
        }

        /// <summary>
        /// Writing refreshes the entry's recency, or adds it as the most recent one.
        /// </summary>
        public TValue this[Vector3I key]
        {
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
                    entry = Create(key, value);
                    _storage.Add(key, entry);
                }
            }
        }

        public bool TryGetValue(Vector3I key, out TValue value)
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

        public void Cleanup()
        {
            var now = _stopwatch.ElapsedMilliseconds;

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

        private Entry Create(Vector3I key, TValue value)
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

            if (entry == _head) return;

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
        }

        private sealed class Entry
        {
            public readonly Vector3I Key;
            public Entry Next;
            public Entry Prev;
            public long Stamp;
            public TValue Value;

            public Entry(Vector3I key, TValue value)
            {
                Key = key;
                Value = value;
            }
        }
    }
}
