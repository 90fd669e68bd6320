// Stands in for Plukit.Base.Vector4I (the maker's base library): an integer 4D vector (LOD chunk
// keys: position and depth). Written from the callers in src/.
using System;
using System.Globalization;

namespace Plukit.Base
{
	[Serializable]
	public struct Vector4I : IEquatable<Vector4I>
	{
		public int X;
		public int Y;
		public int Z;
		public int W;

		public Vector4I(int x, int y, int z, int w)
		{
			X = x;
			Y = y;
			Z = z;
			W = w;
		}

		public Vector4I(Vector3I xyz, int w)
		{
			X = xyz.X;
			Y = xyz.Y;
			Z = xyz.Z;
			W = w;
		}

		public bool Equals(Vector4I other)
		{
			return X == other.X && Y == other.Y && Z == other.Z && W == other.W;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector4I && Equals((Vector4I)obj);
		}

		public override int GetHashCode()
		{
			unchecked {
				int hash = X * 73856093;
				hash ^= Y * 19349663;
				hash ^= Z * 83492791;
				hash ^= W * 50331653;
				return hash;
			}
		}

		public override string ToString()
		{
			var c = CultureInfo.InvariantCulture;
			return X.ToString(c) + "," + Y.ToString(c) + "," + Z.ToString(c) + "," + W.ToString(c);
		}
	}
}
