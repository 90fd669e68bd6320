// Stand-in for FNA's Microsoft.Xna.Framework.Vector4: a four-float vector with real arithmetic.
using System;

namespace Microsoft.Xna.Framework {
    [Serializable]
    public struct Vector4 : IEquatable<Vector4> {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public static Vector4 Zero { get { return new Vector4(0f, 0f, 0f, 0f); } }
        public static Vector4 One { get { return new Vector4(1f, 1f, 1f, 1f); } }

        public Vector4(float x, float y, float z, float w) {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public Vector4(float value) {
            X = value;
            Y = value;
            Z = value;
            W = value;
        }

        public Vector4(Vector3 value, float w) {
            X = value.X;
            Y = value.Y;
            Z = value.Z;
            W = w;
        }

        public Vector4(Vector2 value, float z, float w) {
            X = value.X;
            Y = value.Y;
            Z = z;
            W = w;
        }

        public float Length() {
            return (float)Math.Sqrt(LengthSquared());
        }

        public float LengthSquared() {
            return X * X + Y * Y + Z * Z + W * W;
        }

        public static float Dot(Vector4 a, Vector4 b) {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
        }

        public static Vector4 Lerp(Vector4 a, Vector4 b, float amount) {
            return new Vector4(
                MathHelper.Lerp(a.X, b.X, amount),
                MathHelper.Lerp(a.Y, b.Y, amount),
                MathHelper.Lerp(a.Z, b.Z, amount),
                MathHelper.Lerp(a.W, b.W, amount));
        }

        public static Vector4 Transform(Vector4 v, Matrix m) {
            return new Vector4(
                v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + v.W * m.M41,
                v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + v.W * m.M42,
                v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + v.W * m.M43,
                v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + v.W * m.M44);
        }

        public static Vector4 Transform(Vector3 position, Matrix m) {
            return Transform(new Vector4(position, 1f), m);
        }

        public static Vector4 operator +(Vector4 a, Vector4 b) { return new Vector4(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W); }
        public static Vector4 operator -(Vector4 a, Vector4 b) { return new Vector4(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W); }
        public static Vector4 operator -(Vector4 a) { return new Vector4(-a.X, -a.Y, -a.Z, -a.W); }
        public static Vector4 operator *(Vector4 a, Vector4 b) { return new Vector4(a.X * b.X, a.Y * b.Y, a.Z * b.Z, a.W * b.W); }
        public static Vector4 operator *(Vector4 a, float s) { return new Vector4(a.X * s, a.Y * s, a.Z * s, a.W * s); }
        public static Vector4 operator *(float s, Vector4 a) { return new Vector4(a.X * s, a.Y * s, a.Z * s, a.W * s); }
        public static Vector4 operator /(Vector4 a, float s) { return new Vector4(a.X / s, a.Y / s, a.Z / s, a.W / s); }
        public static bool operator ==(Vector4 a, Vector4 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W; }
        public static bool operator !=(Vector4 a, Vector4 b) { return !(a == b); }

        public bool Equals(Vector4 other) {
            return this == other;
        }

        public override bool Equals(object obj) {
            return obj is Vector4 && Equals((Vector4)obj);
        }

        public override int GetHashCode() {
            return X.GetHashCode() + Y.GetHashCode() + Z.GetHashCode() + W.GetHashCode();
        }

        public override string ToString() {
            return "{X:" + X + " Y:" + Y + " Z:" + Z + " W:" + W + "}";
        }
    }
}
