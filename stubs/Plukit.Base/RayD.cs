// Stands in for Plukit.Base.RayD (the maker's base library): a ray in double precision (picking,
// line of sight, walking paths). Direction is a unit vector. Written from the callers in src/.
using System;

namespace Plukit.Base
{
	public struct RayD : IEquatable<RayD>
	{
		public Vector3D Position;
		public Vector3D Direction;

		/// <summary>The direction is normalized; a zero direction stays zero.</summary>
		public RayD(Vector3D position, Vector3D direction)
		{
			Position = position;
			Direction = direction.Normalized();
		}

		/// <summary>The ray from a toward b.</summary>
		public static RayD FromLineSegment(Vector3D a, Vector3D b)
		{
			return new RayD(a, b - a);
		}

		/// <summary>The point at the given distance along the ray.</summary>
		public Vector3D EndPoint(double distance)
		{
			return Position + Direction * distance;
		}

		/// <summary>The distance along the ray of the point nearest to at, kept within [min, max].</summary>
		public double NearestPointDistanceOnLine(Vector3D at, double min, double max)
		{
			double t = Vector3D.Dot(at - Position, Direction);
			if (t < min) t = min;
			if (t > max) t = max;
			return t;
		}

		/// <summary>The point on the ray nearest to at, its distance along the ray kept within [min, max].</summary>
		public Vector3D NearestPointOnLine(Vector3D at, double min, double max)
		{
			return EndPoint(NearestPointDistanceOnLine(at, min, max));
		}

		/// <summary>The box around the ray's segment from its start to the given distance.</summary>
		public Shape BoundingShape(double length)
		{
			var end = EndPoint(length);
			return Shape.MakeBox(Math.Min(Position.X, end.X), Math.Max(Position.X, end.X),
				Math.Min(Position.Y, end.Y), Math.Max(Position.Y, end.Y),
				Math.Min(Position.Z, end.Z), Math.Max(Position.Z, end.Z));
		}

		public bool Equals(RayD other)
		{
			return Position.Equals(other.Position) && Direction.Equals(other.Direction);
		}

		public override bool Equals(object obj)
		{
			return obj is RayD && Equals((RayD)obj);
		}

		public override int GetHashCode()
		{
			unchecked {
				return Position.GetHashCode() * 397 ^ Direction.GetHashCode();
			}
		}

		public override string ToString()
		{
			return Position + "->" + Direction;
		}
	}
}
