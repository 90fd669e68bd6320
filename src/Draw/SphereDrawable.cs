/*
 * Builds a sphere mesh by laying out a cube whose six faces are each split into a grid of (1 <<
 * quality) by (1 << quality) quads, then pushing every corner out onto a unit sphere and packing
 * it into byte coordinates. The finished geometry is kept in a cached compiled drawable, which is
 * built the first time Render, Compile or CompileToVertexBuilder needs it. That cache is dropped
 * by ResetContext and Dispose and rebuilt on next use. Only the quality exponent is serialized,
 * under type tag 7, so reading it back rebuilds the same mesh.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Draw {

    internal sealed class SphereDrawable : Drawable
    {
        /// <summary>
        /// Exponent for the subdivision, not a count: each cube edge is cut into 1 &lt;&lt;
        /// _quality cells. It is also the only value written to the stream.
        /// </summary>
        private readonly int _quality;
        /// <summary>
        /// Null until first use, and again after ResetContext or Dispose; each method that draws or
        /// compiles checks it and calls Build first.
        /// </summary>
        private Drawable _compiled;

        public SphereDrawable(int quality)
        {
            _quality = quality;
        }

        /// <summary>
        /// Releasing the cached mesh here means the next Render or Compile rebuilds it from
        /// _quality with the current context.
        /// </summary>
        public override void ResetContext()
        {
            if (_compiled != null)
            {
                _compiled.Dispose();
                _compiled = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                if (_compiled != null)
                {
                    _compiled.Dispose();
                    _compiled = null;
                }
        }

        /// <summary>
        /// No GPU work is done up front; the mesh is built on demand inside Render, so this reports
        /// that nothing was prepared.
        /// </summary>
        public override bool RenderPrepare(DeviceContext graphics)
        {
            return false;
        }

        public override void Render(DeviceContext context, ref Matrix4F matrix)
        {
            if (_compiled == null)
                Build();
            _compiled.Render(context, ref matrix);
        }

        private void Build()
        {

            // Cells per edge, for example _quality 2 gives 4, so the list holds 6 * 4 * 4 = 96
            // quads. Grid coordinates reach this value and are stored in Byte4 components, whose
            // range is 0 to 255.
            var quality = 1 << _quality;
            var quads = new System.Collections.Generic.List<Quad>(6 * quality * quality);

            // Every vertex is white, and its alpha byte carries the face axis.
            // VertexDrawableBuilder.Sort later reads that byte back from the top eight bits of the
            // packed color.
            System.Func<Axis, Microsoft.Xna.Framework.Color> faceColor = (Axis face) => new Microsoft.Xna.Framework.Color(255, 255, 255, (int)QuadConverter.EncodeFaceAsAlpha(face));

            // Each grid cell (x, y) yields one quad on each of the six cube faces. The Z faces lie
            // on the planes 0 and quality, and likewise for X and Y. The corner order differs per
            // face so that opposite faces wind the other way round.
            for (int x = 0; x < quality; x++)
            {
                for (int y = 0; y < quality; y++)
                {
                    quads.Add(new Quad
                        (
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x, y, 0, 0), faceColor.Invoke(Axis.NegativeZ)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x + 1, y, 0, 0), faceColor.Invoke(Axis.NegativeZ)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x + 1, y + 1, 0, 0), faceColor.Invoke(Axis.NegativeZ)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x, y + 1, 0, 0), faceColor.Invoke(Axis.NegativeZ))
                            ));

                    quads.Add(new Quad
                        (
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x + 1, y, quality, 0), faceColor.Invoke(Axis.PositiveZ)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x, y, quality, 0), faceColor.Invoke(Axis.PositiveZ)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x, y + 1, quality, 0), faceColor.Invoke(Axis.PositiveZ)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x + 1, y + 1, quality, 0), faceColor.Invoke(Axis.PositiveZ))
                        ));

                    quads.Add(new Quad
                        (
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(0, y, x + 1, 0), faceColor.Invoke(Axis.NegativeX)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(0, y, x, 0), faceColor.Invoke(Axis.NegativeX)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(0, y + 1, x, 0), faceColor.Invoke(Axis.NegativeX)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(0, y + 1, x + 1, 0), faceColor.Invoke(Axis.NegativeX))
                        ));

                    quads.Add(new Quad
                        (
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(quality, y, x, 0), faceColor.Invoke(Axis.PositiveX)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(quality, y, x + 1, 0), faceColor.Invoke(Axis.PositiveX)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(quality, y + 1, x + 1, 0), faceColor.Invoke(Axis.PositiveX)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(quality, y + 1, x, 0), faceColor.Invoke(Axis.PositiveX))
                        ));

                    quads.Add(new Quad
                        (
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x, 0, y + 1, 0), faceColor.Invoke(Axis.NegativeY)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x + 1, 0, y + 1, 0), faceColor.Invoke(Axis.NegativeY)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x + 1, 0, y, 0), faceColor.Invoke(Axis.NegativeY)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x, 0, y, 0), faceColor.Invoke(Axis.NegativeY))
                        ));

                    quads.Add(new Quad
                        (
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x + 1, quality, y + 1, 0), faceColor.Invoke(Axis.PositiveY)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x, quality, y + 1, 0), faceColor.Invoke(Axis.PositiveY)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x, quality, y, 0), faceColor.Invoke(Axis.PositiveY)),
                            new CompactVoxelVertex(new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(x + 1, quality, y, 0), faceColor.Invoke(Axis.PositiveY))
                        ));

                }
            }

            // Quad is copied in and out of the array by value, so the loop must write each
            // modified quad back.
            var quadsInternal = quads.ToArray();

            // Centres the cube on the origin and shrinks it. With quality 4, offset is 2 and scale
            // is 0.125, so corner (0,0,0) becomes (-0.25,-0.25,-0.25) and corner (4,2,2) becomes
            // (0.25,0,0).
            var offset = (float)quality / 2.0f;
            var scale = 0.5f / (float)quality;

            for (int i = 0; i < quadsInternal.Length; i++)
            {
                var quad = quadsInternal[i];
                quad.A = Transform(quad.A, offset, scale);
                quad.B = Transform(quad.B, offset, scale);
                quad.C = Transform(quad.C, offset, scale);
                quad.D = Transform(quad.D, offset, scale);
                quadsInternal[i] = quad;
            }

            // The quad count passed equals the array length because every quad built above is
            // kept.
            _compiled = QuadConverter.CompactConvertFromQuads(quadsInternal, quadsInternal.Length);

        }

        private Corner Transform(Corner corner, float offset, float scale)
        {
            var position = new Vector3F
            {
                X = (corner.Position.X - offset) * scale,
                Y = (corner.Position.Y - offset) * scale,
                Z = (corner.Position.Z - offset) * scale
            };

            // Normalizing discards the cube scale and leaves a direction on the unit sphere. Each
            // axis in -1..1 is then mapped onto 0..128. For example, (0.25,0,0) becomes (1,0,0)
            // and then (128,64,64), and (-0.25,-0.25,-0.25) becomes about -0.577 per axis and then
            // about 27 per axis.
            position.Normalize();
            position.X = (position.X + 1.0f) * 64.0f;
            position.Y = (position.Y + 1.0f) * 64.0f;
            position.Z = (position.Z + 1.0f) * 64.0f;

            // Only the position is replaced; the face color, lighting and emissive values from the
            // original corner carry over.
            var vertex = new VoxelVertex(
                new Microsoft.Xna.Framework.Graphics.PackedVector.Byte4(position.ToVector4F(0.0f).ToVector4()),
                corner.Vpct.Color,
                corner.Vpct.Lighting,
                corner.Vpct.Emissive
                );

            return new Corner(vertex);

        }

        /// <summary>
        /// Returns what the cached mesh compiles to, building the mesh first if needed.
        /// </summary>
        public override Drawable Compile()
        {
            if (_compiled == null)
                Build();
            return _compiled.Compile();
        }

        public override void CompileToVertexBuilder(VertexDrawableBuilder builder, ref Matrix4F matrix, Plukit.Base.Vector4F[] lighting, Plukit.Base.Vector4F[] emissives, ColorCorrection filter, float? zbias, uint? emissive, int bottomCutOff)
        {
            if (_compiled == null)
                Build();
            _compiled.CompileToVertexBuilder(builder, ref matrix, lighting, emissives, filter, zbias, emissive, bottomCutOff);
        }

        /// <summary>
        /// Tag 7 comes first so a reader can pick the drawable type before calling
        /// InstanceFromStream.
        /// </summary>
        public override void WriteToStream(System.IO.MemoryStream stream)
        {
            StreamExtensions.WriteVlq(stream, 7);
            StreamExtensions.WriteVlq(stream, _quality);
        }

        /// <summary>
        /// Expects the stream to sit just past the type tag and reads only the quality exponent;
        /// geometry is rebuilt lazily.
        /// </summary>
        public static Drawable InstanceFromStream(System.IO.MemoryStream stream)
        {
            var quality = (int)StreamExtensions.ReadVlq(stream);
            return new SphereDrawable(quality);
        }

    }

}
