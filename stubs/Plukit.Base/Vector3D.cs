// Stands in for Plukit.Base.Vector3D (the maker's base library): a double 3D vector, world
// positions and velocities. Written from the callers in src/.
using System;
using System.Globalization;

namespace Plukit.Base
{
	[Serializable]
	public struct Vector3D : IEquatable<Vector3D>
	{
		public double X;
		public double Y;
		public double Z;

		public static readonly Vector3D Zero = new Vector3D(0, 0, 0);
		public static readonly Vector3D One = new Vector3D(1, 1, 1);
		public static readonly Vector3D UnitX = new Vector3D(1, 0, 0);
		public static readonly Vector3D UnitY = new Vector3D(0, 1, 0);
		public static readonly Vector3D NaN = new Vector3D(double.NaN, double.NaN, double.NaN);

		public Vector3D(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public Vector3D(Vector3F value)
		{
			X = value.X;
			Y = value.Y;
			Z = value.Z;
		}

		public Vector3D(double value)
		{
			X = value;
			Y = value;
			Z = value;
		}

		public double LengthSquared()
		{
			return X * X + Y * Y + Z * Z;
		}

		public double Length()
		{
			return Math.Sqrt(X * X + Y * Y + Z * Z);
		}

		/// <summary>The unit vector of the same direction; zero stays zero.</summary>
		public Vector3D Normalized()
		{
			var length = Length();
			if (length == 0) return Zero;
			return new Vector3D(X / length, Y / length, Z / length);
		}

		public Vector3D X0Z()
		{
			return new Vector3D(X, 0, Z);
		}

		/// <summary>(X, Z): the ground-plane part.</summary>
		public Vector2D XZ()
		{
			return new Vector2D(X, Z);
		}

		public Vector3D _0Y0()
		{
			return new Vector3D(0, Y, 0);
		}

		public static double Dot(Vector3D a, Vector3D b)
		{
			return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
		}

		public static double DiffLengthSquared(Vector3D a, Vector3D b)
		{
			var x = a.X - b.X;
			var y = a.Y - b.Y;
			var z = a.Z - b.Z;
			return x * x + y * y + z * z;
		}

		public static Vector3D Min(Vector3D a, Vector3D b)
		{
			return new Vector3D(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
		}

		public static Vector3D Max(Vector3D a, Vector3D b)
		{
			return new Vector3D(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
		}

		public static Vector3D Lerp(Vector3D a, Vector3D b, double amount)
		{
			return new Vector3D(a.X + (b.X - a.X) * amount, a.Y + (b.Y - a.Y) * amount, a.Z + (b.Z - a.Z) * amount);
		}

		/// <summary>The point transformed by the matrix (row vector times matrix, translation in row 4).</summary>
		public static Vector3D Transform(Vector3D v, Matrix4F m)
		{
			return new Vector3D(
				v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41,
				v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42,
				v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43);
		}

		/// <summary>Reads "x,y,z" (also "(x, y, z)" or space separated), as ToString writes it.</summary>
		public static Vector3D Parse(string text)
		{
			if (text == null) throw new ArgumentNullException("text");
			var parts = text.Trim().Trim('(', ')', '[', ']', '{', '}').Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length != 3) throw new FormatException("Not a Vector3D: " + text);
			return new Vector3D(
				double.Parse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture),
				double.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture),
				double.Parse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture));
		}

		public static Vector3D operator +(Vector3D a, Vector3D b) { return new Vector3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static Vector3D operator -(Vector3D a, Vector3D b) { return new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
		public static Vector3D operator -(Vector3D a) { return new Vector3D(-a.X, -a.Y, -a.Z); }
		public static Vector3D operator *(Vector3D a, double b) { return new Vector3D(a.X * b, a.Y * b, a.Z * b); }
		public static Vector3D operator *(Vector3D a, Vector3D b) { return new Vector3D(a.X * b.X, a.Y * b.Y, a.Z * b.Z); }
		public static Vector3D operator /(Vector3D a, double b) { return new Vector3D(a.X / b, a.Y / b, a.Z / b); }

		public static bool operator ==(Vector3D a, Vector3D b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=(Vector3D a, Vector3D b) { return !(a == b); }

		public Vector3F ToVector3F()
		{
			return new Vector3F((float)X, (float)Y, (float)Z);
		}

		public bool IsNan()
		{
			return double.IsNaN(X) || double.IsNaN(Y) || double.IsNaN(Z);
		}

		public bool IsZero()
		{
			return X == 0 && Y == 0 && Z == 0;
		}

		public Vector3D Abs()
		{
			return new Vector3D(Math.Abs(X), Math.Abs(Y), Math.Abs(Z));
		}

		/// <summary>The largest absolute component.</summary>
		public double MaxAxisLength()
		{
			return Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z)));
		}

		/// <summary>The smallest absolute component.</summary>
		public double MinAxisLength()
		{
			return Math.Min(Math.Abs(X), Math.Min(Math.Abs(Y), Math.Abs(Z)));
		}

		public static Vector3D Transform(Vector3D v, ref Matrix4F m)
		{
			return Transform(v, m);
		}

		public bool Equals(Vector3D other)
		{
			return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
		}

		public override bool Equals(object obj)
		{
			return obj is Vector3D && Equals((Vector3D)obj);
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
