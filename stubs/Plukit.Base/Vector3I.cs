// Stands in for Plukit.Base.Vector3I (the maker's base library): an integer 3D vector, the tile
// position of the game. Written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Plukit.Base
{
	[Serializable]
	public struct Vector3I : IEquatable<Vector3I>
	{
		public int X;
		public int Y;
		public int Z;

		public static readonly Vector3I Zero = new Vector3I(0, 0, 0);
		public static readonly Vector3I One = new Vector3I(1, 1, 1);
		public static readonly Vector3I UnitX = new Vector3I(1, 0, 0);
		public static readonly Vector3I UnitY = new Vector3I(0, 1, 0);
		public static readonly Vector3I UnitZ = new Vector3I(0, 0, 1);
		public static readonly Vector3I AntiUnitX = new Vector3I(-1, 0, 0);
		public static readonly Vector3I AntiUnitY = new Vector3I(0, -1, 0);
		public static readonly Vector3I AntiUnitZ = new Vector3I(0, 0, -1);
		public static readonly Vector3I Up = new Vector3I(0, 1, 0);
		public static readonly Vector3I MaxValue = new Vector3I(int.MaxValue, int.MaxValue, int.MaxValue);

		public Vector3I(int x, int y, int z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public Vector3I(int value)
		{
			X = value;
			Y = value;
			Z = value;
		}

		public long LengthSquared()
		{
			return (long)X * X + (long)Y * Y + (long)Z * Z;
		}

		public double Length()
		{
			return Math.Sqrt(LengthSquared());
		}

		public Vector3D ToVector3D()
		{
			return new Vector3D(X, Y, Z);
		}

		public static Vector3I Min(Vector3I a, Vector3I b)
		{
			return new Vector3I(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
		}

		public static Vector3I Max(Vector3I a, Vector3I b)
		{
			return new Vector3I(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
		}

		/// <summary>Each component rounded down to the integer below (toward negative infinity).</summary>
		/// <summary>The smallest of this and the three others in each component.</summary>
		public Vector3I Min(Vector3I b, Vector3I c, Vector3I d)
		{
			return Min(Min(this, b), Min(c, d));
		}

		/// <summary>The largest of this and the three others in each component.</summary>
		public Vector3I Max(Vector3I b, Vector3I c, Vector3I d)
		{
			return Max(Max(this, b), Max(c, d));
		}

		public static Vector3I QhFloor(Vector3D v)
		{
			return new Vector3I((int)Math.Floor(v.X), (int)Math.Floor(v.Y), (int)Math.Floor(v.Z));
		}

		public static Vector3I QhFloor(Vector3F v)
		{
			return new Vector3I((int)Math.Floor(v.X), (int)Math.Floor(v.Y), (int)Math.Floor(v.Z));
		}

		/// <summary>Each component rounded up to the integer above (toward positive infinity).</summary>
		public static Vector3I QhCeil(Vector3D v)
		{
			return new Vector3I((int)Math.Ceiling(v.X), (int)Math.Ceiling(v.Y), (int)Math.Ceiling(v.Z));
		}

		public static Vector3I QhCeil(Vector3F v)
		{
			return new Vector3I((int)Math.Ceiling(v.X), (int)Math.Ceiling(v.Y), (int)Math.Ceiling(v.Z));
		}

		public static Vector3I Round(Vector3D v)
		{
			return new Vector3I((int)Math.Round(v.X), (int)Math.Round(v.Y), (int)Math.Round(v.Z));
		}

		/// <summary>Reads "x,y,z" (also "(x, y, z)" or space separated), as ToString writes it.</summary>
		public static Vector3I Parse(string text)
		{
			if (text == null) throw new ArgumentNullException("text");
			var parts = text.Trim().Trim('(', ')', '[', ']', '{', '}').Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length != 3) throw new FormatException("Not a Vector3I: " + text);
			return new Vector3I(
				int.Parse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture),
				int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture),
				int.Parse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture));
		}

		public static Vector3I operator +(Vector3I a, Vector3I b) { return new Vector3I(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static Vector3I operator -(Vector3I a, Vector3I b) { return new Vector3I(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
		public static Vector3I operator -(Vector3I a) { return new Vector3I(-a.X, -a.Y, -a.Z); }
		public static Vector3I operator *(Vector3I a, int b) { return new Vector3I(a.X * b, a.Y * b, a.Z * b); }
		public static Vector3I operator /(Vector3I a, int b) { return new Vector3I(a.X / b, a.Y / b, a.Z / b); }

		public static bool operator ==(Vector3I a, Vector3I b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=(Vector3I a, Vector3I b) { return a.X != b.X || a.Y != b.Y || a.Z != b.Z; }

		/// <summary>The centre of the tile at this position.</summary>
		public Vector3D ToTileCenterVector3D()
		{
			return new Vector3D(X + 0.5, Y + 0.5, Z + 0.5);
		}

		public Vector3F ToVector3F()
		{
			return new Vector3F(X, Y, Z);
		}

		public bool IsZero()
		{
			return X == 0 && Y == 0 && Z == 0;
		}

		/// <summary>X * Y * Z, the number of tiles in a box of this size.</summary>
		public int Volume()
		{
			return X * Y * Z;
		}

		public Vector3I ZeroY()
		{
			return new Vector3I(X, 0, Z);
		}

		/// <summary>The largest absolute component.</summary>
		public int MaxAxisLength()
		{
			return Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z)));
		}

		/// <summary>|X| + |Y| + |Z|.</summary>
		public int ManhattanDistance()
		{
			return Math.Abs(X) + Math.Abs(Y) + Math.Abs(Z);
		}

		public Vector3I Clamp(Vector3I min, Vector3I max)
		{
			return new Vector3I(
				X < min.X ? min.X : X > max.X ? max.X : X,
				Y < min.Y ? min.Y : Y > max.Y ? max.Y : Y,
				Z < min.Z ? min.Z : Z > max.Z ? max.Z : Z);
		}

		public bool AnyFactorGreaterThan(Vector3I other)
		{
			return X > other.X || Y > other.Y || Z > other.Z;
		}

		public bool AnyFactorGreaterEqualThan(Vector3I other)
		{
			return X >= other.X || Y >= other.Y || Z >= other.Z;
		}

		public bool AnyFactorSmallerThan(Vector3I other)
		{
			return X < other.X || Y < other.Y || Z < other.Z;
		}

		/// <summary>True when any component's absolute value is at least the other's matching component.</summary>
		public bool AbsAnyFactorGreaterEqualThan(Vector3I other)
		{
			return Math.Abs(X) >= other.X || Math.Abs(Y) >= other.Y || Math.Abs(Z) >= other.Z;
		}

		/// <summary>Each component reduced to its sign (-1, 0 or 1).</summary>
		public Vector3I Normalized()
		{
			return new Vector3I(Math.Sign(X), Math.Sign(Y), Math.Sign(Z));
		}

		/// <summary>The sign of a - b in each component.</summary>
		public static Vector3I NormalizedDelta(Vector3I a, Vector3I b)
		{
			return (a - b).Normalized();
		}

		/// <summary>The face this vector points at most: the axis of its largest absolute component,
		/// with that component's sign (X before Y before Z on ties). Zero gives Axis.None.</summary>
		public Axis MajorFacingDirection()
		{
			int ax = Math.Abs(X), ay = Math.Abs(Y), az = Math.Abs(Z);
			if (ax == 0 && ay == 0 && az == 0) return Axis.None;
			if (ax >= ay && ax >= az) return X > 0 ? Axis.PositiveX : Axis.NegativeX;
			if (ay >= az) return Y > 0 ? Axis.PositiveY : Axis.NegativeY;
			return Z > 0 ? Axis.PositiveZ : Axis.NegativeZ;
		}

		/// <summary>The distance toward the named face: Neg faces give the coordinate on that axis,
		/// Pos faces its negation (so a larger value lies further back from the face).</summary>
		public int DistanceAlongAxis(Axis face)
		{
			switch (face) {
				case Axis.NegativeX: return X;
				case Axis.PositiveX: return -X;
				case Axis.NegativeY: return Y;
				case Axis.PositiveY: return -Y;
				case Axis.NegativeZ: return Z;
				case Axis.PositiveZ: return -Z;
				default: throw new ArgumentOutOfRangeException("face", "axis out of range " + face);
			}
		}

		/// <summary>The unit step toward the face (zero for Axis.None).</summary>
		public static Vector3I FromHeading(Axis axis)
		{
			switch (axis) {
				case Axis.PositiveX: return UnitX;
				case Axis.NegativeX: return AntiUnitX;
				case Axis.PositiveY: return UnitY;
				case Axis.NegativeY: return AntiUnitY;
				case Axis.PositiveZ: return UnitZ;
				case Axis.NegativeZ: return AntiUnitZ;
				default: return Zero;
			}
		}

		/// <summary>The face perpendicular to both: the direction of FromHeading(u) x FromHeading(v).
		/// Axis.None when they are parallel.</summary>
		public static Axis PerpendicularFacingDirection(Axis u, Axis v)
		{
			var a = FromHeading(u);
			var b = FromHeading(v);
			// The face that quads wound clockwise along u then v are seen from: v x u.
			var cross = new Vector3I(b.Y * a.Z - b.Z * a.Y, b.Z * a.X - b.X * a.Z, b.X * a.Y - b.Y * a.X);
			return cross.MajorFacingDirection();
		}

		/// <summary>Orders by squared length (nearest the origin first).</summary>
		public static readonly Comparison<Vector3I> LengthComparison = (a, b) => a.LengthSquared().CompareTo(b.LengthSquared());

		/// <summary>Orders by squared length (nearest the origin first).</summary>
		public sealed class Vector3ILengthComparer : IComparer<Vector3I>
		{
			public static readonly Vector3ILengthComparer Instance = new Vector3ILengthComparer();

			public int Compare(Vector3I a, Vector3I b)
			{
				return a.LengthSquared().CompareTo(b.LengthSquared());
			}
		}

		/// <summary>True when every component is at least the other's.</summary>
		public static bool operator >=(Vector3I a, Vector3I b) { return a.X >= b.X && a.Y >= b.Y && a.Z >= b.Z; }
		/// <summary>True when every component is at most the other's.</summary>
		public static bool operator <=(Vector3I a, Vector3I b) { return a.X <= b.X && a.Y <= b.Y && a.Z <= b.Z; }

		public bool Equals(Vector3I other)
		{
			return X == other.X && Y == other.Y && Z == other.Z;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector3I && Equals((Vector3I)obj);
		}

		public override int GetHashCode()
		{
			unchecked {
				int hash = X * 73856093;
				hash ^= Y * 19349663;
				hash ^= Z * 83492791;
				return hash;
			}
		}

		public override string ToString()
		{
			return X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture) + "," + Z.ToString(CultureInfo.InvariantCulture);
		}
	}
}
