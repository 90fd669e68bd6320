namespace Dornenor.Draw
{
    internal static partial class VertexDrawableCodec
    {
        /// <summary>
        /// Writes the colour bytes firstByte..lastByte (offsets within a VoxelVertex) as one run
        /// per byte: per quad nothing when its no-emissive flag is set, one byte when its uniform
        /// flag is set, else four bytes, one per vertex. ReadColors reads them back in this order.
        /// </summary>
        private static unsafe void WriteColors(ref byte* pDst, byte* pVertices, int firstByte, int lastByte, int nQuads, byte* pUniformFlags, byte* pNoValueFlags)
        {
            for (var component = firstByte; component <= lastByte; ++component)
            {
                var pSrc = pVertices + component;
                for (var q = 0; q < nQuads; ++q)
                {
                    var pQuad = pSrc + q * 4 * sizeof(VoxelVertex);
                    if (pNoValueFlags != null && pNoValueFlags[q] != 0)
                    {
                        continue;
                    }
                    if (pUniformFlags[q] != 0)
                    {
                        *pDst++ = *pQuad;
                        continue;
                    }
                    *pDst++ = pQuad[0];
                    *pDst++ = pQuad[sizeof(VoxelVertex)];
                    *pDst++ = pQuad[2 * sizeof(VoxelVertex)];
                    *pDst++ = pQuad[3 * sizeof(VoxelVertex)];
                }
            }
        }

        /// <summary>
        /// Reverse of WriteColors: a quad flagged as having no value gets noValue in every
        /// vertex, a uniform quad gets its one byte four times.
        /// </summary>
        private static unsafe void ReadColors(byte* pVertices, ref byte* pSrc, int firstByte, int lastByte, int nQuads, byte* pUniformFlags, byte* pNoValueFlags, byte noValue)
        {
            for (var component = firstByte; component <= lastByte; ++component)
            {
                var pDst = pVertices + component;
                for (var q = 0; q < nQuads; ++q)
                {
                    var pQuad = pDst + q * 4 * sizeof(VoxelVertex);
                    byte a, b, c, d;
                    if (pNoValueFlags != null && pNoValueFlags[q] != 0)
                    {
                        a = b = c = d = noValue;
                    }
                    else if (pUniformFlags[q] != 0)
                    {
                        a = b = c = d = *pSrc++;
                    }
                    else
                    {
                        a = *pSrc++;
                        b = *pSrc++;
                        c = *pSrc++;
                        d = *pSrc++;
                    }
                    pQuad[0] = a;
                    pQuad[sizeof(VoxelVertex)] = b;
                    pQuad[2 * sizeof(VoxelVertex)] = c;
                    pQuad[3 * sizeof(VoxelVertex)] = d;
                }
            }
        }
    }
}
