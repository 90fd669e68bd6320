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

        /// <summary>Premultiplies the colour channels by alpha.</summary>
        public static Color FromNonPremultiplied(int r, int g, int b, int a) {
            return new Color(r * a / 255, g * a / 255, b * a / 255, a);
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

        private static Color Named(uint argb) {
            // Named colours are given as 0xAARRGGBB, the way they are usually written.
            Color c = new Color();
            c.A = (byte)(argb >> 24);
            c.R = (byte)(argb >> 16);
            c.G = (byte)(argb >> 8);
            c.B = (byte)argb;
            return c;
        }

        /// <summary>
        /// Only these named colours exist here, while FNA's Color defines the full XNA set of named
        /// colours.
        /// </summary>
        public static Color Transparent { get { return new Color(); } }
        public static Color White { get { return Named(0xFFFFFFFF); } }
        public static Color Red { get { return Named(0xFFFF0000); } }
        public static Color Blue { get { return Named(0xFF0000FF); } }
        public static Color Yellow { get { return Named(0xFFFFFF00); } }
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
