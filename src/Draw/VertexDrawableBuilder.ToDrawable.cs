/*
 * Bakes the builder's queued parts into one vertex drawable. ToDrawable dequeues each part and
 * walks its vertices in whole quads. CutOff can drop a quad, Bake transforms and recolours each
 * corner, and Remark re-derives the face alpha when the part's matrix turns axes. The output array
 * comes from the voxel vertex allocator. When sorting, a second array is taken and the first is
 * released, and the part queue is always left empty.
 */
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Draw {

    public sealed partial class VertexDrawableBuilder {

        /// <summary>
        /// Bakes every appended part into one pooled drawable and empties the builder. Each
        /// vertex is moved by its part's matrix; lighting and emissive come from the part's eight
        /// corner values (index x | z &lt;&lt; 1 | y &lt;&lt; 2, blended over the 16-unit tile
        /// the vertex lies in), else from the vertex or compact drawable itself; a fixed emissive
        /// overrides them; the colour filter recolours RGB; a z-bias goes into Position.W. With
        /// bottomCutOff above zero, downward faces at or below that height are left out. With
        /// sort, quads are ordered by depth as Sort does.
        /// </summary>
        public VertexDrawable ToDrawable(bool sort) {
            // The buffer is sized here before any quad is cut off, so written can end below count;
            // the drawable is built from written, not from the array length.
            var count = CountVertices();
            if (count == 0) {
                // Clearing keeps the builder empty on this early return as well.
                _parts.Clear();
                return DefaultDrawableAllocator.NullVertexDrawable;
            }

            var vertices = Allocator.VoxelVertexAllocator.AllocateDirty(count);
            var written = 0;
            while (_parts.Count > 0) {
                var part = _parts.Dequeue();
                if (part.Drawable != null) {
                    var source = part.Drawable;
                    // Trailing vertices that do not fill a quad are skipped: offset 0 and count 10
                    // give end 8, so vertices 8 and 9 are never read.
                    var end = source.VerticesOffset + source.VerticesCount - source.VerticesCount % 4;
                    for (var i = source.VerticesOffset; i < end; i += 4) {
                        // Corner 0's alpha holds the quad's face marker; corners 0 and 2 are
                        // opposite, so their heights span the quad.
                        if (CutOff(ref part, source.Vertices[i].Position, source.Vertices[i].Color.A, source.Vertices[i + 2].Position))
                            continue;
                        for (var c = 0; c < 4; c++) {
                            var vertex = source.Vertices[i + c];
                            vertices[written++] = Bake(ref part, vertex.Position, vertex.Color, vertex.Lighting, vertex.Emissive);
                        }
                        // Remark works on the baked positions just written, so it must follow the
                        // four Bake calls.
                        Remark(ref part, vertices, written - 4);
                    }
                } else {
                    var source = part.CompactDrawable;
                    var end = source.VerticesOffset + source.VerticesCount - source.VerticesCount % 4;
                    for (var i = source.VerticesOffset; i < end; i += 4) {
                        if (CutOff(ref part, source.Vertices[i].Position, source.Vertices[i].Color.A, source.Vertices[i + 2].Position))
                            continue;
                        for (var c = 0; c < 4; c++) {
                            var vertex = source.Vertices[i + c];
                            // A compact drawable carries one lighting and emissive value for all
                            // its vertices, used when the part has no corner values.
                            vertices[written++] = Bake(ref part, vertex.Position, vertex.Color, source.Lighting, source.Emissive);
                        }
                        Remark(ref part, vertices, written - 4);
                    }
                }
            }

            // Every quad was cut off, so the unused buffer goes back to the pool.
            if (written == 0) {
                Allocator.VoxelVertexAllocator.Release(ref vertices);
                return DefaultDrawableAllocator.NullVertexDrawable;
            }

            if (sort) {
                // Sort reads from one array and writes into another, so a second buffer is needed;
                // the first is released only after sorting.
                var sorted = Allocator.VoxelVertexAllocator.AllocateDirty(written);
                Sort(vertices, sorted, written);
                Allocator.VoxelVertexAllocator.Release(ref vertices);
                vertices = sorted;
            }

            return VertexDrawable.Allocate(vertices, 0, written, true);
        }

        private static bool CutOff(ref Entry part, Byte4 first, byte face, Byte4 opposite) {
            if (part.BottomCutOff <= 0 || face != QuadConverter.EncodeFaceAsAlpha(Axis.NegativeY))
                return false;
            // The height is read from the untransformed model position, so the cut-off works in
            // model space. With BottomCutOff 2, corner heights 2 and 2 are cut, while 2 and 3 are
            // kept.
            var y = (int)((first.PackedValue >> 8) & 0xFF);
            var y2 = (int)((opposite.PackedValue >> 8) & 0xFF);
            return y <= part.BottomCutOff && y2 <= part.BottomCutOff;
        }

        private static VoxelVertex Bake(ref Entry part, Byte4 position, Microsoft.Xna.Framework.Color color, RootedColor lighting, RootedColor emissive) {
            var packed = position.PackedValue;
            float x = packed & 0xFF;
            float y = (packed >> 8) & 0xFF;
            float z = (packed >> 16) & 0xFF;
            float w = (packed >> 24) & 0xFF;

            var m = part.Matrix;
            // Row-vector convention: the translation sits in M41..M43.
            var tx = x * m.M11 + y * m.M21 + z * m.M31 + m.M41;
            var ty = x * m.M12 + y * m.M22 + z * m.M32 + m.M42;
            var tz = x * m.M13 + y * m.M23 + z * m.M33 + m.M43;
            // A ZBias of 0.5 gives 127.5 before packing; values outside 0..1 clamp to 0 or 255.
            if (part.ZBias.HasValue)
                w = MathHelperClamp(part.ZBias.Value * 255f, 0f, 255f);

            if (part.Lighting != null || part.Emissives != null) {
                // Blend weights come from the untransformed position: x 8 gives u 0.5, and
                // anything at 16 or beyond clamps to 1.
                var u = MathHelperClamp(x / 16f, 0f, 1f);
                var v = MathHelperClamp(z / 16f, 0f, 1f);
                var h = MathHelperClamp(y / 16f, 0f, 1f);
                if (part.Lighting != null)
                    lighting = Corners(part.Lighting, u, v, h).FromLinearVec4ToRootedColor();
                if (part.Emissives != null)
                    emissive = Corners(part.Emissives, u, v, h).FromLinearVec4ToRootedColor();
            }
            // Applied after the corner blend, so a fixed emissive always wins.
            if (part.Emissive.HasValue)
                emissive.PackedValue = part.Emissive.Value;

            if (part.Filter != null) {
                // The alpha holds the face marker, so it is saved and restored around the filter.
                var alpha = color.A;
                color.PackedValue = part.Filter.Query(color.PackedValue);
                color.A = alpha;
            }

            return new VoxelVertex(new Byte4(tx, ty, tz, w), color, lighting, emissive);
        }

        private static Vector4F Corners(Vector4F[] corners, float u, float v, float h) {
            return ColorMath.LerpLinearOct(
                corners[0], corners[1], corners[2], corners[3],
                corners[4], corners[5], corners[6], corners[7],
                u, v, h);
        }

        private static float MathHelperClamp(float value, float min, float max) {
            // A NaN fails both comparisons and is returned unchanged.
            return value < min ? min : (value > max ? max : value);
        }

        /// <summary>
        /// A matrix that turns the model moves its faces to other axes, so the face in the alpha
        /// byte is taken again from the moved corners.
        /// </summary>
        private static void Remark(ref Entry part, VoxelVertex[] vertices, int first) {
            var m = part.Matrix;
            // An axis-aligned matrix with positive scale keeps every face on its axis. A 90-degree
            // turn about Y makes M13 and M31 non-zero, so the face is recomputed.
            if (m.M12 == 0 && m.M13 == 0 && m.M21 == 0 && m.M23 == 0 && m.M31 == 0 && m.M32 == 0 &&
                m.M11 > 0 && m.M22 > 0 && m.M33 > 0)
                return;
            byte face;
            // A degenerate quad, for example one squashed flat by the matrix, yields no face and
            // keeps its old alpha.
            if (!VertexDrawableFaceMarker.FaceOf(vertices[first].Position.PackedValue, vertices[first + 1].Position.PackedValue, vertices[first + 3].Position.PackedValue, out face))
                return;
            vertices[first].Color.A = face;
            vertices[first + 1].Color.A = face;
            vertices[first + 2].Color.A = face;
            vertices[first + 3].Color.A = face;
        }
    }
}
