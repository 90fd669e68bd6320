// Stand-in for FNA's Microsoft.Xna.Framework.Color: an RGBA byte colour packed as 0xAABBGGRR,
// with the named colours the game uses.
using System;

namespace Microsoft.Xna.Framework {
    [Serializable]
    public struct Color : IEquatable<Color> {
        private uint packedValue;

        public Color(int r, int g, int b) : this(r, g, b, 255) {
        }

        public Color(int r, int g, int b, int alpha) {
            packedValue = 0;
            R = ClampByte(r);
            G = ClampByte(g);
            B = ClampByte(b);
            A = ClampByte(alpha);
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f) {
        }

        public Color(float r, float g, float b, float alpha) {
            packedValue = 0;
            R = FloatToByte(r);
            G = FloatToByte(g);
            B = FloatToByte(b);
            A = FloatToByte(alpha);
        }

        public Color(Vector3 color) : this(color.X, color.Y, color.Z, 1f) {
        }

        public Color(Vector4 color) : this(color.X, color.Y, color.Z, color.W) {
        }

        public Color(Color color, int alpha) : this(color.R, color.G, color.B, alpha) {
        }

        public Color(Color color, float alpha) : this(color.R, color.G, color.B, FloatToByte(alpha)) {
        }

        public byte R {
            get { return (byte)packedValue; }
            set { packedValue = (packedValue & 0xFFFFFF00u) | value; }
        }

        public byte G {
            get { return (byte)(packedValue >> 8); }
            set { packedValue = (packedValue & 0xFFFF00FFu) | ((uint)value << 8); }
        }

        public byte B {
            get { return (byte)(packedValue >> 16); }
            set { packedValue = (packedValue & 0xFF00FFFFu) | ((uint)value << 16); }
        }

        public byte A {
            get { return (byte)(packedValue >> 24); }
            set { packedValue = (packedValue & 0x00FFFFFFu) | ((uint)value << 24); }
        }

        public uint PackedValue {
            get { return packedValue; }
            set { packedValue = value; }
        }

        public Vector3 ToVector3() {
            return new Vector3(R / 255f, G / 255f, B / 255f);
        }

        public Vector4 ToVector4() {
            return new Vector4(R / 255f, G / 255f, B / 255f, A / 255f);
        }

        /// <summary>Premultiplies the colour channels by alpha.</summary>
        public static Color FromNonPremultiplied(int r, int g, int b, int a) {
            return new Color(r * a / 255, g * a / 255, b * a / 255, a);
        }

        public static Color FromNonPremultiplied(Vector4 vector) {
            return new Color(vector.X * vector.W, vector.Y * vector.W, vector.Z * vector.W, vector.W);
        }

        public static Color Lerp(Color value1, Color value2, float amount) {
            amount = MathHelper.Clamp(amount, 0f, 1f);
            return new Color(
                (int)MathHelper.Lerp(value1.R, value2.R, amount),
                (int)MathHelper.Lerp(value1.G, value2.G, amount),
                (int)MathHelper.Lerp(value1.B, value2.B, amount),
                (int)MathHelper.Lerp(value1.A, value2.A, amount));
        }

        public static Color Multiply(Color value, float scale) {
            return new Color((int)(value.R * scale), (int)(value.G * scale), (int)(value.B * scale), (int)(value.A * scale));
        }

        public static Color operator *(Color value, float scale) {
            return Multiply(value, scale);
        }

        public static bool operator ==(Color a, Color b) {
            return a.packedValue == b.packedValue;
        }

        public static bool operator !=(Color a, Color b) {
            return a.packedValue != b.packedValue;
        }

        public bool Equals(Color other) {
            return packedValue == other.packedValue;
        }

        public override bool Equals(object obj) {
            return obj is Color && Equals((Color)obj);
        }

        public override int GetHashCode() {
            return packedValue.GetHashCode();
        }

        public override string ToString() {
            return "{R:" + R + " G:" + G + " B:" + B + " A:" + A + "}";
        }

        private static byte ClampByte(int value) {
            return (byte)(value < 0 ? 0 : (value > 255 ? 255 : value));
        }

        private static byte FloatToByte(float value) {
            return (byte)MathHelper.Clamp(value * 255f, 0f, 255f);
        }

        private static Color Named(uint argb) {
            // Named colours are given as 0xAARRGGBB, the way they are usually written.
            Color c = new Color();
            c.A = (byte)(argb >> 24);
            c.R = (byte)(argb >> 16);
            c.G = (byte)(argb >> 8);
            c.B = (byte)argb;
            return c;
        }

        public static Color Transparent { get { return new Color(); } }
        public static Color White { get { return Named(0xFFFFFFFF); } }
        public static Color Black { get { return Named(0xFF000000); } }
        public static Color Red { get { return Named(0xFFFF0000); } }
        public static Color Green { get { return Named(0xFF008000); } }
        public static Color Blue { get { return Named(0xFF0000FF); } }
        public static Color Yellow { get { return Named(0xFFFFFF00); } }
        public static Color Gray { get { return Named(0xFF808080); } }
        public static Color Orange { get { return Named(0xFFFFA500); } }
        public static Color OrangeRed { get { return Named(0xFFFF4500); } }
        public static Color Purple { get { return Named(0xFF800080); } }
        public static Color Pink { get { return Named(0xFFFFC0CB); } }
        public static Color Azure { get { return Named(0xFFF0FFFF); } }
        public static Color CornflowerBlue { get { return Named(0xFF6495ED); } }
        public static Color DarkSlateGray { get { return Named(0xFF2F4F4F); } }
        public static Color GreenYellow { get { return Named(0xFFADFF2F); } }
        public static Color LightBlue { get { return Named(0xFFADD8E6); } }
        public static Color LightCyan { get { return Named(0xFFE0FFFF); } }
        public static Color LimeGreen { get { return Named(0xFF32CD32); } }
    }
}
