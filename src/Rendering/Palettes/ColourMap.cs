using System.Collections.Generic;

namespace Dornenor.Rendering.Palettes
{
    /// <summary>
    /// Maps each source colour of a palette to the colour that replaces it.
    /// </summary>
    public sealed class ColourMap<T>
    {
        private readonly Dictionary<T, T> _map = new Dictionary<T, T>();

        /// <summary>
        /// A palette that lists one source colour twice keeps the later replacement.
        /// </summary>
        public void Add(T from, T to)
        {
            _map[from] = to;
        }

        public bool TryGetValue(T from, out T to)
        {
            return _map.TryGetValue(from, out to);
        }
    }
}
