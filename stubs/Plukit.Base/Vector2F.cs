// Stands in for Plukit.Base.Vector2F (the maker's base library): a float 2D vector (screen
// positions, angles). Written from the callers in src/.
using System;
using System.Globalization;

namespace Plukit.Base
{
	[Serializable]
	public struct Vector2F : IEquatable<Vector2F>
	{
		public float X;
		public float Y;

		public static readonly Vector2F Zero = new Vector2F(0, 0);

		public Vector2F(float x, float y)
		{
			X = x;
			Y = y;
		}

		public float LengthSquared()
		{
			return X * X + Y * Y;
		}

		public float Length()
		{
			return (float)Math.Sqrt(X * X + Y * Y);
		}

		public static Vector2F operator +(Vector2F a, Vector2F b) { return new Vector2F(a.X + b.X, a.Y + b.Y); }
		public static Vector2F operator -(Vector2F a, Vector2F b) { return new Vector2F(a.X - b.X, a.Y - b.Y); }
		public static Vector2F operator *(Vector2F a, float b) { return new Vector2F(a.X * b, a.Y * b); }
		public static Vector2F operator /(Vector2F a, float b) { return new Vector2F(a.X / b, a.Y / b); }
		public static Vector2F operator /(Vector2F a, Vector2F b) { return new Vector2F(a.X / b.X, a.Y / b.Y); }

		public static bool operator ==(Vector2F a, Vector2F b) { return a.X == b.X && a.Y == b.Y; }
		public static bool operator !=(Vector2F a, Vector2F b) { return !(a == b); }

		public bool IsAnyFactorNanOrInfinity()
		{
			return float.IsNaN(X) || float.IsNaN(Y) || float.IsInfinity(X) || float.IsInfinity(Y);
		}

		/// <summary>(0, Y).</summary>
		public Vector2F _0Y()
		{
			return new Vector2F(0, Y);
		}

		public bool Equals(Vector2F other)
		{
			return X.Equals(other.X) && Y.Equals(other.Y);
		}

		public override bool Equals(object obj)
		{
			return obj is Vector2F && Equals((Vector2F)obj);
		}

		public override int GetHashCode()
		{
			unchecked {
				return X.GetHashCode() * 397 ^ Y.GetHashCode();
			}
		}

		public override string ToString()
		{
			return X.ToString("R", CultureInfo.InvariantCulture) + "," + Y.ToString("R", CultureInfo.InvariantCulture);
		}
	}
}
