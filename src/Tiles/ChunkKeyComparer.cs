/*
 * Equates ChunkKeys by UniqueHash and hashes by its low 27 bits (134217727 = 2^27 - 1), so a
 * UniqueHash of 2^27 + 5 hashes to 5.
 */
using System.Collections.Generic;

namespace Dornenor.Tiles {
	public class ChunkKeyComparer : IEqualityComparer<ChunkKey> {
		public bool Equals(ChunkKey x, ChunkKey y) {
			return x.UniqueHash == y.UniqueHash;
		}

		public int GetHashCode(ChunkKey obj) {
			return (int)(obj.UniqueHash & 134217727L);
		}

		public static ChunkKeyComparer Instance = new ChunkKeyComparer();
	}
}
