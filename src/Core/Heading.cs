using System;
using Plukit.Base;

namespace Dornenor.Core {
    /// <summary>
    /// A look direction as two angles in radians: X turns about the vertical axis (0 looks
    /// along +Z, growing towards +X), Y tilts the view (positive looks down). Differences,
    /// sums and Lerp keep X wrapped to [-pi, pi), so turning always takes the short way round.
    /// </summary>
    public struct Heading {
        public float X;
        public float Y;

        public static readonly Heading Zero = new Heading(0f, 0f);

        public Heading(float x, float y) {
            X = x;
            Y = y;
        }

        public static Heading FromVector(Vector3D vector) {
            double horizontal = Math.Sqrt(vector.X * vector.X + vector.Z * vector.Z);
            if (horizontal == 0 && vector.Y == 0)
                return Zero;
            double x = horizontal == 0 ? 0 : Math.Atan2(vector.X, vector.Z);
            double y = Math.Atan2(-vector.Y, horizontal);
            return new Heading((float)x, (float)y);
        }

        /// <summary>Reads the controller's look values: X is the turn, Y the tilt.</summary>
        public static Heading FromControl(Vector2F control) {
            return new Heading(WrapAngle(control.X), control.Y);
        }

        public Vector2F ToControl() {
            return new Vector2F(X, Y);
        }

        /// <summary>Unit vector pointing where this heading looks.</summary>
        public Vector3D ToVector() {
            double cy = Math.Cos(Y);
            return new Vector3D(Math.Sin(X) * cy, -Math.Sin(Y), Math.Cos(X) * cy);
        }

        /// <summary>Turns +Z into ToVector(): the tilt first, then the turn.</summary>
        public Matrix4F ToMatrix() {
            return Matrix4F.Multiply(Matrix4F.CreateRotationX(Y), Matrix4F.CreateRotationY(X));
        }

        /// <summary>The same turn with no tilt.</summary>
        public Heading X_() {
            return new Heading(X, 0f);
        }

        /// <summary>The left-right part of the heading, level with the ground.</summary>
        public Heading LeftRight() {
            return new Heading(X, 0f);
        }

        /// <summary>The same heading turned further by angle radians about the vertical axis.</summary>
        public Heading RotateX(float angle) {
            return new Heading(WrapAngle(X + (double)angle), Y);
        }

        /// <summary>Looks the opposite way.</summary>
        public Heading Invert() {
            return new Heading(WrapAngle(X + Math.PI), -Y);
        }

        public static Heading Lerp(Heading from, Heading to, double amount) {
            double dx = WrapAngle(to.X - (double)from.X);
            return new Heading(WrapAngle(from.X + dx * amount), (float)(from.Y + (to.Y - from.Y) * amount));
        }

        public static Heading FromBlob(Blob blob) {
            return new Heading((float)blob.GetDouble("x", 0.0), (float)blob.GetDouble("y", 0.0));
        }

        public void ToBlob(Blob blob) {
            blob.SetDouble("x", X);
            blob.SetDouble("y", Y);
        }

        public static Heading operator +(Heading a, Heading b) {
            return new Heading(WrapAngle(a.X + (double)b.X), a.Y + b.Y);
        }

        public static Heading operator -(Heading a, Heading b) {
            return new Heading(WrapAngle(a.X - (double)b.X), a.Y - b.Y);
        }

        public static Heading operator *(Heading a, double factor) {
            return new Heading((float)(a.X * factor), (float)(a.Y * factor));
        }

        private static float WrapAngle(double angle) {
            angle = (angle + Math.PI) % (2 * Math.PI);
            if (angle < 0)
                angle += 2 * Math.PI;
            return (float)(angle - Math.PI);
        }

        public override string ToString() {
            return "Heading(" + X + ", " + Y + ")";
        }
    }
}
