// Stands in for Plukit.Base.Vector3F (the maker's base library): a float 3D vector (drawing,
// offsets, colours). Directions follow the XNA convention (Up +Y, Right +X, Forward -Z).
// Written from the callers in src/.
using System;
using System.Globalization;

namespace Plukit.Base
{
	[Serializable]
	public struct Vector3F : IEquatable<Vector3F>
	{
		public float X;
		public float Y;
		public float Z;

		public static readonly Vector3F Zero = new Vector3F(0, 0, 0);
		public static readonly Vector3F One = new Vector3F(1, 1, 1);
		public static readonly Vector3F UnitX = new Vector3F(1, 0, 0);
		public static readonly Vector3F UnitY = new Vector3F(0, 1, 0);
		public static readonly Vector3F Up = new Vector3F(0, 1, 0);
		public static readonly Vector3F Down = new Vector3F(0, -1, 0);
		public static readonly Vector3F Left = new Vector3F(-1, 0, 0);
		public static readonly Vector3F Right = new Vector3F(1, 0, 0);
		public static readonly Vector3F Forward = new Vector3F(0, 0, -1);

		public Vector3F(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public Vector3F(float value)
		{
			X = value;
			Y = value;
			Z = value;
		}

		public float LengthSquared()
		{
			return X * X + Y * Y + Z * Z;
		}

		public float Length()
		{
			return (float)Math.Sqrt(X * X + Y * Y + Z * Z);
		}

		/// <summary>Scales this vector to length 1; a zero vector stays zero.</summary>
		public void Normalize()
		{
			var length = Length();
			if (length == 0) return;
			X /= length;
			Y /= length;
			Z /= length;
		}

		public Vector3F Normalized()
		{
			var copy = this;
			copy.Normalize();
			return copy;
		}

		public static float Dot(Vector3F a, Vector3F b)
		{
			return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
		}

		public static float Distance(Vector3F a, Vector3F b)
		{
			return (a - b).Length();
		}

		public static Vector3F Min(Vector3F a, Vector3F b)
		{
			return new Vector3F(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
		}

		public static Vector3F Max(Vector3F a, Vector3F b)
		{
			return new Vector3F(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
		}

		/// <summary>Each component made non-negative.</summary>
		public static Vector3F Abs(Vector3F v)
		{
			return new Vector3F(Math.Abs(v.X), Math.Abs(v.Y), Math.Abs(v.Z));
		}

		public static Vector3F Lerp(Vector3F a, Vector3F b, float amount)
		{
			return new Vector3F(a.X + (b.X - a.X) * amount, a.Y + (b.Y - a.Y) * amount, a.Z + (b.Z - a.Z) * amount);
		}

		public static Vector3F Transform(Vector3F v, ref Matrix4F m)
		{
			return new Vector3F(
				v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41,
				v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42,
				v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43);
		}

		/// <summary>The direction transformed by the matrix: as a point with W = 0, so translation is left out.</summary>
		public static Vector3F TransformZeroW(Vector3F v, ref Matrix4F m)
		{
			return new Vector3F(
				v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31,
				v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32,
				v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33);
		}

		public static Vector3F operator +(Vector3F a, Vector3F b) { return new Vector3F(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static Vector3F operator -(Vector3F a, Vector3F b) { return new Vector3F(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
		public static Vector3F operator -(Vector3F a) { return new Vector3F(-a.X, -a.Y, -a.Z); }
		public static Vector3F operator *(Vector3F a, float b) { return new Vector3F(a.X * b, a.Y * b, a.Z * b); }
		public static Vector3F operator *(float b, Vector3F a) { return new Vector3F(a.X * b, a.Y * b, a.Z * b); }
		public static Vector3F operator *(Vector3F a, Vector3F b) { return new Vector3F(a.X * b.X, a.Y * b.Y, a.Z * b.Z); }
		public static Vector3F operator /(Vector3F a, float b) { return new Vector3F(a.X / b, a.Y / b, a.Z / b); }

		public static bool operator ==(Vector3F a, Vector3F b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=(Vector3F a, Vector3F b) { return !(a == b); }

		public Vector3D ToVector3D()
		{
			return new Vector3D(X, Y, Z);
		}

		/// <summary>As a point: (X, Y, Z, 1).</summary>
		public Vector4F ToVector4F()
		{
			return new Vector4F(X, Y, Z, 1f);
		}

		public Vector4F ToVector4F(float w)
		{
			return new Vector4F(X, Y, Z, w);
		}

		public bool IsAnyFactorNanOrInfinity()
		{
			return float.IsNaN(X) || float.IsNaN(Y) || float.IsNaN(Z)
				|| float.IsInfinity(X) || float.IsInfinity(Y) || float.IsInfinity(Z);
		}

		/// <summary>The largest absolute component.</summary>
		public float MaxAxisLength()
		{
			return Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z)));
		}

		public float MinAxisValue()
		{
			return Math.Min(X, Math.Min(Y, Z));
		}

		public float MaxAxisValue()
		{
			return Math.Max(X, Math.Max(Y, Z));
		}

		public bool Equals(Vector3F other)
		{
			return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
		}

		public override bool Equals(object obj)
		{
			return obj is Vector3F && Equals((Vector3F)obj);
		}

		public override int GetHashCode()
		{
			unchecked {
				int hash = X.GetHashCode();
				hash = hash * 397 ^ Y.GetHashCode();
				hash = hash * 397 ^ Z.GetHashCode();
				return hash;
			}
		}

		public override string ToString()
		{
			return X.ToString("R", CultureInfo.InvariantCulture) + "," + Y.ToString("R", CultureInfo.InvariantCulture) + "," + Z.ToString("R", CultureInfo.InvariantCulture);
		}
	}
}
