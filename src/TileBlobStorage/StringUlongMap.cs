using System;
using System.Collections;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;

namespace Dornenor.TileBlobStorage {
    /// <summary>
    /// Map keyed by a (string, ulong) pair, such as a store name and the high bits of a location
    /// hash. Keys compare by value: ordinal string equality and equal numbers.
    /// </summary>
    public sealed class StringUlongMap<T> : IEnumerable<KeyValuePair<Pair<string, ulong>, T>> {
        private sealed class KeyComparer : IEqualityComparer<Pair<string, ulong>> {
            public bool Equals(Pair<string, ulong> x, Pair<string, ulong> y) {
                return string.Equals(x.A, y.A, StringComparison.Ordinal) && x.B == y.B;
            }

            public int GetHashCode(Pair<string, ulong> key) {
                var hash = key.A == null ? 0 : StringComparer.Ordinal.GetHashCode(key.A);
                return (hash * 397) ^ key.B.GetHashCode();
            }
        }

        private readonly Dictionary<Pair<string, ulong>, T> _entries = new Dictionary<Pair<string, ulong>, T>(new KeyComparer());

        public bool TryGetValue(Pair<string, ulong> key, out T value) {
            return _entries.TryGetValue(key, out value);
        }

        /// <summary>
        /// Throws when the key is already present.
        /// </summary>
        public void Add(Pair<string, ulong> key, T value) {
            _entries.Add(key, value);
        }

        public void Clear() {
            _entries.Clear();
        }

        public IEnumerator<KeyValuePair<Pair<string, ulong>, T>> GetEnumerator() {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
