/*
 * Equality compares ChunkKeyUniqueHash and Depth, while hashing uses the key's Hash, so keys that
 * compare equal must share the same Hash.
 */
using System.Collections;
using System.Collections.Generic;

namespace Dornenor.Lod {
	public class LodChunkKeyComparer : IEqualityComparer<LodChunkKey> {
		public bool Equals(LodChunkKey x, LodChunkKey y) {
			return x.ChunkKeyUniqueHash == y.ChunkKeyUniqueHash && x.Depth == y.Depth;
		}

		public int GetHashCode(LodChunkKey obj) {
			return obj.Hash;
		}

		public static LodChunkKeyComparer Instance = new LodChunkKeyComparer();
	}
}
