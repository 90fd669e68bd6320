using System.Collections.Generic;

namespace Dornenor.Collections
{
    /// <summary>
    /// Set of uint values, such as packed colours.
    /// </summary>
    public sealed class UInt32Set
    {
        private readonly Dictionary<uint, bool> _set;

        public UInt32Set(int capacity)
        {
            _set = new Dictionary<uint, bool>(capacity < 0 ? 0 : capacity);
        }

        /// <summary>True when the value was not in the set before.</summary>
        public bool Add(uint value)
        {
            if (_set.ContainsKey(value))
                return false;
            _set.Add(value, true);
            return true;
        }

        public bool Contains(uint value)
        {
            return _set.ContainsKey(value);
        }
    }
}
