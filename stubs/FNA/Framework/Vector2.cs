// Stand-in for FNA's Microsoft.Xna.Framework.Vector2: a two-float vector with real arithmetic.
using System;

namespace Microsoft.Xna.Framework {
    [Serializable]
    public struct Vector2 : IEquatable<Vector2> {
        public float X;
        public float Y;

        public static Vector2 Zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 One { get { return new Vector2(1f, 1f); } }
        public static Vector2 UnitX { get { return new Vector2(1f, 0f); } }
        public static Vector2 UnitY { get { return new Vector2(0f, 1f); } }

        public Vector2(float x, float y) {
            X = x;
            Y = y;
        }

        public Vector2(float value) {
            X = value;
            Y = value;
        }

        public float Length() {
            return (float)Math.Sqrt(X * X + Y * Y);
        }

        public float LengthSquared() {
            return X * X + Y * Y;
        }

        public void Normalize() {
            float inv = 1f / Length();
            X *= inv;
            Y *= inv;
        }

        public static Vector2 Normalize(Vector2 value) {
            value.Normalize();
            return value;
        }

        public static float Dot(Vector2 a, Vector2 b) {
            return a.X * b.X + a.Y * b.Y;
        }

        public static float Distance(Vector2 a, Vector2 b) {
            return (a - b).Length();
        }

        public static float DistanceSquared(Vector2 a, Vector2 b) {
            return (a - b).LengthSquared();
        }

        public static Vector2 Lerp(Vector2 a, Vector2 b, float amount) {
            return new Vector2(MathHelper.Lerp(a.X, b.X, amount), MathHelper.Lerp(a.Y, b.Y, amount));
        }

        public static Vector2 Min(Vector2 a, Vector2 b) {
            return new Vector2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
        }

        public static Vector2 Max(Vector2 a, Vector2 b) {
            return new Vector2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        public static Vector2 Transform(Vector2 position, Matrix matrix) {
            return new Vector2(
                position.X * matrix.M11 + position.Y * matrix.M21 + matrix.M41,
                position.X * matrix.M12 + position.Y * matrix.M22 + matrix.M42);
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.X + b.X, a.Y + b.Y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.X - b.X, a.Y - b.Y); }
        public static Vector2 operator -(Vector2 a) { return new Vector2(-a.X, -a.Y); }
        public static Vector2 operator *(Vector2 a, Vector2 b) { return new Vector2(a.X * b.X, a.Y * b.Y); }
        public static Vector2 operator *(Vector2 a, float s) { return new Vector2(a.X * s, a.Y * s); }
        public static Vector2 operator *(float s, Vector2 a) { return new Vector2(a.X * s, a.Y * s); }
        public static Vector2 operator /(Vector2 a, Vector2 b) { return new Vector2(a.X / b.X, a.Y / b.Y); }
        public static Vector2 operator /(Vector2 a, float s) { return new Vector2(a.X / s, a.Y / s); }
        public static bool operator ==(Vector2 a, Vector2 b) { return a.X == b.X && a.Y == b.Y; }
        public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }

        public bool Equals(Vector2 other) {
            return this == other;
        }

        public override bool Equals(object obj) {
            return obj is Vector2 && Equals((Vector2)obj);
        }

        public override int GetHashCode() {
            return X.GetHashCode() + Y.GetHashCode();
        }

        public override string ToString() {
            return "{X:" + X + " Y:" + Y + "}";
        }
    }
}
