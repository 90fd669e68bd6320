/*
 * Identifies an 8×8×8 chunk by its minimum corner and by a 63-bit UniqueHash that packs the
 * chunk's three 21-bit grid indices, with their low bits interleaved. Equality, ordering and
 * hashing all use UniqueHash alone, and the long constructor rebuilds X, Y and Z from it, so the
 * hash is the key's identity. Helpers convert world positions to tile indices inside the chunk and
 * back, measure distance from the chunk centre, and convert to and from a plainer packed ulong.
 */
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using Plukit.Base;

namespace Dornenor.Tiles
{
	public struct ChunkKey : System.IComparable<ChunkKey>, System.IEquatable<ChunkKey>
	{
		public long UniqueHash;

		public int X;
		public int Y;
		public int Z;

		/// <summary>
		/// Sentinel with every coordinate at int.MaxValue and UniqueHash at long.MaxValue.
		/// IsInvalid tests only the hash.
		/// </summary>
		public static ChunkKey Invalid = new ChunkKey(true);

		[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("")]
		public ChunkKey(int x, int y, int z)
		{
			// Clearing the low three bits floors to a multiple of 8, also for negatives: 13 gives
			// 8 and -3 gives -8.
			X = x ^ (x & 0x07);
			Y = y ^ (y & 0x07);
			Z = z ^ (z & 0x07);
			// Adding 2^20 and dividing by 8 gives a chunk index that must fit in 21 bits. The
			// snapped coordinate must therefore lie between -1048576 and 15728632, or the
			// constructor throws.
			var xc = (X + 1048576) >> 3;
			var yc = (Y + 1048576) >> 3;
			var zc = (Z + 1048576) >> 3;

			if (xc < 0 || xc > 0x1FFFFF || yc < 0 || yc > 0x1FFFFF || zc < 0 || zc > 0x1FFFFF)
				OutOfBounds(x, y, z);

			// The low 12 bits of each index are interleaved in x, z, y order. Bit 0 of x, z and y
			// goes to hash bits 0, 1 and 2, and bit 1 goes to bits 3, 4 and 5. Groups of three
			// bits from each axis then alternate up to bit 23, and x and z bits 8-11 fill bits
			// 24-31.
			var xx1 = (uint)((xc) & 0x1);
			var xx2 = (uint)((xc & 0x02) << 2);
			var xx3 = (uint)((xc & 0x1C) << 4);
			var xx4 = (uint)((xc & 0xE0) << 10);
			var xx5 = (uint)((xc & 0xF00) << 16);

			var zz1 = (uint)((zc & 0x01) << 1);
			var zz2 = (uint)((zc & 0x02) << 3);
			var zz3 = (uint)((zc & 0x1C) << 7);
			var zz4 = (uint)((zc & 0xE0) << 13);
			var zz5 = (uint)((zc & 0xF00) << 20);

			var yy1 = (uint)((yc & 0x01) << 2);
			var yy2 = (uint)((yc & 0x02) << 4);
			var yy3 = (uint)((yc & 0x1C) << 10);
			var yy4 = (uint)((yc & 0xE0) << 16);

			var hash1 = xx1 | xx2 | xx3 | xx4 | xx5;
			var hash2 = zz1 | zz2 | zz3 | zz4 | zz5;
			var hash3 = yy1 | yy2 | yy3 | yy4;

			// The high index bits go above bit 31: y bits 8-20 to hash bits 32-44, x bits 12-20 to
			// 45-53, z bits 12-20 to 54-62. For (13,0,0) the indices are 131073, 131072 and
			// 131072, each with bit 17 set, so the hash has bits 0, 41, 50 and 59.
			var hash = ((long)(yc & 0x1FFF00) << 24) | ((long)(xc & 0x1FF000) << 33) | ((long)(zc & 0x1FF000) << 42) | (hash1 | hash2 | hash3);
			UniqueHash = hash;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("")]
		public ChunkKey(Vector3D vector3) : this(Plukit.Base.Vector3I.QhFloor(vector3))
		{

		}

		private static void OutOfBounds(int x, int y, int z)
		{
			throw new System.Exception("ChunkKey out of bounds " + x + "," + y + "," + z);
		}

		/// <summary>
		/// Reverses the coordinate constructor's bit layout without a range check. A hash with bits
		/// 0, 41, 50 and 59 set gives xc 131073, so X is 8, and Y and Z are 0.
		/// </summary>
		public ChunkKey(long uniqueHash)
		{
			UniqueHash = uniqueHash;
			var xCenterInt = 0L;
			xCenterInt |= uniqueHash & 0x01;
			xCenterInt |= (uniqueHash >> 2) & 0x02;
			xCenterInt |= (uniqueHash >> 4) & 0x1C;
			xCenterInt |= (uniqueHash >> 10) & 0xE0;
			xCenterInt |= (uniqueHash >> 16) & 0xf00;
			xCenterInt |= (uniqueHash >> 33) & 0x1FF000;

			var zCenterInt = 0L;
			zCenterInt |= (uniqueHash >> 1) & 0x01;
			zCenterInt |= (uniqueHash >> 3) & 0x02;
			zCenterInt |= (uniqueHash >> 7) & 0x1C;
			zCenterInt |= (uniqueHash >> 13) & 0xE0;
			zCenterInt |= (uniqueHash >> 20) & 0xF00;
			zCenterInt |= (uniqueHash >> 42) & 0x1FF000;

			var yCenterInt = 0L;
			yCenterInt |= (uniqueHash >> 2) & 0x01;
			yCenterInt |= (uniqueHash >> 4) & 0x02;
			yCenterInt |= (uniqueHash >> 10) & 0x1C;
			yCenterInt |= (uniqueHash >> 16) & 0xE0;
			yCenterInt |= (uniqueHash >> 24) & 0x1FFF00;

			X = (int)(xCenterInt << 3) - 1048576;
			Y = (int)(yCenterInt << 3) - 1048576;
			Z = (int)(zCenterInt << 3) - 1048576;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("")]
		public ChunkKey(Vector3I vector3I) : this(vector3I.X, vector3I.Y, vector3I.Z)
		{
		}

		private ChunkKey(bool dummy)
		{
			X = int.MaxValue;
			Y = int.MaxValue;
			Z = int.MaxValue;
			UniqueHash = long.MaxValue;
		}

		/// <summary>
		/// Orders by UniqueHash, that is by the interleaved layout, not by any single axis.
		/// </summary>
		public int CompareTo(ChunkKey other)
		{
			return UniqueHash.CompareTo(other.UniqueHash);
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("")]
		public bool Equals(ChunkKey other)
		{
			return other.UniqueHash == UniqueHash;
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("")]
		public Vector3I Vector3I()
		{
			return new Vector3I(X, Y, Z);
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("")]
		public Vector3D Vector3D()
		{
			return new Vector3D(X, Y, Z);
		}

		public static ChunkKey FromVector3D(Vector3D vector)
		{
			var vector3I = Plukit.Base.Vector3I.QhFloor(vector);
			return new ChunkKey(vector3I.X, vector3I.Y, vector3I.Z);
		}


		/// <summary>
		/// Folds the upper half of UniqueHash into the lower half and masks to a non-negative value
		/// no larger than 0x7FFFFFF.
		/// </summary>
		public override int GetHashCode()
		{
			return (int)((UniqueHash ^ (UniqueHash >> 32)) & 0x7FFFFFF);
		}

		public override bool Equals(object obj)
		{
			// Expects obj to be a boxed ChunkKey. The unboxing cast throws for anything else,
			// including null.
			return ((ChunkKey)obj).UniqueHash == UniqueHash;
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("")]
		public static bool operator ==(ChunkKey left, ChunkKey right)
		{
			return left.UniqueHash == right.UniqueHash;
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("")]
		public static bool operator !=(ChunkKey left, ChunkKey right)
		{
			return left.UniqueHash != right.UniqueHash;
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("")]
		public int ChunkTileIndex(Vector3I pos)
		{
			var xp = pos.X - X;
			var yp = pos.Y - Y;
			var zp = pos.Z - Z;
			// Each local offset must be 0-7, and the index is y*64 + z*8 + x, so it lies in 0-511.
			// A key at (8,0,16) with position (10,3,17) gives 3*64 + 1*8 + 2 = 202.
			if (zp >= 0 && zp < 8 && yp >= 0 && yp < 8 && xp >= 0 && xp < 8) return (yp << 6) | (zp << 3) | xp;
			throw new System.ArgumentOutOfRangeException("ChunkTileIndex " + pos + " " + this);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("")]
		public int ChunkTileIndex(int x, int y, int z)
		{
			var xp = x - X;
			var yp = y - Y;
			var zp = z - Z;
			if (zp >= 0 && zp < 8 && yp >= 0 && yp < 8 && xp >= 0 && xp < 8) return (yp << 6) | (zp << 3) | xp;
			throw new System.ArgumentOutOfRangeException("ChunkTileIndex " + x + " " + y + " " + z + " " + this);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("")]
		public bool Contains(int x, int y, int z)
		{
			var xp = x - X;
			var yp = y - Y;
			var zp = z - Z;
			return xp >= 0 && xp < 8 && yp >= 0 && yp < 8 && zp >= 0 && zp < 8;
		}

		/// <summary>
		/// Measures from the chunk centre, which is the corner plus 4 on each axis.
		/// </summary>
		public double DistanceFromCenter(Vector3D renderOrigin)
		{
			var diff1 = renderOrigin.X - (X + 4);
			var diff2 = renderOrigin.Y - (Y + 4);
			var diff3 = renderOrigin.Z - (Z + 4);
			return System.Math.Sqrt(diff1 * diff1 + diff2 * diff2 + diff3 * diff3);
		}

		public double DistanceFromCenterSquared(Vector3D renderOrigin)
		{
			var diff1 = renderOrigin.X - (X + 4);
			var diff2 = renderOrigin.Y - (Y + 4);
			var diff3 = renderOrigin.Z - (Z + 4);
			return diff1 * diff1 + diff2 * diff2 + diff3 * diff3;
		}

		public Vector3I Center()
		{
			return new Vector3I(X + 4, Y + 4, Z + 4);
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("")]
		public bool Contains(Vector3I pos)
		{
			var xp = pos.X - X;
			var yp = pos.Y - Y;
			var zp = pos.Z - Z;
			return xp >= 0 && xp < 8 && yp >= 0 && yp < 8 && zp >= 0 && zp < 8;
		}

		public override string ToString()
		{
			var builder = new StringBuilder();
			builder.Append("{");
			builder.Append(X);
			builder.Append(",");
			builder.Append(Y);
			builder.Append(",");
			builder.Append(Z);
			builder.Append("}");
			return builder.ToString();
		}

		public Vector3I ToWorldCoordinate(int i)
		{
			// For i below 512 this reverses ChunkTileIndex: 202 on a key at (8,0,16) gives x 2, z
			// 1 and y 3, which is (10,3,17).
			if (i < 0 || i >= 1024)
				throw new System.ArgumentOutOfRangeException("i " + i);

			var x = (i) & 0x07;
			var z = (i >> 3) & 0x07;
			var y = (i >> 6) & 0x07;

			return new Vector3I(X + x, Y + y, Z + z);
		}

		public ulong ToPacked()
		{
			// Stores the same 21-bit indices as UniqueHash but without interleaving: x in bits
			// 0-20, z in 21-41 and y in 42-62.
			var xc = (ulong)((X + 1048576) >> 3);
			var yc = (ulong)((Y + 1048576) >> 3);
			var zc = (ulong)((Z + 1048576) >> 3);
			return xc | (zc << 21) | (yc << 42);
		}

		// ReSharper disable once InconsistentNaming
		public static ChunkKey FromPacked(ulong key)
		{	
			// Rebuilds through the coordinate constructor, so the hash is recomputed and the range
			// check applies again.
			var x = (int)((key & 0x1FFFFF) << 3) - 1048576;
			var y = (int)(((key >> 42) & 0x1FFFFF) << 3) - 1048576;
			var z = (int)(((key >> 21) & 0x1FFFFF) << 3) - 1048576;
			return new ChunkKey(x, y, z);
		}

		public Vector3I CenterCoordinate()
		{
			return new Vector3I(X + 4, Y + 4, Z + 4);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining), TargetedPatchingOptOut("")]
		public bool IsInvalid()
		{
			return UniqueHash == long.MaxValue;
		}

		public bool WithinBounds()
		{
			// The sentinel is out of bounds. Other keys recompute their grid indices and test the
			// same 21-bit range that the coordinate constructor enforces.
			if (UniqueHash == long.MaxValue)
			{
				return false;
			}
			var xc = (X + 1048576) >> 3;
			var yc = (Y + 1048576) >> 3;
			var zc = (Z + 1048576) >> 3;
			return xc >= 0 && xc <= 0x1FFFFF && yc >= 0 && yc <= 0x1FFFFF && zc >= 0 && zc <= 0x1FFFFF;
		}
	}
}
