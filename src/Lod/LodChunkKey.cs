/*
 * Identifies a chunk at one depth of the level-of-detail hierarchy and caches its world-space
 * center and a hash. Equality, == and GetHashCode use only the chunk key's unique hash and the
 * depth, while CompareTo orders by depth and then by chunk key. KeyOneLevelUp and KeysOneLevelDown
 * move between a key and its parent or its eight children.
 */
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using Plukit.Base;
using Dornenor.Tiles;

namespace Dornenor.Lod {

	public struct LodChunkKey : System.IEquatable<LodChunkKey>, System.IComparable<LodChunkKey> {
		public int Depth;
		public ChunkKey Key;
		public Vector3D Center;
		public long ChunkKeyUniqueHash;
		public int Hash;

		[MethodImpl(MethodImplOptions.AggressiveInlining)][TargetedPatchingOptOut("")]
		public LodChunkKey(ChunkKey chunkKey, int depth) {
			this.Key = chunkKey;
			this.Depth = depth;
			
			// Side length is 1 << (Depth + 5), so depth 0 is 32 wide and its center lies 16 past
			// the corner on each axis.
			double halfSideLength = (1 << (this.Depth + 2 + 3)) / 2.0;
			this.Center.X = chunkKey.X + halfSideLength;
			this.Center.Y = chunkKey.Y + halfSideLength;
			this.Center.Z = chunkKey.Z + halfSideLength;

			this.ChunkKeyUniqueHash = chunkKey.UniqueHash;
			// Folds the high 32 bits of the unique hash and the depth into the low bits, then
			// masks to 27 bits, so the hash is never negative.
			this.Hash = (int) ((this.ChunkKeyUniqueHash ^ this.Depth ^ (this.Depth << 16) ^ (this.ChunkKeyUniqueHash >> 32)) & 0x07FFFFFFL);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)][TargetedPatchingOptOut("")]
		public int CompareTo(LodChunkKey other) {
			if (this.Depth == other.Depth) {
				return this.Key.CompareTo(other.Key);
			}
			return this.Depth.CompareTo(other.Depth);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)][TargetedPatchingOptOut("")]
		public bool Equals(LodChunkKey other) {
			return this.ChunkKeyUniqueHash == other.ChunkKeyUniqueHash && this.Depth == other.Depth;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)][TargetedPatchingOptOut("")]
		public override bool Equals(object obj) {
			LodChunkKey key = (LodChunkKey)obj;
			return this.ChunkKeyUniqueHash == key.ChunkKeyUniqueHash && this.Depth == key.Depth;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)][TargetedPatchingOptOut("")]
		public static bool operator ==(LodChunkKey a, LodChunkKey b) {
			return a.ChunkKeyUniqueHash == b.ChunkKeyUniqueHash && a.Depth == b.Depth;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)][TargetedPatchingOptOut("")]
		public static bool operator !=(LodChunkKey a, LodChunkKey b) {
			return !(a == b);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)][TargetedPatchingOptOut("")]
		public override int GetHashCode() {
			return this.Hash;
		}

		/// <summary>
		/// Rounds each coordinate down to a multiple of the parent side, 1 &lt;&lt; (Depth + 6). At
		/// depth 0, X = 96 gives 64; the arithmetic shift rounds negatives down too, so -32 gives
		/// -64.
		/// </summary>
		public LodChunkKey KeyOneLevelUp() {
			int shiftBits = this.Depth + 2 + 1 + 3;
			int ckx = this.Key.X >> shiftBits << shiftBits;
			int cky = this.Key.Y >> shiftBits << shiftBits;
			int ckz = this.Key.Z >> shiftBits << shiftBits;
			return new LodChunkKey(new ChunkKey(ckx, cky, ckz), this.Depth + 1);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)][TargetedPatchingOptOut("")]
		public int SideLength() {
			return 1 << this.Depth + 2 + 3;
		}

		/// <summary>
		/// Fills the first eight entries of children with the half-size keys one depth down, X
		/// varying fastest, then Z, then Y. At depth 1 the children sit 0 or 32 from the corner on
		/// each axis.
		/// </summary>
		public void KeysOneLevelDown(LodChunkKey[] children) {
			int subSideLength = 1 << (this.Depth + 2 + 3 - 1);
			int offset = 0;

			for (int y = 0; y <= 1; y++) {
				for (int z = 0; z <= 1; z++) {
					for (int x = 0; x <= 1; x++) {
						children[offset++] = new LodChunkKey(new ChunkKey(this.Key.X + x * subSideLength, this.Key.Y + y * subSideLength, this.Key.Z + z * subSideLength), this.Depth - 1);
					}
				}
			}
		}

		public override string ToString() {
			StringBuilder sb = new StringBuilder();

			sb.Append("{");
			sb.Append(this.Key.ToString());
			sb.Append(":");
			sb.Append(this.Depth);
			sb.Append("}");

			return sb.ToString();
		}
	}
}
