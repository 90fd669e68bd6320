/*
 * Converts between XNA vector and matrix types and the Plukit.Base types, copying components one
 * to one and casting between float and double where the types differ. Two overloads unpack an XNA
 * Byte4 into float components. LimitLength3D clamps a homogeneous Vector4F.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Plukit.Base;

namespace Dornenor.Core
{
    public static class XnaVectorExtensions
    {
        public static Vector3F ToVector3F(this Vector3I vector)
        {
            return new Vector3F(vector.X, vector.Y, vector.Z);
        }

        public static Vector3F ToVector3F(this Vector3 vector)
        {
            return new Vector3F(vector.X, vector.Y, vector.Z);
        }

        /// <summary>
        /// Casting double to float rounds each component to the nearest float, so large or finely
        /// detailed coordinates lose precision.
        /// </summary>
        public static Vector3F ToVector3F(this Vector3D vector)
        {
            return new Vector3F((float)vector.X, (float)vector.Y, (float)vector.Z);
        }

        public static Vector3 ToVector3(this Vector3F vector)
        {
            return new Vector3(vector.X, vector.Y, vector.Z);
        }

        public static Vector2F ToVector2F(this Vector2I vector)
        {
            return new Vector2F(vector.X, vector.Y);
        }

        public static Vector2F ToVector2F(this Vector2D vector)
        {
            return new Vector2F((float)vector.X, (float)vector.Y);
        }

        public static Vector2F ToVector2F(this Vector2 vector)
        {
            return new Vector2F(vector.X, vector.Y);
        }

        public static Vector2 ToVector2(this Vector2F vector)
        {
            return new Vector2(vector.X, vector.Y);
        }

        /// <summary>
        /// Widening float to double is exact, so converting to Vector2D and back returns the same
        /// values.
        /// </summary>
        public static Vector2D ToVector2D(this Vector2F vector)
        {
            return new Vector2D((double)vector.X, (double)vector.Y);
        }

        public static Vector4 ToVector4(this Vector4F vector)
        {
            return new Vector4(vector.X, vector.Y, vector. Z, vector.W);
        }

        public static Vector4F ToVector4F(this Vector4 vector)
        {
            return new Vector4F
            {
                X = vector.X,
                Y = vector.Y,
                Z = vector.Z,
                W = vector.W,
            };
        }

        /// <summary>
        /// Each byte of the packed value becomes one component, lowest byte in X, kept in 0 to 255
        /// rather than scaled to 0..1. For example, 0x04030201 gives X=1, Y=2, Z=3, W=4.
        /// </summary>
        public static Vector4F ToVector4F(this Byte4 vector)
        {
            var raw = vector.PackedValue;
            return new Vector4F
            {
                X = raw & 0x000000FF,
                Y = (raw >> 8) & 0x000000FF,
                Z = (raw >> 16) & 0x000000FF,
                W = (raw >> 24) & 0x000000FF,
            };
        }

        /// <summary>
        /// Same unpacking as the Vector4F overload, with the top byte, which would be W, ignored.
        /// </summary>
        public static Vector3F ToVector3F(this Byte4 vector)
        {
            var raw = vector.PackedValue;
            return new Vector3F
            {
                X = raw & 0x000000FF,
                Y = (raw >> 8) & 0x000000FF,
                Z = (raw >> 16) & 0x000000FF,
            };
        }

        /// <summary>
        /// Divides X, Y and Z by W to get a 3D point, shortens it to at most length while keeping
        /// its direction, and returns it with W set to 1. For example, (2, 0, 0, 2) with length 0.5
        /// gives (1, 0, 0) of length 1, scaled to (0.5, 0, 0, 1).
        /// </summary>
        public static Vector4F LimitLength3D(this Vector4F self, float length)
        {
            // W must be non-zero; zero makes the float division yield infinities or NaN.
            var result = new Vector3F(self.X / self.W, self.Y / self.W, self.Z / self.W);
            var v = result.Length();
            // A point that is already short enough is returned as it is, with W = 1, and the
            // normalise step is skipped.
            if (v <= length)
                return new Vector4F(result.X, result.Y, result.Z, 1);
            result.Normalize();
            result *= length;
            return new Vector4F(result.X, result.Y, result.Z, 1);
        }

        /// <summary>
        /// Copies all sixteen elements by name, so the layout stays the same on both sides.
        /// </summary>
        public static Matrix4F ToMatrix4F(this Matrix matrix)
        {
            return new Matrix4F
            {
                M11 = matrix.M11,
                M12 = matrix.M12,
                M13 = matrix.M13,
                M14 = matrix.M14,
                M21 = matrix.M21,
                M22 = matrix.M22,
                M23 = matrix.M23,
                M24 = matrix.M24,
                M31 = matrix.M31,
                M32 = matrix.M32,
                M33 = matrix.M33,
                M34 = matrix.M34,
                M41 = matrix.M41,
                M42 = matrix.M42,
                M43 = matrix.M43,
                M44 = matrix.M44,
            };
        }


        /// <summary>
        /// Inverse of ToMatrix4F, copying the same sixteen elements back.
        /// </summary>
        public static Matrix ToMatrix(this Matrix4F matrix)
        {
            return new Matrix
            {
                M11 = matrix.M11,
                M12 = matrix.M12,
                M13 = matrix.M13,
                M14 = matrix.M14,
                M21 = matrix.M21,
                M22 = matrix.M22,
                M23 = matrix.M23,
                M24 = matrix.M24,
                M31 = matrix.M31,
                M32 = matrix.M32,
                M33 = matrix.M33,
                M34 = matrix.M34,
                M41 = matrix.M41,
                M42 = matrix.M42,
                M43 = matrix.M43,
                M44 = matrix.M44,
            };
        }
    }
}
