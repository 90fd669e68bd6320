/*
 * Holds textured vertices in an array and uploads them to a GPU vertex buffer the first time they
 * are drawn, then draws from that buffer. The buffer is released by ResetContext and by
 * Dispose(true). A finalizer-driven Dispose(false) throws if a buffer is still held. Vertices can
 * be serialized under type tag 8 and read back, and Compile copies the drawable, optionally baking
 * a matrix into the positions.
 */
using System;
using Plukit.Base;

namespace Dornenor.Draw {

    public sealed class TextureVertexDrawable : Drawable {
        /// <summary>
        /// Only the first VerticesCount entries are used; the array may be longer, and it is null
        /// when the count is 0.
        /// </summary>
        internal TextureVertex[] Vertices;
        internal int VerticesCount;

        private Microsoft.Xna.Framework.Graphics.VertexBuffer _vertexBuffer;

        public TextureVertexDrawable(TextureVertex[] vertices, int verticesCount) {
            this.Vertices = vertices;
            this.VerticesCount = verticesCount;
        }

        /// <summary>
        /// If there is no buffer yet and RenderPrepare creates one, the recursive call then takes
        /// the buffer branch. With zero vertices, or a failed upload, nothing is drawn.
        /// </summary>
        public override void Render(DeviceContext context, ref Matrix4F matrix) {
            if (_vertexBuffer != null) {
                context.DrawVertexBuffer(ref matrix, _vertexBuffer, VerticesCount);

            } else if (VerticesCount != 0) {
                if (this.RenderPrepare(context)) {
                    this.Render(context, ref matrix);
                }
            }
        }

        /// <summary>
        /// Layout after tag 8 and the count: for each vertex, position X, Y and Z, the packed
        /// color, then texture X and Y. InstanceFromStream reads fields in exactly this order.
        /// </summary>
        public override void WriteToStream(System.IO.MemoryStream stream) {

            StreamExtensions.WriteVlq(stream, 8);
            StreamExtensions.WriteVlq(stream, VerticesCount);

            for (var i = 0; i < VerticesCount; i++) {
                var vertex = Vertices[i];
                StreamExtensions.WriteFloat(stream, vertex.Position.X);
                StreamExtensions.WriteFloat(stream, vertex.Position.Y);
                StreamExtensions.WriteFloat(stream, vertex.Position.Z);
                StreamExtensions.WriteUInt(stream, vertex.Color.PackedValue);
                StreamExtensions.WriteFloat(stream, vertex.Texture.X);
                StreamExtensions.WriteFloat(stream, vertex.Texture.Y);
            }
        }

        internal static TextureVertexDrawable InstanceFromStream(System.IO.MemoryStream stream) {
            var verticesDone = (int)StreamExtensions.ReadVlq(stream);
            if (verticesDone == 0) {
                return new TextureVertexDrawable(null, 0);
            }

            var vertices = new TextureVertex[verticesDone];
            for (var i = 0; i < verticesDone; i++) {
                // C# evaluates object initializers and constructor arguments left to right, so the
                // reads happen in the written order.
                var position = new Vector3F { X = StreamExtensions.ReadFloat(stream), Y = StreamExtensions.ReadFloat(stream), Z = StreamExtensions.ReadFloat(stream) };
                var color = new Microsoft.Xna.Framework.Color { PackedValue = StreamExtensions.ReadUInt(stream) };
                var texture = new Vector2F(StreamExtensions.ReadFloat(stream), StreamExtensions.ReadFloat(stream));
                vertices[i] = new TextureVertex(position, color, texture);
            }
            return new TextureVertexDrawable(vertices, verticesDone);
        }

        public override void ResetContext() {
            if (_vertexBuffer != null)
                ClientContext.GpuResources.TextureRelease(_vertexBuffer);
            _vertexBuffer = null;
        }

        /// <summary>
        /// Called only on the finalizer path; it throws when a GPU buffer is still held, meaning
        /// the drawable was neither disposed nor reset.
        /// </summary>
        private void ValidateGarbage() {
            if (_vertexBuffer != null)
				throw new Exception();
        }

        protected override void Dispose(bool disposing) {
            if (!disposing)
                this.ValidateGarbage();
            if (disposing)
                this.ResetContext();
        }

        /// <summary>
        /// Returns true only when it has just created a buffer. It returns false for zero vertices,
        /// for a buffer that already exists, and when the context yields no buffer.
        /// </summary>
        public override bool RenderPrepare(DeviceContext context) {
            if (VerticesCount == 0)
                return false;
            if (_vertexBuffer == null) {
                ResetContext();
                context.CreateTextureVertexBuffer(Vertices, VerticesCount, out _vertexBuffer);
                return _vertexBuffer != null ? true : false;
            }
            return false;
        }

        /// <summary>
        /// The new drawable shares the same Vertices array but has no GPU buffer of its own, so it
        /// uploads separately on first render.
        /// </summary>
        public override Drawable Compile() {
            return new TextureVertexDrawable(Vertices, VerticesCount);
        }

        /// <summary>
        /// Bakes the matrix into fresh positions, while color and texture coordinates are copied
        /// unchanged; the source array is not modified.
        /// </summary>
        public Drawable Compile(ref Matrix4F matrix) {
            var vertices = new TextureVertex[VerticesCount];
            for (var i = 0; i < VerticesCount; i++) {
                var vertex = Vertices[i];
                vertices[i] = new TextureVertex(Plukit.Base.Vector3F.Transform(vertex.Position, ref matrix), vertex.Color, vertex.Texture);
            }
            return new TextureVertexDrawable(vertices, VerticesCount);
        }

        public override void CompileToVertexBuilder(VertexDrawableBuilder builder, ref Matrix4F matrix, Plukit.Base.Vector4F[] lighting, Plukit.Base.Vector4F[] emissives, ColorCorrection filter, float? zbias, uint? emissive, int bottomCutOff) {
            throw new Exception();
        }

        public static VertexDrawable ToVertexDrawable(Drawable d) {
            throw new Exception();
        }

    }

}
