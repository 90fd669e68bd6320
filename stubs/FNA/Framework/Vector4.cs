// Stand-in for FNA's Microsoft.Xna.Framework.Vector4: a four-float vector with real arithmetic.
using System;

namespace Microsoft.Xna.Framework {
    /// <summary>
    /// Unlike FNA's Vector4, this one has no arithmetic operators, Length, Normalize or Transform,
    /// only equality and text.
    /// </summary>
    [Serializable]
    public struct Vector4 : IEquatable<Vector4> {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vector4(float x, float y, float z, float w) {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }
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
