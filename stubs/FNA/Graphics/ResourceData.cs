// Part of the stand-in for FNA's Microsoft.Xna.Framework.Graphics: the byte store behind buffers
// and textures, so that what SetData puts in, GetData gives back.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics {
    /// <summary>
    /// Sizes and copies the bytes that buffers and textures keep. It gives format and vertex
    /// element sizes, mip counts and per-level byte counts. Block formats round up to whole 4x4
    /// blocks, so a 5x5 Dxt1 level takes 2*2*8 = 32 bytes. The copies pin the source and check both
    /// ranges before any byte moves, so a bad range throws and leaves the store unchanged.
    /// </summary>
    internal static class ResourceData {
        public static int SizeOf<T>() where T : struct {
            return Marshal.SizeOf(typeof(T));
        }

        public static void CheckRange<T>(T[] data, int startIndex, int elementCount) {
            if (data == null) {
                throw new ArgumentNullException("data");
            }
            if (startIndex < 0 || elementCount < 0 || startIndex + elementCount > data.Length) {
                throw new ArgumentOutOfRangeException("elementCount", "The array is not the correct size for the amount of data requested.");
            }
        }

        /// <summary>Copies elementCount elements of data, from startIndex on, into store at byteOffset.</summary>
        public static void CopyIn<T>(byte[] store, int byteOffset, T[] data, int startIndex, int elementCount) where T : struct {
            CheckRange(data, startIndex, elementCount);
            int size = SizeOf<T>();
            int length = elementCount * size;
            CheckStore(store, byteOffset, length);
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try {
                IntPtr source = IntPtr.Add(handle.AddrOfPinnedObject(), startIndex * size);
                Marshal.Copy(source, store, byteOffset, length);
            } finally {
                handle.Free();
            }
        }

        public static void CopyIn(byte[] store, int byteOffset, IntPtr data, int length) {
            if (data == IntPtr.Zero && length > 0) {
                throw new ArgumentNullException("data");
            }
            CheckStore(store, byteOffset, length);
            if (length > 0) {
                Marshal.Copy(data, store, byteOffset, length);
            }
        }

        private static void CheckStore(byte[] store, int byteOffset, int length) {
            if (byteOffset < 0 || length < 0 || byteOffset + length > store.Length) {
                throw new ArgumentOutOfRangeException("length", "The data does not fit the resource (offset " + byteOffset + ", length " + length + ", size " + store.Length + ").");
            }
        }

        /// <summary>Bytes per pixel, or per 4x4 block for the compressed formats.</summary>
        public static int FormatSize(SurfaceFormat format) {
            switch (format) {
                case SurfaceFormat.Dxt1:
                    return 8;
                case SurfaceFormat.Dxt3:
                case SurfaceFormat.Dxt5:
                    return 16;
                case SurfaceFormat.Alpha8:
                    return 1;
                case SurfaceFormat.Bgr565:
                case SurfaceFormat.Bgra4444:
                case SurfaceFormat.Bgra5551:
                case SurfaceFormat.HalfSingle:
                case SurfaceFormat.NormalizedByte2:
                    return 2;
                case SurfaceFormat.Color:
                case SurfaceFormat.ColorBgraEXT:
                case SurfaceFormat.Single:
                case SurfaceFormat.Rg32:
                case SurfaceFormat.HalfVector2:
                case SurfaceFormat.NormalizedByte4:
                case SurfaceFormat.Rgba1010102:
                    return 4;
                case SurfaceFormat.HalfVector4:
                case SurfaceFormat.Rgba64:
                case SurfaceFormat.Vector2:
                case SurfaceFormat.HdrBlendable:
                    return 8;
                case SurfaceFormat.Vector4:
                    return 16;
                default:
                    throw new ArgumentException("Unknown SurfaceFormat " + format);
            }
        }

        public static bool IsBlockFormat(SurfaceFormat format) {
            return format == SurfaceFormat.Dxt1 || format == SurfaceFormat.Dxt3 || format == SurfaceFormat.Dxt5;
        }

        public static int LevelByteCount(SurfaceFormat format, int width, int height) {
            if (IsBlockFormat(format)) {
                return ((width + 3) / 4) * ((height + 3) / 4) * FormatSize(format);
            }
            return width * height * FormatSize(format);
        }

        public static int CalculateMipLevels(int width, int height) {
            int levels = 1;
            int size = Math.Max(width, height);
            while (size > 1) {
                size /= 2;
                levels++;
            }
            return levels;
        }

        public static int VertexElementSize(VertexElementFormat format) {
            switch (format) {
                case VertexElementFormat.Single:
                case VertexElementFormat.Color:
                case VertexElementFormat.Byte4:
                case VertexElementFormat.Short2:
                case VertexElementFormat.NormalizedShort2:
                case VertexElementFormat.HalfVector2:
                    return 4;
                case VertexElementFormat.Vector2:
                case VertexElementFormat.Short4:
                case VertexElementFormat.NormalizedShort4:
                case VertexElementFormat.HalfVector4:
                    return 8;
                case VertexElementFormat.Vector3:
                    return 12;
                case VertexElementFormat.Vector4:
                    return 16;
                default:
                    throw new ArgumentException("Unknown VertexElementFormat " + format);
            }
        }
    }
}
