// Stand-in for FNA's Microsoft.Xna.Framework.Graphics.PackedVector types: IPackedVector and Byte4,
// packing and unpacking for real.
using System;

namespace Microsoft.Xna.Framework.Graphics.PackedVector {
    /// <summary>
    /// Declares only PackFromVector4, while FNA's IPackedVector also declares ToVector4, so a
    /// caller holding this interface cannot unpack a value.
    /// </summary>
    public interface IPackedVector {
        void PackFromVector4(Vector4 vector);
    }

    /// <summary>
    /// Empty in this stub, while FNA's generic interface declares the PackedValue property.
    /// </summary>
    public interface IPackedVector<TPacked> : IPackedVector {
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
}
