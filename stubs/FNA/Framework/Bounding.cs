// Stand-in for FNA's Microsoft.Xna.Framework Plane and BoundingFrustum: the real geometry of
// view-frustum culling (planes face outward, as in XNA).
using System;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework {

    [Serializable]
    public struct Plane : IEquatable<Plane> {
        public Vector3 Normal;
        public float D;

        public Plane(float a, float b, float c, float d) {
            Normal = new Vector3(a, b, c);
            D = d;
        }

        public void Normalize() {
            float length = Normal.Length();
            float factor = 1f / length;
            Normal *= factor;
            D *= factor;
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

        /// <summary>
        /// The corners are refilled from the planes whenever Matrix is set, but nothing here hands
        /// them out; FNA's BoundingFrustum returns them through GetCorners and also offers Contains
        /// and Intersects, which this stub lacks.
        /// </summary>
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
