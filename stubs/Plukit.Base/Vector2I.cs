// Stands in for Plukit.Base.Vector2I (the maker's base library): an integer 2D vector (sizes,
// pixel positions). Written from the callers in src/.
using System;
using System.Globalization;

namespace Plukit.Base
{
	[Serializable]
	public struct Vector2I : IEquatable<Vector2I>
	{
		public int X;
		public int Y;

		public static readonly Vector2I Zero = new Vector2I(0, 0);
		public static readonly Vector2I One = new Vector2I(1, 1);
		public static readonly Vector2I MaxValue = new Vector2I(int.MaxValue, int.MaxValue);

		public Vector2I(int x, int y)
		{
			X = x;
			Y = y;
		}

		public Vector2I(int value)
		{
			X = value;
			Y = value;
		}

		public static Vector2I Min(Vector2I a, Vector2I b)
		{
			return new Vector2I(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
		}

		public static Vector2I Max(Vector2I a, Vector2I b)
		{
			return new Vector2I(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
		}

		public static Vector2I Round(Vector2F v)
		{
			return new Vector2I((int)Math.Round(v.X), (int)Math.Round(v.Y));
		}

		public static Vector2I operator +(Vector2I a, Vector2I b) { return new Vector2I(a.X + b.X, a.Y + b.Y); }
		public static Vector2I operator -(Vector2I a, Vector2I b) { return new Vector2I(a.X - b.X, a.Y - b.Y); }
		public static Vector2I operator -(Vector2I a) { return new Vector2I(-a.X, -a.Y); }
		public static Vector2I operator *(Vector2I a, int b) { return new Vector2I(a.X * b, a.Y * b); }
		public static Vector2I operator *(Vector2I a, Vector2I b) { return new Vector2I(a.X * b.X, a.Y * b.Y); }
		public static Vector2I operator /(Vector2I a, int b) { return new Vector2I(a.X / b, a.Y / b); }

		public static bool operator ==(Vector2I a, Vector2I b) { return a.X == b.X && a.Y == b.Y; }
		public static bool operator !=(Vector2I a, Vector2I b) { return a.X != b.X || a.Y != b.Y; }

		public Vector2F ToVector2F()
		{
			return new Vector2F(X, Y);
		}

		public long LengthSquared()
		{
			return (long)X * X + (long)Y * Y;
		}

		public bool AnyFactorGreaterThen(Vector2I other)
		{
			return X > other.X || Y > other.Y;
		}

		public Vector2I Clamp(Vector2I min, Vector2I max)
		{
			return new Vector2I(
				X < min.X ? min.X : X > max.X ? max.X : X,
				Y < min.Y ? min.Y : Y > max.Y ? max.Y : Y);
		}

		public bool Equals(Vector2I other)
		{
			return X == other.X && Y == other.Y;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector2I && Equals((Vector2I)obj);
		}

		public override int GetHashCode()
		{
			unchecked {
				return X * 73856093 ^ Y * 19349663;
			}
		}

		public override string ToString()
		{
			return X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture);
		}
	}
}
