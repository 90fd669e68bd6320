/*
 * Draws a fixed unit cube by building its 24 vertices into a CompactVertexDrawable on first use
 * and handing Render, Compile and CompileToVertexBuilder to it. Those three methods each call
 * Build whenever the cached drawable is null. ResetContext and Dispose free the cache, so the next
 * call rebuilds it. The cube holds no data of its own, so the stream format writes only one value
 * and reading creates a fresh instance.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Plukit.Base;

namespace Dornenor.Draw
{
    public sealed class CubeDrawable : Drawable
    {
        /// <summary>
        /// Null until the first Render, Compile or CompileToVertexBuilder call, and again after
        /// ResetContext or Dispose.
        /// </summary>
        private CompactVertexDrawable _compiled;

        /// <summary>
        /// Drops the built geometry and sets the field to null, so the next draw or compile
        /// rebuilds it through Build.
        /// </summary>
        public override void ResetContext()
        {
            if (_compiled != null)
            {
                _compiled.Dispose();
                _compiled = null;
            }
        }

        /// <summary>
        /// Releases the built drawable only when disposing is true, so the finalizer path does not
        /// touch this managed object.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_compiled != null)
                {
                    _compiled.Dispose();
                    _compiled = null;
                }
            }
        }

        /// <summary>
        /// Returns false and does no setup; geometry is built lazily inside Render instead.
        /// </summary>
        public override bool RenderPrepare(DeviceContext graphics)
        {
            return false;
        }

        public override void Render(DeviceContext context, ref Matrix4F matrix)
        {
            if (_compiled == null)
            {
                Build();
            }

            _compiled.Render(context, ref matrix);
        }

        /// <summary>
        /// Returns the 36 indices for six quads, with two triangles per quad. The loop adds 4 per
        /// block to the first six base entries; for example, block 2 gives 8,9,11,9,10,11.
        /// </summary>
        public static int[] Indices()
        {
            var indices = new List<int>
            {
                0, 1, 3,
                1, 2, 3
            };
            for (var block = 1; block < 6; block++)
            {
                for (var ind = 0; ind < 6; ind++)
                {
                    // Reads only positions 0 to 5, which are never changed, so every block is
                    // offset from the base quad and not from the previous block.
                    indices.Add(indices[ind] + (block * 4));
                }
            }
            return indices.ToArray();
        }

        private void Build()
        {
            // Keeps the colour white and stores the face's Axis value, cast to a byte, in the
            // alpha channel, so each vertex carries its face.
            var setFaceColor = (System.Func<Axis, Color>)((Axis face) =>
            {
                var c = Color.White;
                c.A = (byte)face;
                return c;
            });
            // Four corners per face, with coordinates of 0 or 1. The faces are in the order +X,
            // -X, +Y, -Y, +Z, -Z, which matches the groups of four that Indices expects.
            var vertices = new CompactVoxelVertex[]
            {
                new CompactVoxelVertex(new Byte4(1, 1, 1, 0), setFaceColor(Axis.PositiveX)),
                new CompactVoxelVertex(new Byte4(1, 1, 0, 0), setFaceColor(Axis.PositiveX)),
                new CompactVoxelVertex(new Byte4(1, 0, 0, 0), setFaceColor(Axis.PositiveX)),
                new CompactVoxelVertex(new Byte4(1, 0, 1, 0), setFaceColor(Axis.PositiveX)),

                new CompactVoxelVertex(new Byte4(0, 1, 0, 0), setFaceColor(Axis.NegativeX)),
                new CompactVoxelVertex(new Byte4(0, 1, 1, 0), setFaceColor(Axis.NegativeX)),
                new CompactVoxelVertex(new Byte4(0, 0, 1, 0), setFaceColor(Axis.NegativeX)),
                new CompactVoxelVertex(new Byte4(0, 0, 0, 0), setFaceColor(Axis.NegativeX)),

                new CompactVoxelVertex(new Byte4(1, 1, 1, 0), setFaceColor(Axis.PositiveY)),
                new CompactVoxelVertex(new Byte4(0, 1, 1, 0), setFaceColor(Axis.PositiveY)),
                new CompactVoxelVertex(new Byte4(0, 1, 0, 0), setFaceColor(Axis.PositiveY)),
                new CompactVoxelVertex(new Byte4(1, 1, 0, 0), setFaceColor(Axis.PositiveY)),

                new CompactVoxelVertex(new Byte4(0, 0, 1, 0), setFaceColor(Axis.NegativeY)),
                new CompactVoxelVertex(new Byte4(1, 0, 1, 0), setFaceColor(Axis.NegativeY)),
                new CompactVoxelVertex(new Byte4(1, 0, 0, 0), setFaceColor(Axis.NegativeY)),
                new CompactVoxelVertex(new Byte4(0, 0, 0, 0), setFaceColor(Axis.NegativeY)),

                new CompactVoxelVertex(new Byte4(0, 1, 1, 0), setFaceColor(Axis.PositiveZ)),
                new CompactVoxelVertex(new Byte4(1, 1, 1, 0), setFaceColor(Axis.PositiveZ)),
                new CompactVoxelVertex(new Byte4(1, 0, 1, 0), setFaceColor(Axis.PositiveZ)),
                new CompactVoxelVertex(new Byte4(0, 0, 1, 0), setFaceColor(Axis.PositiveZ)),

                new CompactVoxelVertex(new Byte4(1, 1, 0, 0), setFaceColor(Axis.NegativeZ)),
                new CompactVoxelVertex(new Byte4(0, 1, 0, 0), setFaceColor(Axis.NegativeZ)),
                new CompactVoxelVertex(new Byte4(0, 0, 0, 0), setFaceColor(Axis.NegativeZ)),
                new CompactVoxelVertex(new Byte4(1, 0, 0, 0), setFaceColor(Axis.NegativeZ)),
            };
            _compiled = new CompactVertexDrawable(vertices);
        }

        public override Drawable Compile()
        {
            if (_compiled == null)
            {
                Build();
            }

            // Returns whatever the cached drawable's Compile gives; the cached drawable itself
            // stays here for later Render calls.
            return _compiled.Compile();
        }

        public override void CompileToVertexBuilder(VertexDrawableBuilder builder, ref Matrix4F matrix, Vector4F[] lighting, Vector4F[] emissives, ColorCorrection filter, float? zbias, uint? emissive, int bottomCutOff)
        {
            if (_compiled == null)
            {
                Build();
            }

            _compiled.CompileToVertexBuilder(builder, ref matrix, lighting, emissives, filter, zbias, emissive, bottomCutOff);
        }

        /// <summary>
        /// Writes the single VLQ value 4 and no geometry, because the cube is always rebuilt from
        /// the code in Build.
        /// </summary>
        public override void WriteToStream(MemoryStream stream)
        {
            stream.WriteVlq(4);
        }

        /// <summary>
        /// Reads nothing from the stream, which matches WriteToStream, and returns an unbuilt cube.
        /// </summary>
        public static Drawable InstanceFromStream(MemoryStream stream)
        {
            return new CubeDrawable();
        }
    }
}
