// Stand-in for FNA's Microsoft.Xna.Framework.Rectangle and Point: integer screen rectangles and points.
using System;

namespace Microsoft.Xna.Framework {
    [Serializable]
    public struct Point : IEquatable<Point> {
        public int X;
        public int Y;

        public static Point Zero { get { return new Point(); } }

        public Point(int x, int y) {
            X = x;
            Y = y;
        }

        public static Point operator +(Point a, Point b) { return new Point(a.X + b.X, a.Y + b.Y); }
        public static Point operator -(Point a, Point b) { return new Point(a.X - b.X, a.Y - b.Y); }
        public static bool operator ==(Point a, Point b) { return a.X == b.X && a.Y == b.Y; }
        public static bool operator !=(Point a, Point b) { return !(a == b); }

        public bool Equals(Point other) {
            return this == other;
        }

        public override bool Equals(object obj) {
            return obj is Point && Equals((Point)obj);
        }

        public override int GetHashCode() {
            return X ^ (Y << 16);
        }

        public override string ToString() {
            return "{X:" + X + " Y:" + Y + "}";
        }
    }

    [Serializable]
    public struct Rectangle : IEquatable<Rectangle> {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public static Rectangle Empty { get { return new Rectangle(); } }

        public Rectangle(int x, int y, int width, int height) {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int Left { get { return X; } }
        public int Right { get { return X + Width; } }
        public int Top { get { return Y; } }
        public int Bottom { get { return Y + Height; } }
        public bool IsEmpty { get { return Width == 0 && Height == 0 && X == 0 && Y == 0; } }

        public Point Location {
            get { return new Point(X, Y); }
            set { X = value.X; Y = value.Y; }
        }

        public Point Center {
            get { return new Point(X + Width / 2, Y + Height / 2); }
        }

        public bool Contains(int x, int y) {
            return X <= x && x < X + Width && Y <= y && y < Y + Height;
        }

        public bool Contains(Point value) {
            return Contains(value.X, value.Y);
        }

        public bool Contains(Rectangle value) {
            return X <= value.X && value.X + value.Width <= X + Width
                && Y <= value.Y && value.Y + value.Height <= Y + Height;
        }

        public bool Intersects(Rectangle value) {
            return value.Left < Right && Left < value.Right && value.Top < Bottom && Top < value.Bottom;
        }

        public void Offset(int offsetX, int offsetY) {
            X += offsetX;
            Y += offsetY;
        }

        public void Inflate(int horizontalAmount, int verticalAmount) {
            X -= horizontalAmount;
            Y -= verticalAmount;
            Width += horizontalAmount * 2;
            Height += verticalAmount * 2;
        }

        public static Rectangle Intersect(Rectangle a, Rectangle b) {
            if (!a.Intersects(b)) {
                return Empty;
            }
            int left = Math.Max(a.Left, b.Left);
            int top = Math.Max(a.Top, b.Top);
            return new Rectangle(left, top, Math.Min(a.Right, b.Right) - left, Math.Min(a.Bottom, b.Bottom) - top);
        }

        public static Rectangle Union(Rectangle a, Rectangle b) {
            int left = Math.Min(a.Left, b.Left);
            int top = Math.Min(a.Top, b.Top);
            return new Rectangle(left, top, Math.Max(a.Right, b.Right) - left, Math.Max(a.Bottom, b.Bottom) - top);
        }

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
