// Stands in for Plukit.Base.Vector4F (the maker's base library): a float 4D vector (colours,
// homogeneous points). Written from the callers in src/.
using System;
using System.Globalization;

namespace Plukit.Base
{
	[Serializable]
	public struct Vector4F : IEquatable<Vector4F>
	{
		public float X;
		public float Y;
		public float Z;
		public float W;

		public static readonly Vector4F Zero = new Vector4F(0, 0, 0, 0);
		public static readonly Vector4F One = new Vector4F(1, 1, 1, 1);

		public Vector4F(float x, float y, float z, float w)
		{
			X = x;
			Y = y;
			Z = z;
			W = w;
		}

		public Vector4F(float value)
		{
			X = value;
			Y = value;
			Z = value;
			W = value;
		}

		/// <summary>Adds value * scale to this vector in place.</summary>
		public void MulAdd(Vector4F value, float scale)
		{
			X += value.X * scale;
			Y += value.Y * scale;
			Z += value.Z * scale;
			W += value.W * scale;
		}

		/// <summary>X, Y and Z; W is dropped.</summary>
		public Vector3F ToVector3F()
		{
			return new Vector3F(X, Y, Z);
		}

		public static Vector4F Lerp(Vector4F a, Vector4F b, float amount)
		{
			return new Vector4F(a.X + (b.X - a.X) * amount, a.Y + (b.Y - a.Y) * amount, a.Z + (b.Z - a.Z) * amount, a.W + (b.W - a.W) * amount);
		}

		public static Vector4F Transform(Vector4F v, ref Matrix4F m)
		{
			return new Vector4F(
				v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + v.W * m.M41,
				v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + v.W * m.M42,
				v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + v.W * m.M43,
				v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + v.W * m.M44);
		}

		public static Vector4F operator +(Vector4F a, Vector4F b) { return new Vector4F(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W); }
		public static Vector4F operator *(Vector4F a, float b) { return new Vector4F(a.X * b, a.Y * b, a.Z * b, a.W * b); }
		public static Vector4F operator *(float b, Vector4F a) { return new Vector4F(a.X * b, a.Y * b, a.Z * b, a.W * b); }
		public static Vector4F operator /(Vector4F a, float b) { return new Vector4F(a.X / b, a.Y / b, a.Z / b, a.W / b); }

		public static bool operator ==(Vector4F a, Vector4F b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W; }
		public static bool operator !=(Vector4F a, Vector4F b) { return !(a == b); }

		public bool Equals(Vector4F other)
		{
			return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z) && W.Equals(other.W);
		}

		public override bool Equals(object obj)
		{
			return obj is Vector4F && Equals((Vector4F)obj);
		}

		public override int GetHashCode()
		{
			unchecked {
				int hash = X.GetHashCode();
				hash = hash * 397 ^ Y.GetHashCode();
				hash = hash * 397 ^ Z.GetHashCode();
				hash = hash * 397 ^ W.GetHashCode();
				return hash;
			}
		}

		public override string ToString()
		{
			return X.ToString("R", CultureInfo.InvariantCulture) + "," + Y.ToString("R", CultureInfo.InvariantCulture) + "," + Z.ToString("R", CultureInfo.InvariantCulture) + "," + W.ToString("R", CultureInfo.InvariantCulture);
		}
	}
}
