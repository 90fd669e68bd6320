// Stand-in for FNA's Microsoft.Xna.Framework.Rectangle: integer screen rectangles.
using System;

namespace Microsoft.Xna.Framework {

    /// <summary>
    /// Unlike FNA's Rectangle, this one has no Left, Top, Center, Contains, Intersects or Empty.
    /// </summary>
    [Serializable]
    public struct Rectangle : IEquatable<Rectangle> {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rectangle(int x, int y, int width, int height) {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
        public int Right { get { return X + Width; } }
        public int Bottom { get { return Y + Height; } }

        public static bool operator ==(Rectangle a, Rectangle b) {
            return a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
        }

        public static bool operator !=(Rectangle a, Rectangle b) {
            return !(a == b);
        }

        public bool Equals(Rectangle other) {
            return this == other;
        }

        public override bool Equals(object obj) {
            return obj is Rectangle && Equals((Rectangle)obj);
        }

        public override int GetHashCode() {
            return X ^ Y ^ Width ^ Height;
        }

        public override string ToString() {
            return "{X:" + X + " Y:" + Y + " Width:" + Width + " Height:" + Height + "}";
        }
    }
}
