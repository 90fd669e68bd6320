using System;

namespace Dornenor.Tiles
{
    public sealed partial class ChunkTraceRecorder
    {
        private static partial class UnsafeNativeMethods
        {
            /// <summary>
            /// Copies byteCount bytes from element srcIndex of the source array (srcLength
            /// elements of srcElementSize bytes) to element dstIndex of the destination array
            /// (dstLength elements of dstElementSize bytes). Throws rather than read or write past
            /// either array.
            /// </summary>
            public static unsafe void Copy(void* src, int srcIndex, int srcLength, int srcElementSize, void* dst, int dstIndex, int dstLength, int dstElementSize, int byteCount)
            {
                if (byteCount < 0) throw new ArgumentOutOfRangeException("byteCount");
                long srcOffset = (long)srcIndex * srcElementSize;
                long dstOffset = (long)dstIndex * dstElementSize;
                long srcBytes = (long)srcLength * srcElementSize;
                long dstBytes = (long)dstLength * dstElementSize;
                if (srcIndex < 0 || srcOffset + byteCount > srcBytes) throw new ArgumentOutOfRangeException("srcIndex");
                if (dstIndex < 0 || dstOffset + byteCount > dstBytes) throw new ArgumentOutOfRangeException("dstIndex");
                Buffer.MemoryCopy((byte*)src + srcOffset, (byte*)dst + dstOffset, dstBytes - dstOffset, byteCount);
            }
        }
    }
}
