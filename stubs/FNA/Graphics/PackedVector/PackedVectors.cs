// Stand-in for FNA's Microsoft.Xna.Framework.Graphics.PackedVector types: IPackedVector, Byte4
// and the half-precision HalfSingle, HalfVector2 and HalfVector4, packing and unpacking for real.
using System;

namespace Microsoft.Xna.Framework.Graphics.PackedVector {
    public interface IPackedVector {
        void PackFromVector4(Vector4 vector);
        Vector4 ToVector4();
    }

    public interface IPackedVector<TPacked> : IPackedVector {
        TPacked PackedValue { get; set; }
    }

    /// <summary>Four unsigned bytes, X in the lowest byte; each component is rounded and clamped to 0..255.</summary>
    public struct Byte4 : IPackedVector<uint>, IEquatable<Byte4> {
        private uint packedValue;

        public Byte4(Vector4 vector) {
            packedValue = Pack(vector.X, vector.Y, vector.Z, vector.W);
        }

        public Byte4(float x, float y, float z, float w) {
            packedValue = Pack(x, y, z, w);
        }

        public uint PackedValue {
            get { return packedValue; }
            set { packedValue = value; }
        }

        public Vector4 ToVector4() {
            return new Vector4(
                packedValue & 0xFF,
                (packedValue >> 8) & 0xFF,
                (packedValue >> 16) & 0xFF,
                packedValue >> 24);
        }

        void IPackedVector.PackFromVector4(Vector4 vector) {
            packedValue = Pack(vector.X, vector.Y, vector.Z, vector.W);
        }

        private static uint Pack(float x, float y, float z, float w) {
            return PackByte(x) | (PackByte(y) << 8) | (PackByte(z) << 16) | (PackByte(w) << 24);
        }

        private static uint PackByte(float value) {
            return (uint)Math.Round(MathHelper.Clamp(value, 0f, 255f));
        }

        public static bool operator ==(Byte4 a, Byte4 b) { return a.packedValue == b.packedValue; }
        public static bool operator !=(Byte4 a, Byte4 b) { return a.packedValue != b.packedValue; }

        public bool Equals(Byte4 other) {
            return packedValue == other.packedValue;
        }

        public override bool Equals(object obj) {
            return obj is Byte4 && Equals((Byte4)obj);
        }

        public override int GetHashCode() {
            return packedValue.GetHashCode();
        }

        public override string ToString() {
            return packedValue.ToString("X8");
        }
    }

    /// <summary>IEEE 754 binary16 conversion, rounding to nearest even.</summary>
    internal static class HalfTypeHelper {
        public static ushort Convert(float value) {
            uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
            uint sign = (bits >> 16) & 0x8000u;
            int exponent = (int)((bits >> 23) & 0xFF);
            uint mantissa = bits & 0x7FFFFFu;

            if (exponent == 0xFF) {
                // Infinity stays infinity; NaN keeps a quiet NaN payload.
                return (ushort)(sign | 0x7C00u | (mantissa != 0 ? 0x200u : 0u));
            }
            int halfExponent = exponent - 127 + 15;
            if (halfExponent >= 0x1F) {
                return (ushort)(sign | 0x7C00u);
            }
            if (halfExponent <= 0) {
                if (halfExponent < -10) {
                    return (ushort)sign;
                }
                mantissa |= 0x800000u;
                int shift = 14 - halfExponent;
                uint half = mantissa >> shift;
                uint remainder = mantissa & ((1u << shift) - 1u);
                uint midpoint = 1u << (shift - 1);
                if (remainder > midpoint || (remainder == midpoint && (half & 1u) != 0)) {
                    half++;
                }
                return (ushort)(sign | half);
            }
            uint result = sign | ((uint)halfExponent << 10) | (mantissa >> 13);
            uint rest = mantissa & 0x1FFFu;
            if (rest > 0x1000u || (rest == 0x1000u && (result & 1u) != 0)) {
                result++;
            }
            return (ushort)result;
        }

        public static float Convert(ushort value) {
            uint sign = (uint)(value & 0x8000) << 16;
            int exponent = (value >> 10) & 0x1F;
            uint mantissa = (uint)(value & 0x3FF);
            uint bits;
            if (exponent == 0) {
                if (mantissa == 0) {
                    bits = sign;
                } else {
                    // Subnormal half: normalise into a float.
                    exponent = 1;
                    while ((mantissa & 0x400u) == 0) {
                        mantissa <<= 1;
                        exponent--;
                    }
                    mantissa &= 0x3FFu;
                    bits = sign | ((uint)(exponent - 15 + 127) << 23) | (mantissa << 13);
                }
            } else if (exponent == 0x1F) {
                bits = sign | 0x7F800000u | (mantissa << 13);
            } else {
                bits = sign | ((uint)(exponent - 15 + 127) << 23) | (mantissa << 13);
            }
            return BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
        }
    }

    public struct HalfSingle : IPackedVector<ushort>, IEquatable<HalfSingle> {
        private ushort packedValue;

        public HalfSingle(float single) {
            packedValue = HalfTypeHelper.Convert(single);
        }

        public ushort PackedValue {
            get { return packedValue; }
            set { packedValue = value; }
        }

        public float ToSingle() {
            return HalfTypeHelper.Convert(packedValue);
        }

        public Vector4 ToVector4() {
            return new Vector4(ToSingle(), 0f, 0f, 1f);
        }

        void IPackedVector.PackFromVector4(Vector4 vector) {
            packedValue = HalfTypeHelper.Convert(vector.X);
        }

        public static bool operator ==(HalfSingle a, HalfSingle b) { return a.packedValue == b.packedValue; }
        public static bool operator !=(HalfSingle a, HalfSingle b) { return a.packedValue != b.packedValue; }

        public bool Equals(HalfSingle other) {
            return packedValue == other.packedValue;
        }

        public override bool Equals(object obj) {
            return obj is HalfSingle && Equals((HalfSingle)obj);
        }

        public override int GetHashCode() {
            return packedValue.GetHashCode();
        }

        public override string ToString() {
            return ToSingle().ToString();
        }
    }

    public struct HalfVector2 : IPackedVector<uint>, IEquatable<HalfVector2> {
        private uint packedValue;

        public HalfVector2(float x, float y) {
            packedValue = Pack(x, y);
        }

        public HalfVector2(Vector2 vector) {
            packedValue = Pack(vector.X, vector.Y);
        }

        public uint PackedValue {
            get { return packedValue; }
            set { packedValue = value; }
        }

        public Vector2 ToVector2() {
            return new Vector2(HalfTypeHelper.Convert((ushort)packedValue), HalfTypeHelper.Convert((ushort)(packedValue >> 16)));
        }

        public Vector4 ToVector4() {
            Vector2 v = ToVector2();
            return new Vector4(v.X, v.Y, 0f, 1f);
        }

        void IPackedVector.PackFromVector4(Vector4 vector) {
            packedValue = Pack(vector.X, vector.Y);
        }

        private static uint Pack(float x, float y) {
            return HalfTypeHelper.Convert(x) | ((uint)HalfTypeHelper.Convert(y) << 16);
        }

        public static bool operator ==(HalfVector2 a, HalfVector2 b) { return a.packedValue == b.packedValue; }
        public static bool operator !=(HalfVector2 a, HalfVector2 b) { return a.packedValue != b.packedValue; }

        public bool Equals(HalfVector2 other) {
            return packedValue == other.packedValue;
        }

        public override bool Equals(object obj) {
            return obj is HalfVector2 && Equals((HalfVector2)obj);
        }

        public override int GetHashCode() {
            return packedValue.GetHashCode();
        }

        public override string ToString() {
            return ToVector2().ToString();
        }
    }

    public struct HalfVector4 : IPackedVector<ulong>, IEquatable<HalfVector4> {
        private ulong packedValue;

        public HalfVector4(float x, float y, float z, float w) {
            packedValue = Pack(x, y, z, w);
        }

        public HalfVector4(Vector4 vector) {
            packedValue = Pack(vector.X, vector.Y, vector.Z, vector.W);
        }

        public ulong PackedValue {
            get { return packedValue; }
            set { packedValue = value; }
        }

        public Vector4 ToVector4() {
            return new Vector4(
                HalfTypeHelper.Convert((ushort)packedValue),
                HalfTypeHelper.Convert((ushort)(packedValue >> 16)),
                HalfTypeHelper.Convert((ushort)(packedValue >> 32)),
                HalfTypeHelper.Convert((ushort)(packedValue >> 48)));
        }

        void IPackedVector.PackFromVector4(Vector4 vector) {
            packedValue = Pack(vector.X, vector.Y, vector.Z, vector.W);
        }

        private static ulong Pack(float x, float y, float z, float w) {
            return HalfTypeHelper.Convert(x)
                | ((ulong)HalfTypeHelper.Convert(y) << 16)
                | ((ulong)HalfTypeHelper.Convert(z) << 32)
                | ((ulong)HalfTypeHelper.Convert(w) << 48);
        }

        public static bool operator ==(HalfVector4 a, HalfVector4 b) { return a.packedValue == b.packedValue; }
        public static bool operator !=(HalfVector4 a, HalfVector4 b) { return a.packedValue != b.packedValue; }

        public bool Equals(HalfVector4 other) {
            return packedValue == other.packedValue;
        }

        public override bool Equals(object obj) {
            return obj is HalfVector4 && Equals((HalfVector4)obj);
        }

        public override int GetHashCode() {
            return packedValue.GetHashCode();
        }

        public override string ToString() {
            return ToVector4().ToString();
        }
    }
}
