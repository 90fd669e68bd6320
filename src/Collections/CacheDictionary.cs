using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Dornenor.Collections
{
    /// <summary>
    /// Dictionary whose entries go stale: an entry not looked up for longer than the timeout, or
    /// any entry beyond the limit (oldest first), is handed back by PopStale so the owner can
    /// release what it holds. Looking an entry up makes it fresh again. Not thread safe; owners
    /// lock around it.
    /// </summary>
    public sealed class CacheDictionary<TKey, TValue>
    {
        private readonly long _timeoutMs;
        private readonly int _limit;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly Dictionary<TKey, LinkedListNode<Entry>> _storage = new Dictionary<TKey, LinkedListNode<Entry>>();
        // First is the least recently used entry.
        private readonly LinkedList<Entry> _recency = new LinkedList<Entry>();

        public CacheDictionary(TimeSpan timeout, int limit)
        {
            _timeoutMs = (long)timeout.TotalMilliseconds;
            _limit = limit;
        }

        /// <summary>Throws for a key that is already present, like Dictionary.Add.</summary>
        public void Add(TKey key, TValue value)
        {
            if (_storage.ContainsKey(key))
                throw new ArgumentException("An entry with the same key already exists.");
            var node = _recency.AddLast(new Entry { Key = key, Value = value, Stamp = _stopwatch.ElapsedMilliseconds });
            _storage.Add(key, node);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            LinkedListNode<Entry> node;
            if (!_storage.TryGetValue(key, out node))
            {
                value = default(TValue);
                return false;
            }
            node.Value.Stamp = _stopwatch.ElapsedMilliseconds;
            _recency.Remove(node);
            _recency.AddLast(node);
            value = node.Value.Value;
            return true;
        }

        /// <summary>
        /// Removes and returns the least recently used value while the cache is over its limit
        /// or that value has not been used within the timeout.
        /// </summary>
        public bool PopStale(out TValue value)
        {
            var oldest = _recency.First;
            if (oldest == null || (_storage.Count <= _limit && _stopwatch.ElapsedMilliseconds - oldest.Value.Stamp <= _timeoutMs))
            {
                value = default(TValue);
                return false;
            }
            _recency.RemoveFirst();
            _storage.Remove(oldest.Value.Key);
            value = oldest.Value.Value;
            return true;
        }

        /// <summary>Drops every entry without handing the values back.</summary>
        public void Clear()
        {
            _storage.Clear();
            _recency.Clear();
        }

        private sealed class Entry
        {
            public TKey Key;
            public TValue Value;
            public long Stamp;
        }
    }
}
