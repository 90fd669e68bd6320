// Stands in for Plukit.Base.Vector2D (the maker's base library): a double 2D vector (walking
// intent on the ground plane, Vector3D.XZ()). Written from the callers in src/.
using System;
using System.Globalization;

namespace Plukit.Base
{
	[Serializable]
	public struct Vector2D : IEquatable<Vector2D>
	{
		public double X;
		public double Y;

		public static readonly Vector2D Zero = new Vector2D(0, 0);

		public Vector2D(double x, double y)
		{
			X = x;
			Y = y;
		}

		public double LengthSquared()
		{
			return X * X + Y * Y;
		}

		public double Length()
		{
			return Math.Sqrt(X * X + Y * Y);
		}

		/// <summary>The unit vector of the same direction; zero stays zero.</summary>
		public Vector2D Normalized()
		{
			var length = Length();
			if (length == 0) return Zero;
			return new Vector2D(X / length, Y / length);
		}

		public bool IsAnyFactorNanOrInfinity()
		{
			return double.IsNaN(X) || double.IsNaN(Y) || double.IsInfinity(X) || double.IsInfinity(Y);
		}

		/// <summary>Atan2(X, Y): the angle from the +Y axis, as CoreExtensions.ToAngle measures a Vector2F.</summary>
		public double Angle()
		{
			return Math.Atan2(X, Y);
		}

		public static Vector2D operator +(Vector2D a, Vector2D b) { return new Vector2D(a.X + b.X, a.Y + b.Y); }
		public static Vector2D operator -(Vector2D a, Vector2D b) { return new Vector2D(a.X - b.X, a.Y - b.Y); }
		public static Vector2D operator *(Vector2D a, double b) { return new Vector2D(a.X * b, a.Y * b); }

		public bool Equals(Vector2D other)
		{
			return X.Equals(other.X) && Y.Equals(other.Y);
		}

		public override bool Equals(object obj)
		{
			return obj is Vector2D && Equals((Vector2D)obj);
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
