// Stands in for Plukit.Base.Shape and ShapeKind (the maker's base library): the collision and
// bounding shapes of entities and items: an axis-aligned box, a sphere or an upright cylinder,
// each kept as a centre and a radius per axis (half extents). default(Shape) is ShapeKind.None.
// Written from the callers in src/.
using System;

namespace Plukit.Base
{
	public enum ShapeKind
	{
		None = 0,
		Box = 1,
		Sphere = 2,
		Cylinder = 3,
	}

	[Serializable]
	public struct Shape : IEquatable<Shape>
	{
		public ShapeKind Kind;
		/// <summary>The middle of the shape.</summary>
		public Vector3D Center;
		/// <summary>Half the size along each axis (a sphere's radius in all three, a cylinder's
		/// radius in X and Z and half its height in Y).</summary>
		public Vector3D Radius;

		public Shape(ShapeKind kind, Vector3D center, Vector3D radius)
		{
			Kind = kind;
			Center = center;
			Radius = radius;
		}

		/// <summary>A box from its lowest corner and its size.</summary>
		public static Shape MakeBox(Vector3D min, Vector3D size)
		{
			var radius = size * 0.5;
			return new Shape(ShapeKind.Box, min + radius, radius);
		}

		/// <summary>A box from its bounds along each axis.</summary>
		public static Shape MakeBox(double minX, double maxX, double minY, double maxY, double minZ, double maxZ)
		{
			return MakeBox(new Vector3D(minX, minY, minZ), new Vector3D(maxX - minX, maxY - minY, maxZ - minZ));
		}

		/// <summary>A box from its centre and half extents.</summary>
		public static Shape MakeCenteredBox(Vector3D center, Vector3D radius)
		{
			return new Shape(ShapeKind.Box, center, radius);
		}

		public static Shape MakeSphere(Vector3D center, double radius)
		{
			return new Shape(ShapeKind.Sphere, center, new Vector3D(radius));
		}

		/// <summary>An upright cylinder standing on bottom (the centre of its base).</summary>
		public static Shape MakeCylinder(Vector3D bottom, double radius, double height)
		{
			return new Shape(ShapeKind.Cylinder, bottom + new Vector3D(0, height * 0.5, 0), new Vector3D(radius, height * 0.5, radius));
		}

		public Vector3D Min
		{
			get { return Center - Radius; }
		}

		public Vector3D Max
		{
			get { return Center + Radius; }
		}

		/// <summary>The middle of the bottom face.</summary>
		public Vector3D BottomOffset()
		{
			return new Vector3D(Center.X, Center.Y - Radius.Y, Center.Z);
		}

		/// <summary>The middle of the top face.</summary>
		public Vector3D TopOffset()
		{
			return new Vector3D(Center.X, Center.Y + Radius.Y, Center.Z);
		}

		public Shape Translate(Vector3D offset)
		{
			return new Shape(Kind, Center + offset, Radius);
		}

		/// <summary>Scaled about the origin.</summary>
		public Shape Scale(double factor)
		{
			return new Shape(Kind, Center * factor, Radius * Math.Abs(factor));
		}

		/// <summary>The same shape with its bottom moved down by amount (the top stays).</summary>
		public Shape GrowRadiusDownwards(double amount)
		{
			return new Shape(Kind, Center - new Vector3D(0, amount * 0.5, 0), Radius + new Vector3D(0, amount * 0.5, 0));
		}

		/// <summary>The box around the shape.</summary>
		public Shape BoundingBox()
		{
			if (Kind == ShapeKind.None) return this;
			return new Shape(ShapeKind.Box, Center, Radius);
		}

		public bool Contains(Vector3D point)
		{
			var d = point - Center;
			switch (Kind) {
				case ShapeKind.Box:
					return Math.Abs(d.X) <= Radius.X && Math.Abs(d.Y) <= Radius.Y && Math.Abs(d.Z) <= Radius.Z;
				case ShapeKind.Sphere:
					return d.LengthSquared() <= Radius.X * Radius.X;
				case ShapeKind.Cylinder:
					return Math.Abs(d.Y) <= Radius.Y && d.X * d.X + d.Z * d.Z <= Radius.X * Radius.X;
				default:
					return false;
			}
		}

		/// <summary>The same as Contains: the point lies in the shape.</summary>
		public bool IsInside(Vector3D point)
		{
			return Contains(point);
		}

		/// <summary>The point of the shape nearest to the given point (the point itself when inside).</summary>
		public Vector3D NearestPointTo(Vector3D point)
		{
			var d = point - Center;
			switch (Kind) {
				case ShapeKind.Box:
					return Center + new Vector3D(ClampAbs(d.X, Radius.X), ClampAbs(d.Y, Radius.Y), ClampAbs(d.Z, Radius.Z));
				case ShapeKind.Sphere: {
					var length = d.Length();
					if (length <= Radius.X) return point;
					return Center + d * (Radius.X / length);
				}
				case ShapeKind.Cylinder: {
					var y = ClampAbs(d.Y, Radius.Y);
					var flat = Math.Sqrt(d.X * d.X + d.Z * d.Z);
					if (flat <= Radius.X) return Center + new Vector3D(d.X, y, d.Z);
					var f = Radius.X / flat;
					return Center + new Vector3D(d.X * f, y, d.Z * f);
				}
				default:
					return Center;
			}
		}

		private static double ClampAbs(double value, double limit)
		{
			return value < -limit ? -limit : value > limit ? limit : value;
		}

		/// <summary>True when the bounding boxes of the two shapes overlap.</summary>
		public bool BoxCollision(Shape other)
		{
			if (Kind == ShapeKind.None || other.Kind == ShapeKind.None) return false;
			return Math.Abs(Center.X - other.Center.X) <= Radius.X + other.Radius.X
				&& Math.Abs(Center.Y - other.Center.Y) <= Radius.Y + other.Radius.Y
				&& Math.Abs(Center.Z - other.Center.Z) <= Radius.Z + other.Radius.Z;
		}

		/// <summary>True when the two shapes overlap: the other's nearest point to this shape lies in it.</summary>
		public bool Collision(Shape other)
		{
			if (!BoxCollision(other)) return false;
			if (Kind == ShapeKind.Box && other.Kind == ShapeKind.Box) return true;
			var onOther = other.NearestPointTo(Center);
			if (Contains(onOther)) return true;
			var onThis = NearestPointTo(onOther);
			return other.Contains(onThis);
		}

		/// <summary>The unit direction to push this shape out of the other (zero when they do not touch).</summary>
		public Vector3D CollisionNormal(Shape other)
		{
			if (!Collision(other)) return Vector3D.Zero;
			if (Kind == ShapeKind.Box || other.Kind == ShapeKind.Box) {
				// The axis of least overlap, pointing from the other toward this shape.
				var d = Center - other.Center;
				double ox = Radius.X + other.Radius.X - Math.Abs(d.X);
				double oy = Radius.Y + other.Radius.Y - Math.Abs(d.Y);
				double oz = Radius.Z + other.Radius.Z - Math.Abs(d.Z);
				if (ox <= oy && ox <= oz) return new Vector3D(d.X >= 0 ? 1 : -1, 0, 0);
				if (oy <= oz) return new Vector3D(0, d.Y >= 0 ? 1 : -1, 0);
				return new Vector3D(0, 0, d.Z >= 0 ? 1 : -1);
			}
			var n = Center - other.NearestPointTo(Center);
			if (n.LengthSquared() == 0) n = Center - other.Center;
			if (n.LengthSquared() == 0) return Vector3D.UnitY;
			return n.Normalized();
		}

		/// <summary>Where the ray first meets the shape, by its kind.</summary>
		public bool RayIntersection(RayD ray, out Vector3D hitPoint)
		{
			switch (Kind) {
				case ShapeKind.Box: {
					Axis side;
					return BoxRayIntersection(ray, true, out hitPoint, out side);
				}
				case ShapeKind.Sphere:
					return SphereRayIntersection(ray, out hitPoint);
				case ShapeKind.Cylinder:
					return CylinderRayIntersection(ray, out hitPoint);
				default:
					hitPoint = Vector3D.Zero;
					return false;
			}
		}

		public bool BoxRayIntersection(RayD ray, bool includeInside, out Vector3D hitPoint)
		{
			Axis side;
			return BoxRayIntersection(ray, includeInside, out hitPoint, out side);
		}

		/// <summary>Where the ray first meets the box around the shape, and which face it enters
		/// by. When the ray starts inside the box it hits at its start (side Axis.None) if
		/// includeInside is set, and misses otherwise.</summary>
		public bool BoxRayIntersection(RayD ray, bool includeInside, out Vector3D hitPoint, out Axis side)
		{
			var min = Min;
			var max = Max;
			return BoxRay(min.X, max.X, min.Y, max.Y, min.Z, max.Z, ray, includeInside, out hitPoint, out side);
		}

		/// <summary>Where the ray first meets the given box.</summary>
		public static bool BoxRayIntersection(double minX, double maxX, double minY, double maxY, double minZ, double maxZ, RayD ray, out Vector3D hitPoint)
		{
			Axis side;
			return BoxRay(minX, maxX, minY, maxY, minZ, maxZ, ray, true, out hitPoint, out side);
		}

		private static bool BoxRay(double minX, double maxX, double minY, double maxY, double minZ, double maxZ, RayD ray, bool includeInside, out Vector3D hitPoint, out Axis side)
		{
			double tNear = double.NegativeInfinity, tFar = double.PositiveInfinity;
			side = Axis.None;
			var p = ray.Position;
			var d = ray.Direction;
			if (!Slab(p.X, d.X, minX, maxX, Axis.NegativeX, Axis.PositiveX, ref tNear, ref tFar, ref side)
				|| !Slab(p.Y, d.Y, minY, maxY, Axis.NegativeY, Axis.PositiveY, ref tNear, ref tFar, ref side)
				|| !Slab(p.Z, d.Z, minZ, maxZ, Axis.NegativeZ, Axis.PositiveZ, ref tNear, ref tFar, ref side)
				|| tFar < 0) {
				hitPoint = Vector3D.Zero;
				side = Axis.None;
				return false;
			}
			if (tNear < 0) {
				// The ray starts inside the box.
				side = Axis.None;
				hitPoint = p;
				return includeInside;
			}
			hitPoint = ray.EndPoint(tNear);
			return true;
		}

		private static bool Slab(double p, double d, double min, double max, Axis minSide, Axis maxSide, ref double tNear, ref double tFar, ref Axis side)
		{
			if (d == 0) return p >= min && p <= max;
			double t1 = (min - p) / d, t2 = (max - p) / d;
			Axis s1 = minSide;
			if (t1 > t2) {
				var t = t1; t1 = t2; t2 = t;
				s1 = maxSide;
			}
			if (t1 > tNear) {
				tNear = t1;
				side = s1;
			}
			if (t2 < tFar) tFar = t2;
			return tNear <= tFar;
		}

		private bool SphereRayIntersection(RayD ray, out Vector3D hitPoint)
		{
			var oc = ray.Position - Center;
			double b = Vector3D.Dot(oc, ray.Direction);
			double c = oc.LengthSquared() - Radius.X * Radius.X;
			double disc = b * b - c;
			hitPoint = Vector3D.Zero;
			if (disc < 0) return false;
			double root = Math.Sqrt(disc);
			double t = -b - root;
			if (t < 0) t = -b + root;
			if (t < 0) return false;
			if (c <= 0) t = 0;
			hitPoint = ray.EndPoint(t);
			return true;
		}

		/// <summary>Where the ray first meets the upright cylinder (side wall or caps).</summary>
		public bool CylinderRayIntersection(RayD ray, out Vector3D hitPoint)
		{
			hitPoint = Vector3D.Zero;
			var o = ray.Position - Center;
			var d = ray.Direction;
			double r2 = Radius.X * Radius.X;
			double h = Radius.Y;
			if (Math.Abs(o.Y) <= h && o.X * o.X + o.Z * o.Z <= r2) {
				hitPoint = ray.Position;
				return true;
			}
			double best = double.PositiveInfinity;
			double a = d.X * d.X + d.Z * d.Z;
			if (a > 0) {
				double b = o.X * d.X + o.Z * d.Z;
				double c = o.X * o.X + o.Z * o.Z - r2;
				double disc = b * b - a * c;
				if (disc >= 0) {
					double t = (-b - Math.Sqrt(disc)) / a;
					if (t >= 0 && Math.Abs(o.Y + d.Y * t) <= h) best = t;
				}
			}
			if (d.Y != 0) {
				foreach (var capY in new[] { -h, h }) {
					double t = (capY - o.Y) / d.Y;
					if (t < 0 || t >= best) continue;
					double x = o.X + d.X * t, z = o.Z + d.Z * t;
					if (x * x + z * z <= r2) best = t;
				}
			}
			if (double.IsPositiveInfinity(best)) return false;
			hitPoint = ray.EndPoint(best);
			return true;
		}

		public static Shape FromBlob(Blob blob)
		{
			ShapeKind kind;
			if (!Enum.TryParse(blob.GetString("kind", "None"), true, out kind)) kind = ShapeKind.None;
			if (kind == ShapeKind.None) return default(Shape);
			return new Shape(kind, blob.GetBlob("center").GetVector3D(), blob.GetBlob("radius").GetVector3D());
		}

		public void SetBlob(Blob blob)
		{
			blob.SetString("kind", Kind.ToString());
			blob.FetchBlob("center").SetVector3D(Center);
			blob.FetchBlob("radius").SetVector3D(Radius);
		}

		public static bool operator ==(Shape a, Shape b) { return a.Equals(b); }
		public static bool operator !=(Shape a, Shape b) { return !a.Equals(b); }

		public bool Equals(Shape other)
		{
			return Kind == other.Kind && Center.Equals(other.Center) && Radius.Equals(other.Radius);
		}

		public override bool Equals(object obj)
		{
			return obj is Shape && Equals((Shape)obj);
		}

		public override int GetHashCode()
		{
			unchecked {
				return ((int)Kind * 397 ^ Center.GetHashCode()) * 397 ^ Radius.GetHashCode();
			}
		}

		public override string ToString()
		{
			return Kind + "(" + Center + " r " + Radius + ")";
		}
	}
}
