// Stand-in for FNA's Microsoft.Xna.Framework Plane, BoundingBox, BoundingSphere, BoundingFrustum,
// ContainmentType and PlaneIntersectionType: the real geometry of view-frustum culling (planes
// face outward, as in XNA).
using System;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework {
    public enum ContainmentType {
        Disjoint,
        Contains,
        Intersects
    }

    public enum PlaneIntersectionType {
        Front,
        Back,
        Intersecting
    }

    [Serializable]
    public struct Plane : IEquatable<Plane> {
        public Vector3 Normal;
        public float D;

        public Plane(float a, float b, float c, float d) {
            Normal = new Vector3(a, b, c);
            D = d;
        }

        public Plane(Vector3 normal, float d) {
            Normal = normal;
            D = d;
        }

        public Plane(Vector4 value) : this(value.X, value.Y, value.Z, value.W) {
        }

        public float DotCoordinate(Vector3 value) {
            return Vector3.Dot(Normal, value) + D;
        }

        public float DotNormal(Vector3 value) {
            return Vector3.Dot(Normal, value);
        }

        public void Normalize() {
            float length = Normal.Length();
            float factor = 1f / length;
            Normal *= factor;
            D *= factor;
        }

        public static Plane Normalize(Plane value) {
            value.Normalize();
            return value;
        }

        public PlaneIntersectionType Intersects(BoundingBox box) {
            return box.Intersects(this);
        }

        public PlaneIntersectionType Intersects(BoundingSphere sphere) {
            return sphere.Intersects(this);
        }

        public static bool operator ==(Plane a, Plane b) { return a.Normal == b.Normal && a.D == b.D; }
        public static bool operator !=(Plane a, Plane b) { return !(a == b); }

        public bool Equals(Plane other) {
            return this == other;
        }

        public override bool Equals(object obj) {
            return obj is Plane && Equals((Plane)obj);
        }

        public override int GetHashCode() {
            return Normal.GetHashCode() ^ D.GetHashCode();
        }

        public override string ToString() {
            return "{Normal:" + Normal + " D:" + D + "}";
        }
    }

    [Serializable]
    public struct BoundingBox : IEquatable<BoundingBox> {
        public const int CornerCount = 8;

        public Vector3 Min;
        public Vector3 Max;

        public BoundingBox(Vector3 min, Vector3 max) {
            Min = min;
            Max = max;
        }

        public Vector3[] GetCorners() {
            return new Vector3[] {
                new Vector3(Min.X, Max.Y, Max.Z),
                new Vector3(Max.X, Max.Y, Max.Z),
                new Vector3(Max.X, Min.Y, Max.Z),
                new Vector3(Min.X, Min.Y, Max.Z),
                new Vector3(Min.X, Max.Y, Min.Z),
                new Vector3(Max.X, Max.Y, Min.Z),
                new Vector3(Max.X, Min.Y, Min.Z),
                new Vector3(Min.X, Min.Y, Min.Z)
            };
        }

        public static BoundingBox CreateFromPoints(IEnumerable<Vector3> points) {
            if (points == null) {
                throw new ArgumentNullException("points");
            }
            bool empty = true;
            Vector3 min = new Vector3(float.MaxValue);
            Vector3 max = new Vector3(float.MinValue);
            foreach (Vector3 p in points) {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
                empty = false;
            }
            if (empty) {
                throw new ArgumentException("Collection is empty", "points");
            }
            return new BoundingBox(min, max);
        }

        public ContainmentType Contains(Vector3 point) {
            if (point.X < Min.X || point.X > Max.X || point.Y < Min.Y || point.Y > Max.Y || point.Z < Min.Z || point.Z > Max.Z) {
                return ContainmentType.Disjoint;
            }
            if (point.X == Min.X || point.X == Max.X || point.Y == Min.Y || point.Y == Max.Y || point.Z == Min.Z || point.Z == Max.Z) {
                return ContainmentType.Intersects;
            }
            return ContainmentType.Contains;
        }

        public ContainmentType Contains(BoundingBox box) {
            if (box.Max.X < Min.X || box.Min.X > Max.X || box.Max.Y < Min.Y || box.Min.Y > Max.Y || box.Max.Z < Min.Z || box.Min.Z > Max.Z) {
                return ContainmentType.Disjoint;
            }
            if (box.Min.X >= Min.X && box.Max.X <= Max.X && box.Min.Y >= Min.Y && box.Max.Y <= Max.Y && box.Min.Z >= Min.Z && box.Max.Z <= Max.Z) {
                return ContainmentType.Contains;
            }
            return ContainmentType.Intersects;
        }

        public bool Intersects(BoundingBox box) {
            return Contains(box) != ContainmentType.Disjoint;
        }

        public bool Intersects(BoundingSphere sphere) {
            Vector3 nearest = Vector3.Min(Vector3.Max(sphere.Center, Min), Max);
            return Vector3.DistanceSquared(nearest, sphere.Center) <= sphere.Radius * sphere.Radius;
        }

        /// <summary>Front when the whole box is on the side the normal points to, Back when wholly behind.</summary>
        public PlaneIntersectionType Intersects(Plane plane) {
            Vector3 positive = new Vector3(
                plane.Normal.X >= 0f ? Max.X : Min.X,
                plane.Normal.Y >= 0f ? Max.Y : Min.Y,
                plane.Normal.Z >= 0f ? Max.Z : Min.Z);
            Vector3 negative = new Vector3(
                plane.Normal.X >= 0f ? Min.X : Max.X,
                plane.Normal.Y >= 0f ? Min.Y : Max.Y,
                plane.Normal.Z >= 0f ? Min.Z : Max.Z);
            if (plane.DotCoordinate(negative) > 0f) {
                return PlaneIntersectionType.Front;
            }
            if (plane.DotCoordinate(positive) < 0f) {
                return PlaneIntersectionType.Back;
            }
            return PlaneIntersectionType.Intersecting;
        }

        public static bool operator ==(BoundingBox a, BoundingBox b) { return a.Min == b.Min && a.Max == b.Max; }
        public static bool operator !=(BoundingBox a, BoundingBox b) { return !(a == b); }

        public bool Equals(BoundingBox other) {
            return this == other;
        }

        public override bool Equals(object obj) {
            return obj is BoundingBox && Equals((BoundingBox)obj);
        }

        public override int GetHashCode() {
            return Min.GetHashCode() + Max.GetHashCode();
        }

        public override string ToString() {
            return "{Min:" + Min + " Max:" + Max + "}";
        }
    }

    [Serializable]
    public struct BoundingSphere : IEquatable<BoundingSphere> {
        public Vector3 Center;
        public float Radius;

        public BoundingSphere(Vector3 center, float radius) {
            Center = center;
            Radius = radius;
        }

        public ContainmentType Contains(Vector3 point) {
            float d = Vector3.DistanceSquared(point, Center);
            float r = Radius * Radius;
            if (d > r) {
                return ContainmentType.Disjoint;
            }
            return d < r ? ContainmentType.Contains : ContainmentType.Intersects;
        }

        public bool Intersects(BoundingSphere sphere) {
            float r = Radius + sphere.Radius;
            return Vector3.DistanceSquared(Center, sphere.Center) <= r * r;
        }

        public bool Intersects(BoundingBox box) {
            return box.Intersects(this);
        }

        public PlaneIntersectionType Intersects(Plane plane) {
            float distance = plane.DotCoordinate(Center);
            if (distance > Radius) {
                return PlaneIntersectionType.Front;
            }
            if (distance < -Radius) {
                return PlaneIntersectionType.Back;
            }
            return PlaneIntersectionType.Intersecting;
        }

        public static bool operator ==(BoundingSphere a, BoundingSphere b) { return a.Center == b.Center && a.Radius == b.Radius; }
        public static bool operator !=(BoundingSphere a, BoundingSphere b) { return !(a == b); }

        public bool Equals(BoundingSphere other) {
            return this == other;
        }

        public override bool Equals(object obj) {
            return obj is BoundingSphere && Equals((BoundingSphere)obj);
        }

        public override int GetHashCode() {
            return Center.GetHashCode() + Radius.GetHashCode();
        }

        public override string ToString() {
            return "{Center:" + Center + " Radius:" + Radius + "}";
        }
    }

    /// <summary>
    /// The six planes of a view-projection matrix. Each plane faces out of the volume: a point is
    /// inside when DotCoordinate is at most 0 for every plane.
    /// </summary>
    public class BoundingFrustum : IEquatable<BoundingFrustum> {
        public const int CornerCount = 8;

        private Matrix matrix;
        private readonly Plane[] planes = new Plane[6];
        private readonly Vector3[] corners = new Vector3[CornerCount];

        public BoundingFrustum(Matrix value) {
            Matrix = value;
        }

        public Matrix Matrix {
            get { return matrix; }
            set {
                matrix = value;
                CreatePlanes();
                CreateCorners();
            }
        }

        public Plane Near { get { return planes[0]; } }
        public Plane Far { get { return planes[1]; } }
        public Plane Left { get { return planes[2]; } }
        public Plane Right { get { return planes[3]; } }
        public Plane Top { get { return planes[4]; } }
        public Plane Bottom { get { return planes[5]; } }

        public Vector3[] GetCorners() {
            return (Vector3[])corners.Clone();
        }

        public void GetCorners(Vector3[] result) {
            if (result == null) {
                throw new ArgumentNullException("result");
            }
            if (result.Length < CornerCount) {
                throw new ArgumentOutOfRangeException("result");
            }
            corners.CopyTo(result, 0);
        }

        public ContainmentType Contains(Vector3 point) {
            bool onEdge = false;
            for (int i = 0; i < planes.Length; i++) {
                float d = planes[i].DotCoordinate(point);
                if (d > 0f) {
                    return ContainmentType.Disjoint;
                }
                if (d == 0f) {
                    onEdge = true;
                }
            }
            return onEdge ? ContainmentType.Intersects : ContainmentType.Contains;
        }

        public ContainmentType Contains(BoundingBox box) {
            bool intersects = false;
            for (int i = 0; i < planes.Length; i++) {
                PlaneIntersectionType t = box.Intersects(planes[i]);
                if (t == PlaneIntersectionType.Front) {
                    return ContainmentType.Disjoint;
                }
                if (t == PlaneIntersectionType.Intersecting) {
                    intersects = true;
                }
            }
            return intersects ? ContainmentType.Intersects : ContainmentType.Contains;
        }

        public ContainmentType Contains(BoundingSphere sphere) {
            bool intersects = false;
            for (int i = 0; i < planes.Length; i++) {
                PlaneIntersectionType t = sphere.Intersects(planes[i]);
                if (t == PlaneIntersectionType.Front) {
                    return ContainmentType.Disjoint;
                }
                if (t == PlaneIntersectionType.Intersecting) {
                    intersects = true;
                }
            }
            return intersects ? ContainmentType.Intersects : ContainmentType.Contains;
        }

        public ContainmentType Contains(BoundingFrustum frustum) {
            if (frustum == null) {
                throw new ArgumentNullException("frustum");
            }
            bool inside = true;
            bool any = false;
            foreach (Vector3 corner in frustum.corners) {
                if (Contains(corner) == ContainmentType.Disjoint) {
                    inside = false;
                } else {
                    any = true;
                }
            }
            if (inside) {
                return ContainmentType.Contains;
            }
            return any || frustum.Intersects(this) ? ContainmentType.Intersects : ContainmentType.Disjoint;
        }

        public bool Intersects(BoundingBox box) {
            return Contains(box) != ContainmentType.Disjoint;
        }

        public bool Intersects(BoundingSphere sphere) {
            return Contains(sphere) != ContainmentType.Disjoint;
        }

        /// <summary>Separating-plane test: disjoint when all corners of one lie in front of a plane of the other.</summary>
        public bool Intersects(BoundingFrustum frustum) {
            if (frustum == null) {
                throw new ArgumentNullException("frustum");
            }
            return !AllInFrontOfAPlane(this, frustum.corners) && !AllInFrontOfAPlane(frustum, corners);
        }

        private static bool AllInFrontOfAPlane(BoundingFrustum owner, Vector3[] points) {
            foreach (Plane plane in owner.planes) {
                bool all = true;
                foreach (Vector3 p in points) {
                    if (plane.DotCoordinate(p) <= 0f) {
                        all = false;
                        break;
                    }
                }
                if (all) {
                    return true;
                }
            }
            return false;
        }

        public PlaneIntersectionType Intersects(Plane plane) {
            PlaneIntersectionType result = IntersectsPoint(plane, corners[0]);
            for (int i = 1; i < corners.Length; i++) {
                if (IntersectsPoint(plane, corners[i]) != result) {
                    return PlaneIntersectionType.Intersecting;
                }
            }
            return result;
        }

        private static PlaneIntersectionType IntersectsPoint(Plane plane, Vector3 point) {
            float d = plane.DotCoordinate(point);
            if (d > 0f) {
                return PlaneIntersectionType.Front;
            }
            if (d < 0f) {
                return PlaneIntersectionType.Back;
            }
            return PlaneIntersectionType.Intersecting;
        }

        private void CreatePlanes() {
            Matrix m = matrix;
            planes[0] = new Plane(-m.M13, -m.M23, -m.M33, -m.M43);
            planes[1] = new Plane(m.M13 - m.M14, m.M23 - m.M24, m.M33 - m.M34, m.M43 - m.M44);
            planes[2] = new Plane(-m.M14 - m.M11, -m.M24 - m.M21, -m.M34 - m.M31, -m.M44 - m.M41);
            planes[3] = new Plane(m.M11 - m.M14, m.M21 - m.M24, m.M31 - m.M34, m.M41 - m.M44);
            planes[4] = new Plane(m.M12 - m.M14, m.M22 - m.M24, m.M32 - m.M34, m.M42 - m.M44);
            planes[5] = new Plane(-m.M14 - m.M12, -m.M24 - m.M22, -m.M34 - m.M32, -m.M44 - m.M42);
            for (int i = 0; i < planes.Length; i++) {
                planes[i].Normalize();
            }
        }

        private void CreateCorners() {
            corners[0] = IntersectionPoint(planes[0], planes[2], planes[4]);
            corners[1] = IntersectionPoint(planes[0], planes[3], planes[4]);
            corners[2] = IntersectionPoint(planes[0], planes[3], planes[5]);
            corners[3] = IntersectionPoint(planes[0], planes[2], planes[5]);
            corners[4] = IntersectionPoint(planes[1], planes[2], planes[4]);
            corners[5] = IntersectionPoint(planes[1], planes[3], planes[4]);
            corners[6] = IntersectionPoint(planes[1], planes[3], planes[5]);
            corners[7] = IntersectionPoint(planes[1], planes[2], planes[5]);
        }

        private static Vector3 IntersectionPoint(Plane a, Plane b, Plane c) {
            Vector3 bc = Vector3.Cross(b.Normal, c.Normal);
            float f = -Vector3.Dot(a.Normal, bc);
            Vector3 v1 = a.D * bc;
            Vector3 v2 = b.D * Vector3.Cross(c.Normal, a.Normal);
            Vector3 v3 = c.D * Vector3.Cross(a.Normal, b.Normal);
            return (v1 + v2 + v3) / f;
        }

        public bool Equals(BoundingFrustum other) {
            return !ReferenceEquals(other, null) && matrix == other.matrix;
        }

        public override bool Equals(object obj) {
            return Equals(obj as BoundingFrustum);
        }

        public override int GetHashCode() {
            return matrix.GetHashCode();
        }

        public override string ToString() {
            return "{Near:" + Near + " Far:" + Far + " Left:" + Left + " Right:" + Right + " Top:" + Top + " Bottom:" + Bottom + "}";
        }
    }
}
