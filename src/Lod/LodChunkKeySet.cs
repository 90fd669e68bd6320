using System.Collections.Generic;

namespace Dornenor.Lod {
	/// <summary>
	/// Set of lod keys the client walk has already handled or disabled. Keys compare by unique
	/// hash and depth (LodChunkKeyComparer); the capacity is the number of keys a walk is
	/// expected to touch.
	/// </summary>
	internal sealed class LodChunkKeySet {
		private readonly HashSet<LodChunkKey> _keys;
		private readonly int _capacity;

		public LodChunkKeySet(int capacity) {
			_capacity = capacity;
			_keys = new HashSet<LodChunkKey>(LodChunkKeyComparer.Instance);
		}

		public bool Contains(LodChunkKey key) {
			return _keys.Contains(key);
		}

		/// <summary>
		/// False when the key was already present.
		/// </summary>
		public bool Add(LodChunkKey key) {
			return _keys.Add(key);
		}

		/// <summary>
		/// A set that grew far past its capacity is trimmed back so one large walk does not keep
		/// its memory.
		/// </summary>
		public void Clear() {
			var grown = _keys.Count > _capacity;
			_keys.Clear();
			if (grown) _keys.TrimExcess();
		}
	}
}
