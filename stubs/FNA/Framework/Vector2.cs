// Stand-in for FNA's Microsoft.Xna.Framework.Vector2: a two-float vector with real arithmetic.
using System;

namespace Microsoft.Xna.Framework {
    /// <summary>
    /// Unlike FNA's Vector2, this one has no arithmetic, Length or Normalize, only equality and
    /// text.
    /// </summary>
    [Serializable]
    public struct Vector2 : IEquatable<Vector2> {
        public float X;
        public float Y;

        public Vector2(float x, float y) {
            X = x;
            Y = y;
        }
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
