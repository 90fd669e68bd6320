/*
 * Works on voxel vertices that carry a face index in the top byte of their packed colour. Filter
 * compacts a drawable so it keeps only vertices whose face bit is in a six-bit mask, and reports
 * the widest mask that would keep the same set. BuildFilter turns a position delta and a margin
 * into such a mask, two bits per axis.
 */
using Plukit.Base;
using Dornenor.Draw;

namespace Dornenor.Rendering
{
    internal sealed class VertexDrawableFaceFilter
    {
        public static unsafe void Filter(int faceFilter, VertexDrawable result, out int widestEffectiveFaceFilter)
        {
            int offset = 0;

            // An empty drawable is untouched, and every one of the six face bits counts as
            // effective.
            if (result.VerticesCount == 0)
            {
                widestEffectiveFaceFilter = 0x3f;
                return;
            }

            int foundFaces = 0;

            fixed (VoxelVertex* vertices = &result.Vertices[result.VerticesOffset])
            {
                for (var i = 0; i < result.VerticesCount; i++)
                {
                    // The face index n in the top byte selects bit 1 << n, so index 3 gives 0x08.
                    var faceIndex = 1 << (int)(vertices[i].Color.PackedValue >> 24);
                    foundFaces |= faceIndex;
                    if ((faceIndex & faceFilter) == 0) continue;

                    // Kept vertices are copied down over dropped ones, which keeps their order.
                    // VerticesCount is then cut to the number kept.
                    if (i != offset)
                    {
                        vertices[offset] = vertices[i];
                    }

                    offset++;
                }

            }
            result.VerticesCount = offset;

            // Faces absent from the mesh are added to the filter, since including them changes
            // nothing. Filter 0x05 with faces 0x03 present gives 0x05 | 0x3C = 0x3D.
            widestEffectiveFaceFilter = faceFilter | (0x3f ^ foundFaces);
        }

        /// <summary>
        /// On each axis a delta below margin sets one bit and a delta above −margin sets the other,
        /// so a delta within the margin sets both. With margin 1, delta (5, 0, −5) gives 0x01 |
        /// 0x0C | 0x20 = 0x2D.
        /// </summary>
        public static int BuildFilter(Vector3D delta, int margin)
        {
            int faceFilter = 0;

            if (delta.X < margin) faceFilter |= 0x2;
            if (delta.X > -margin) faceFilter |= 0x1;
            if (delta.Y < margin) faceFilter |= 0x8;
            if (delta.Y > -margin) faceFilter |= 0x4;
            if (delta.Z < margin) faceFilter |= 0x20;
            if (delta.Z > -margin) faceFilter |= 0x10;

            return faceFilter;
        }

        public static int BuildFilter(Vector3I delta, int margin)
        {
            int faceFilter = 0;

            if (delta.X < margin) faceFilter |= 0x2;
            if (delta.X > -margin) faceFilter |= 0x1;
            if (delta.Y < margin) faceFilter |= 0x8;
            if (delta.Y > -margin) faceFilter |= 0x4;
            if (delta.Z < margin) faceFilter |= 0x20;
            if (delta.Z > -margin) faceFilter |= 0x10;

            return faceFilter;
        }
    }
}
