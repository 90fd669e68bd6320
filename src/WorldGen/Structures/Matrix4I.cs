using Plukit.Base;

namespace Dornenor.WorldGen.Structures {
    /// <summary>
    /// Integer 4x4 transform for placing structure templates on the tile grid: quarter turns,
    /// mirrors and a translation. Vectors are rows multiplied on the left (v * M), so the
    /// translation sits in the fourth row.
    /// </summary>
    public struct Matrix4I {
        public int M11, M12, M13, M14;
        public int M21, M22, M23, M24;
        public int M31, M32, M33, M34;
        public int M41, M42, M43, M44;

        public static Matrix4I Identity() {
            return new Matrix4I { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };
        }

        /// <summary>
        /// This transform followed by a move by translation (its W is added to M44 and is zero
        /// for a plain move).
        /// </summary>
        public Matrix4I Translate(Vector4I translation) {
            var result = this;
            result.M41 += translation.X;
            result.M42 += translation.Y;
            result.M43 += translation.Z;
            result.M44 += translation.W;
            return result;
        }

        /// <summary>Transforms a tile position, taken as a point (W = 1).</summary>
        public Vector3I ApplyW1(Vector3I v) {
            return new Vector3I(
                v.X * M11 + v.Y * M21 + v.Z * M31 + M41,
                v.X * M12 + v.Y * M22 + v.Z * M32 + M42,
                v.X * M13 + v.Y * M23 + v.Z * M33 + M43);
        }
    }
}
