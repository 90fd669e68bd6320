using System.Collections.Generic;
using Dornenor.Lod;

namespace Dornenor.Collections
{
    /// <summary>
    /// Set of LOD chunk keys, sized up front for the per-frame visibility passes of LodClient.
    /// </summary>
    public sealed class LodChunkKeySet
    {
        private readonly Dictionary<LodChunkKey, bool> _set;

        public LodChunkKeySet(int capacity)
        {
            _set = new Dictionary<LodChunkKey, bool>(capacity);
        }

        /// <summary>True when the key was not in the set before.</summary>
        public bool Add(LodChunkKey key)
        {
            if (_set.ContainsKey(key))
                return false;
            _set.Add(key, true);
            return true;
        }

        public bool Contains(LodChunkKey key)
        {
            return _set.ContainsKey(key);
        }

        public void Clear()
        {
            _set.Clear();
        }
    }
}
