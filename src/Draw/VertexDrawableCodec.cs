/*
 * Packs terrain vertices, taken four at a time as quads, into a byte stream and unpacks them
 * again. Encode writes a version byte and the vertex count, then runs of per-quad bytes: four flag
 * runs, one alpha/axis byte, vertex 0's X, Y and Z, and two in-plane deltas to vertex 2. Colour,
 * lighting and emissive data follow through WriteColors. Decode dispatches on the version byte,
 * and DecodeV2 reads the same runs back in the same order. It rebuilds the two unstored corners
 * from the axis byte and the signs of the deltas. DecodeV1 reuses DecodeV2 and then reorders the
 * corners of some quads.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Plukit.Base;

namespace Dornenor.Draw
{
    /*
     * Encodes and decodes terrain vertex data into a compact byte stream.
     *
     * Vertex data is always structured in quadrilaterals, so positions are stored for the
     * leading corner of each quad together with byte deltas to the opposite corner.
     *
     * Per-quad flags record whether the colour, lighting and emissive values are uniform
     * across the quad and whether the quad has no emissive colour at all.
     */

    internal static partial class VertexDrawableCodec
    {
        /// <summary>
        /// Written as the first byte of every encoded stream; Decode also accepts 1.
        /// </summary>
        private const byte   CurrentVersion = 2;
        /// <summary>
        /// One version byte, then the vertex count as a native int written and read unaligned
        /// through a pointer at offset 1.
        /// </summary>
        private const int    HEADER_SIZE = 1 + sizeof(int);
        /// <summary>
        /// Keeps the low three bytes of a packed value and drops the top byte, so the emissive
        /// flags compare only the channels stored for emissive.
        /// </summary>
        private const uint   RGB_MASK = 0x00FFFFFF;
        
        /// <summary>
        /// Bit shifts of the X, Y and Z bytes inside Byte4.PackedValue; they match the position
        /// byte offsets 0, 1 and 2.
        /// </summary>
        private const int SHIFT_X = 0;
        private const int SHIFT_Y = 8;
        private const int SHIFT_Z = 16;

        // byte offsets of the fields within a VoxelVertex

        private const int POSITION_X = (0);
        private const int POSITION_Y = (1);
        private const int POSITION_Z = (2);
        private const int POSITION_W = (3);
        
        /// <summary>
        /// Color.A (offset 7) carries the quad's Axis, and WritePositionDeltas, ReadPositions and
        /// DecodeV1 read it that way.
        /// </summary>
        private const int COLOR_R = (4 + 0);
        private const int COLOR_G = (4 + 1);
        private const int COLOR_B = (4 + 2);
        private const int COLOR_A = (4 + 3);
        
        private const int LIGHTING_R = (8 + 0);
        private const int LIGHTING_G = (8 + 1);
        private const int LIGHTING_B = (8 + 2);
        private const int LIGHTING_A = (8 + 3);
        
        /// <summary>
        /// Emissive alpha is never stored; DecodeV2 sets it to 255 on every vertex.
        /// </summary>
        private const int EMISSIVE_R = (12 + 0);
        private const int EMISSIVE_G = (12 + 1);
        private const int EMISSIVE_B = (12 + 2);
        private const int EMISSIVE_A = (12 + 3);

        /// <summary>
        /// Throws unless vertexCount is a multiple of 4. encodedBytes can be longer than the data,
        /// so only the first encodedLength bytes belong to the stream.
        /// </summary>
        public static unsafe void Encode(VoxelVertex[] vertices, int vertexCount, out byte[] encodedBytes, out int encodedLength)
        {
            if (vertexCount % 4 != 0)
            {
                throw new Exception("Expected vertex count to be a multiple of 4");
            }

            encodedLength = 0;

            var quadCount = vertexCount / 4;
            // Buffer bound: header, five per-quad bytes (four flags plus alpha) and room for a raw
            // copy of every vertex.
            var maxBytes = HEADER_SIZE + (quadCount * 5) + (vertexCount * sizeof(VoxelVertex));
            encodedBytes = Allocator.ByteAllocator.AllocateDirty(maxBytes);

            encodedBytes[0] = CurrentVersion;
            fixed (byte* pHeader = encodedBytes)
            {
                *((int*)(pHeader + 1)) = vertexCount;
            }

            fixed (byte* pEncodedBytes = encodedBytes)
            {
                fixed (void* pVerticesV = vertices)
                {
                    var pVertices = (byte*)pVerticesV;

                    var pDst = pEncodedBytes + HEADER_SIZE;
                    // Each run is quadCount bytes, laid back to back: lighting flags, emissive
                    // flags, colour flags, no-emissive flags, alpha. DecodeV2 derives the same
                    // offsets, so this order must not change.
                    var pPackedQuadLightingFlags = pDst;

                    for (var i = 0; i < quadCount; ++i)
                    {
                        var idx = i * 4;
                        // Set to 1 when all four corners of the quad have identical Lighting,
                        // otherwise 0.
                        byte isQuadSingleLighting = 0;
                        var quadLighting = vertices[idx].Lighting;
                        if (quadLighting == vertices[idx + 1].Lighting &&
                            quadLighting == vertices[idx + 2].Lighting &&
                            quadLighting == vertices[idx + 3].Lighting)
                        {
                            isQuadSingleLighting = 1;
                        }
                        *pDst++ = isQuadSingleLighting;
                    }

                    var pPackedQuadEmissiveFlags = pDst;
                    for (var i = 0; i < quadCount; ++i)
                    {
                        var idx = i * 4;
                        byte isQuadSingleEmissive = 0;
                        // Only the masked RGB bytes are compared, so corners that differ in
                        // emissive alpha alone still count as uniform.
                        var quadEmissive = vertices[idx].Emissive.PackedValue & RGB_MASK;
                        if (quadEmissive == (vertices[idx + 1].Emissive.PackedValue & RGB_MASK) &&
                            quadEmissive == (vertices[idx + 2].Emissive.PackedValue & RGB_MASK) &&
                            quadEmissive == (vertices[idx + 3].Emissive.PackedValue & RGB_MASK))
                        {
                            isQuadSingleEmissive = 1;
                        }
                        *pDst++ = isQuadSingleEmissive;
                    }

                    var pPackedQuadColorFlags = pDst;
                    for (var i = 0; i < quadCount; ++i)
                    {
                        var idx = i * 4;
                        byte isQuadSingleColor = 0;
                        // Unlike emissive, the whole Color is compared here, alpha included.
                        var quadColor = vertices[idx].Color;
                        if (quadColor == vertices[idx + 1].Color &&
                            quadColor == vertices[idx + 2].Color &&
                            quadColor == vertices[idx + 3].Color)
                        {
                            isQuadSingleColor = 1;
                        }
                        *pDst++ = isQuadSingleColor;
                    }

                    var pPackedQuadNoEmissive = pDst;
                    for (var i = 0; i < quadCount; ++i)
                    {
                        var idx = i * 4;
                        byte isQuadNoEmissive = 0;
                        // Set only when all four corners equal RootedColor.Black; this run goes to
                        // the emissive WriteColors call as its extra flag run.
                        if (vertices[idx].Emissive == RootedColor.Black &&
                            vertices[idx + 1].Emissive == RootedColor.Black &&
                            vertices[idx + 2].Emissive == RootedColor.Black &&
                            vertices[idx + 3].Emissive == RootedColor.Black)
                        {
                            isQuadNoEmissive = 1;
                        }
                        *pDst++ = isQuadNoEmissive;
                    }

                    // Offset 7 is Color.A of vertex 0, and the stride visits one vertex per quad.
                    // The other three corners' alpha is dropped, and DecodeV2 copies this byte to
                    // all four.
                    var pSrcAlpha = pVertices + 7;
                    for (var i = 0; i < quadCount; ++i)
                    {
                        *pDst++ = *pSrcAlpha;
                        pSrcAlpha+= 4 * sizeof(VoxelVertex);
                    }

                    WritePositions(ref pDst, pVertices, vertices, quadCount);

                    // Colour stores R to B because alpha is already written, lighting stores R to
                    // A, and emissive stores R to B with the no-emissive run. DecodeV2 reads them
                    // in this same order.
                    WriteColors(ref pDst, pVertices, COLOR_R, COLOR_B, quadCount, pPackedQuadColorFlags, null);
                    WriteColors(ref pDst, pVertices, LIGHTING_R, LIGHTING_A, quadCount, pPackedQuadLightingFlags, null);
                    WriteColors(ref pDst, pVertices, EMISSIVE_R, EMISSIVE_B, quadCount, pPackedQuadEmissiveFlags, pPackedQuadNoEmissive);

                    // Exact number of bytes written, counted from the start of the buffer
                    // including the header.
                    encodedLength = (int)(pDst - pEncodedBytes);
                }
            }
        }

        /// <summary>
        /// Writes 5 * nQuads bytes: the three coordinate runs and then two delta runs, each one
        /// byte per quad.
        /// </summary>
        private static unsafe void WritePositions(ref byte* pDst, byte* pVertices, VoxelVertex[] vertices, int nQuads)
        {
            // Position.W is not stored.
            // store all Position.X's then all Position.Y's then all Position.Z's in consecutive runs.

            for (int i = 0; i <= POSITION_Z; ++i)
            {
                // Offset i selects the X, Y or Z byte, and the stride skips vertices 1 to 3 of
                // each quad.
                var pSrc = pVertices + i;
                for (var j = 0; j < nQuads; ++j)
                {
                    *pDst++ = *pSrc;
                    pSrc += 4 * sizeof(VoxelVertex);
                }
            }

            // Store 8-bit deltas to the opposite corner for the two components in the plane of each quad.

            WritePositionDeltas(ref pDst, vertices, nQuads, SHIFT_Z, 0, SHIFT_Y);
            // The call above stores Z for X-facing quads, X for Y-facing quads and Y for Z-facing
            // quads, and this call stores Y, Z and X respectively. ReadPositions adds the first
            // run to those same components.
            WritePositionDeltas(ref pDst, vertices, nQuads, SHIFT_Y, SHIFT_Z, 0);
        }

        /// <summary>
        /// For each quad, picks the in-plane component that the stored axis selects and writes the
        /// wrapping delta from vertex 0 to vertex 2. Any other axis value throws.
        /// </summary>
        private static unsafe void WritePositionDeltas(ref byte* pDst, VoxelVertex[] vertices, int nQuads,
            int xAxisComponent, int yAxisComponent, int zAxisComponent)
        {
            for (var q = 0; q < nQuads; ++q)
            {
                var vertexIndex = q * 4;
                var vertexA = vertices[vertexIndex];
                var vertexC = vertices[vertexIndex + 2];
                // The top byte of Color.PackedValue is Color.A, the per-quad alpha byte.
                var axis = (Axis)(vertices[vertexIndex].Color.PackedValue >> 24);

                byte packedDelta = 0;

                if (axis == Axis.NegativeX || axis == Axis.PositiveX)
                {
                    // X axis is constant, delta on the YZ plane
                    packedDelta = GetDelta(vertexA.Position, vertexC.Position, xAxisComponent);
                }
                else if (axis == Axis.NegativeY || axis == Axis.PositiveY)
                {
                    // Y axis is constant, delta on the XZ plane
                    packedDelta = GetDelta(vertexA.Position, vertexC.Position, yAxisComponent);
                }
                else if (axis == Axis.NegativeZ || axis == Axis.PositiveZ)
                {
                    // Z axis is constant, delta on the XY plane
                    packedDelta = GetDelta(vertexA.Position, vertexC.Position, zAxisComponent);
                }
                else
                {
                    throw new Exception("VoxelVertex.Color.A is not a valid axis");
                }

                // Store the packed byte
                *pDst++ = packedDelta;
            }
        }

        /// <summary>
        /// Subtracts in byte arithmetic, so the result wraps modulo 256. A component of 250 in posA
        /// and 4 in posB gives (byte)(4 - 250) = 10, and adding 10 to 250 as a byte gives 4 back.
        /// </summary>
        private static byte GetDelta(Byte4 posA, Byte4 posB, int componentShift)
        {
            var a = (byte)((posA.PackedValue >> componentShift) & 0xFF);
            var b = (byte)((posB.PackedValue >> componentShift) & 0xFF);
            return (byte)(b - a);
        }

        /// <summary>
        /// Any version byte other than 1 or 2 throws.
        /// </summary>
        public static void Decode(byte[] encodedBytes, out VoxelVertex[] vertices, out int vertexCount)
        {
            switch (encodedBytes[0])
            {
                case CurrentVersion:
                    DecodeV2(encodedBytes, out vertices, out vertexCount);
                    break;

                case 1:
                    DecodeV1(encodedBytes, out vertices, out vertexCount);
                    break;

                default:
                    throw new Exception("Unrecognized version in VertexDrawable stream");
            }
        }

        /// <summary>
        /// Validates the header and count, then fills the new array in Encode's order: alpha,
        /// positions, colour, lighting, emissive, and finally emissive alpha.
        /// </summary>
        private static unsafe void DecodeV2(byte[] encodedBytes, out VoxelVertex[] vertices, out int vertexCount)
        {
            vertexCount = 0;
            if (encodedBytes.Length < HEADER_SIZE)
            {
                throw new Exception("VertexDrawable stream is too short");
            }
            fixed (byte* pHeader = encodedBytes)
            {
                vertexCount = *((int*)(pHeader + 1));
            }

            // A negative count, or one not divisible by 4, cannot come from Encode and is rejected
            // before anything is allocated.
            if (vertexCount < 0 || vertexCount % 4 != 0)
            {
                throw new Exception("Invalid vertex count in VertexDrawable stream");
            }

            // The length check below uses long arithmetic so that quadCount * 10 cannot overflow
            // int for counts near int.MaxValue.
            var quadCount = vertexCount / 4;

            // per-quad flags and alpha/axis (5 bytes) plus positions and deltas (5 bytes)
            if ((long)encodedBytes.Length < HEADER_SIZE + (long)quadCount * 10)
            {
                throw new Exception("VertexDrawable stream is too short for its vertex count");
            }

            vertices = Allocator.VoxelVertexAllocator.AllocateDirty(vertexCount);

            fixed (byte* pEncodedBytes = encodedBytes)
            {
                fixed (void* pVerticesV = vertices)
                {
                    var pVertices = (byte*)pVerticesV;

                    var pPackedQuadLightingFlags = pEncodedBytes + HEADER_SIZE;
                    var pPackedQuadEmissiveFlags = pPackedQuadLightingFlags + quadCount;
                    var pPackedQuadColorFlags = pPackedQuadLightingFlags + quadCount * 2;
                    var pPackedQuadNoEmissive = pPackedQuadLightingFlags + quadCount * 3;
                    // pSrc starts at the alpha run and moves forward through each later section as
                    // it is consumed.
                    var pPackedQuadAlpha_Axis = pPackedQuadLightingFlags + quadCount * 4;

                    var pSrc = pPackedQuadAlpha_Axis;

                    var pDstAlpha = pVertices + COLOR_A;

                    for (var quad = 0; quad < quadCount; ++quad)
                    {
                        // Each quad's single alpha byte is copied into Color.A of all four of its
                        // vertices.
                        var alpha = *pSrc++;
                        for (var vertexIndex = 0; vertexIndex < 4; ++vertexIndex)
                        {
                            *pDstAlpha = alpha;
                            pDstAlpha += sizeof(VoxelVertex);
                        }
                    }

                    // pSrc now sits just past the alpha run. The alpha run is passed again because
                    // it also holds each quad's axis.
                    ReadPositions(pVertices, ref pSrc, pPackedQuadAlpha_Axis, quadCount);

                    ReadColors(pVertices, ref  pSrc, 
                               COLOR_R, COLOR_B, quadCount, pPackedQuadColorFlags, null, 0);
                    ReadColors(pVertices, ref pSrc,
                               LIGHTING_R, LIGHTING_A, quadCount, pPackedQuadLightingFlags, null, 0);
                    ReadColors(pVertices, ref pSrc,
                               EMISSIVE_R, EMISSIVE_B, quadCount, pPackedQuadEmissiveFlags, pPackedQuadNoEmissive, 0);

                    // Every vertex gets emissive alpha 255 because it is not in the stream.
                    var pZero = pVertices + EMISSIVE_A;
                    for (var i = 0; i < vertexCount; ++i)
                    {
                        *pZero = 255;
                        pZero += sizeof(VoxelVertex);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the five runs through parallel cursors and first moves pSrc past all of them, so
        /// the caller continues at the colour data. Vertex 0 is written as stored, vertex 2 with
        /// both deltas added, and vertices 1 and 3 each move along one in-plane component only.
        /// Position.W is always written as 0.
        /// </summary>
        private static unsafe void ReadPositions(byte* pVertices, ref byte* pSrc, byte* pAlpha_Axis, int nQuads)
        {
            var pPosX = pSrc + (0);
            var pPosY = pSrc + (1 * nQuads);
            var pPosZ = pSrc + (2 * nQuads);
            var pPosXZ = pSrc + (3 * nQuads);
            var pPosYZ = pSrc + (4 * nQuads);

            pSrc = pSrc + (5 * nQuads);

            var pDst = pVertices;
            var pDstPad = sizeof(VoxelVertex) - 4;  // bytes from the end of Position to the next vertex

            for (var s = 0; s < nQuads; ++s)
            {
                var posX = *pPosX++;
                var posY = *pPosY++;
                var posZ = *pPosZ++;
                var deltaXZ = *pPosXZ++;
                var deltaYZ = *pPosYZ++;

                // (Position.XYZW) of the leading corner

                *pDst++ = posX;
                *pDst++ = posY;
                *pDst++ = posZ;
                *pDst++ = 0;
                pDst += pDstPad;

                byte primaryDelta;
                byte secondaryDelta;
                byte xzFixedPointOnDelta;
                byte sameDelta;

                // The axis byte is the same byte as Color.A; any value outside the six axes
                // throws.
                var eAxis = (Axis)pAlpha_Axis[s];
                if ((eAxis != Axis.NegativeX) && (eAxis != Axis.PositiveX) &&
                    (eAxis != Axis.NegativeY) && (eAxis != Axis.PositiveY) &&
                    (eAxis != Axis.NegativeZ) && (eAxis != Axis.PositiveZ))
                {
                    throw new Exception("VoxelVertex.Color.A is not a valid axis");
                }

                var isNegativeAxis = (eAxis == Axis.NegativeX) || (eAxis == Axis.NegativeY) || (eAxis == Axis.NegativeZ);

                bool xzSign;
                if ((eAxis == Axis.NegativeX) || (eAxis == Axis.PositiveX))
                {
                    // xzSign is true when both real in-plane differences from vertex 0 to vertex 2
                    // are positive, or when neither is. For example, posZ 10 with deltaXZ 1 and
                    // posY 10 with deltaYZ 1 give true.
                    xzSign = (SignedDelta(posZ, deltaXZ) > 0) == (SignedDelta(posY, deltaYZ) > 0);
                }
                else if ((eAxis == Axis.NegativeY) || (eAxis == Axis.PositiveY))
                {
                    xzSign = (SignedDelta(posX, deltaXZ) > 0) == (SignedDelta(posZ, deltaYZ) > 0);
                }
                else
                {
                    xzSign = (SignedDelta(posY, deltaXZ) > 0) == (SignedDelta(posX, deltaYZ) > 0);
                }

                // Giving the single deltas to different corners swaps vertices 1 and 3 and so
                // reverses the quad's winding. For PositiveX with both differences positive, the
                // else branch runs: vertex 1 moves along Y and vertex 3 along Z.
                if (isNegativeAxis == xzSign)
                {
                    primaryDelta = deltaXZ;
                    xzFixedPointOnDelta = 0;
                    secondaryDelta = 0;
                    sameDelta = deltaYZ;
                }
                else
                {
                    primaryDelta = 0;
                    xzFixedPointOnDelta = deltaYZ;
                    secondaryDelta = deltaXZ;
                    sameDelta = 0;
                }

                // Remaining three corners of the quad, the opposite corner in the middle.
                
                if ((eAxis == Axis.NegativeX) || (eAxis == Axis.PositiveX))
                {
                    *pDst++ = posX;
                    *pDst++ = (byte)(posY + (xzFixedPointOnDelta));
                    *pDst++ = (byte)(posZ + (primaryDelta));
                    *pDst++ = 0;
                    pDst += pDstPad;

                    *pDst++ = posX;
                    *pDst++ = (byte)(posY + deltaYZ);
                    *pDst++ = (byte)(posZ + deltaXZ);
                    *pDst++ = 0;
                    pDst += pDstPad;

                    *pDst++ = posX;
                    *pDst++ = (byte)(posY + (sameDelta));
                    *pDst++ = (byte)(posZ + (secondaryDelta));
                    *pDst++ = 0;
                    pDst += pDstPad;
                }
                else if ((eAxis == Axis.NegativeY) || (eAxis == Axis.PositiveY))
                {
                    *pDst++ = (byte)(posX + (primaryDelta));
                    *pDst++ = posY;
                    *pDst++ = (byte)(posZ + (xzFixedPointOnDelta));
                    *pDst++ = 0;
                    pDst += pDstPad;

                    *pDst++ = (byte)(posX + deltaXZ);
                    *pDst++ = posY;
                    *pDst++ = (byte)(posZ + deltaYZ);
                    *pDst++ = 0;
                    pDst += pDstPad;

                    *pDst++ = (byte)(posX + (secondaryDelta));
                    *pDst++ = posY;
                    *pDst++ = (byte)(posZ + (sameDelta));
                    *pDst++ = 0;
                    pDst += pDstPad;
                }
                else if ((eAxis == Axis.NegativeZ) || (eAxis == Axis.PositiveZ))
                {
                    *pDst++ = (byte)(posX + (xzFixedPointOnDelta));
                    *pDst++ = (byte)(posY + (primaryDelta));
                    *pDst++ = posZ;
                    *pDst++ = 0;
                    pDst += pDstPad;

                    *pDst++ = (byte)(posX + deltaYZ);
                    *pDst++ = (byte)(posY + deltaXZ);
                    *pDst++ = posZ;
                    *pDst++ = 0;
                    pDst += pDstPad;

                    *pDst++ = (byte)(posX + (sameDelta));
                    *pDst++ = (byte)(posY + (secondaryDelta));
                    *pDst++ = posZ;
                    *pDst++ = 0;
                    pDst += pDstPad;
                }
            }
        }

        /// <summary>
        /// Returns the real signed change of a coordinate once the wrapping delta is applied, in
        /// -255..255. Start 250 with delta 10 lands on byte 4, giving -246, so the corner lies
        /// below the start.
        /// </summary>
        private static int SignedDelta(byte startValue, byte wrapDelta)
        {
            return (((byte)(startValue + wrapDelta)) - startValue);
        }

        /// <summary>
        /// DecodeV2 does not check the version byte, so a version 1 stream is read with the same
        /// layout. Afterwards, only quads stored as PositiveZ or NegativeZ are checked against
        /// their geometry. Where the two disagree, vertices 1 and 3 are swapped, which reverses the
        /// winding.
        /// </summary>
        private static void DecodeV1(byte[] encodedBytes, out VoxelVertex[] vertices, out int vertexCount)
        {
            DecodeV2(encodedBytes, out vertices, out vertexCount);

            var quadCount = vertexCount / 4;
            for (var i = 0; i < quadCount; ++i)
            {
                var a = (i * 4);
                // Color.A holds the axis byte that DecodeV2's alpha loop wrote.
                Axis vertexAxis = (Axis)vertices[a].Color.A;

                // Swap the second and fourth corners when the winding does not match the stored axis.

                if (vertexAxis == Axis.PositiveZ || vertexAxis == Axis.NegativeZ)
                {
                    var quadAxis = GetAxis(vertices[a], vertices[a + 1], vertices[a + 2], vertices[a + 3]);
                    if (quadAxis != vertexAxis)
                    {
                        var temp = vertices[a + 1];
                        vertices[a + 1] = vertices[a + 3];
                        vertices[a + 3] = temp;
                    }
                }
            }
        }

        /// <summary>
        /// Rotates the four corners, keeping their cyclic order, until A has no component greater
        /// than any other corner's. It then takes the major directions between A and its neighbours
        /// B and D and returns the facing direction Vector3I.PerpendicularFacingDirection gives for
        /// that pair.
        /// </summary>
        private static Axis GetAxis(VoxelVertex a, VoxelVertex b, VoxelVertex c, VoxelVertex d)
        {
            var cornerA = new Corner(a);
            var cornerB = new Corner(b);
            var cornerC = new Corner(c);
            var cornerD = new Corner(d);

            while (cornerA.Position.AnyFactorGreaterThan(cornerB.Position) ||
                cornerA.Position.AnyFactorGreaterThan(cornerC.Position) ||
                cornerA.Position.AnyFactorGreaterThan(cornerD.Position))
            {
                var cornerTemp = cornerA;
                cornerA = cornerB;
                cornerB = cornerC;
                cornerC = cornerD;
                cornerD = cornerTemp;
            }

            var vecAB = Vector3I.NormalizedDelta(cornerB.Position, cornerA.Position);
            var vecAC = Vector3I.NormalizedDelta(cornerD.Position, cornerA.Position);

            var axisAB = vecAB.MajorFacingDirection();
            var axisAC = vecAC.MajorFacingDirection();

            return Vector3I.PerpendicularFacingDirection(axisAB, axisAC);
        }
    }
}
