/*
 * Defines the abstract base of a drawable scene tree, in which each node can render with a
 * transform, report whether it is ready, compile into a simpler tree, flatten into a vertex
 * builder and serialize itself. The fluent helpers wrap the current node in a transform, shader or
 * texture node that takes ownership of it. The static readers rebuild a tree from a stream by
 * reading a kind tag and dispatching to the matching type's reader.
 */
using System;
using System.IO;
using Plukit.Base;

namespace Dornenor.Draw {
    public abstract class Drawable : IDisposable {

        /// <summary>
        /// No finalizer is declared here, so this is the only shown caller of Dispose(bool), and it
        /// always passes true.
        /// </summary>
        public void Dispose() {
            Dispose(true);
        }

        /// <summary>
        /// Returns a simpler equivalent tree; the shown implementations may dispose nodes of the
        /// original while building it, so the returned drawable is the one to keep.
        /// </summary>
        public abstract Drawable Compile();

        public abstract void CompileToVertexBuilder(VertexDrawableBuilder builder, ref Plukit.Base.Matrix4F matrix, Plukit.Base.Vector4F[] lighting, Plukit.Base.Vector4F[] emissives, ColorCorrection filter, float? zbias, uint? emissive, int bottomCutOff);
        public abstract void ResetContext();
        /// <summary>
        /// The matrix is the accumulated parent transform; transform nodes combine it with their
        /// own before passing it to their child.
        /// </summary>
        public abstract void Render(DeviceContext context, ref Plukit.Base.Matrix4F matrix);
        public abstract void WriteToStream(MemoryStream stream);

        protected abstract void Dispose(bool disposing);

        /// <summary>
        /// Each helper wraps this node in a new MatrixDrawable, which disposes this node when it is
        /// disposed itself; this node is not changed.
        /// </summary>
        public MatrixDrawable Matrix() {
            return new MatrixDrawable(Plukit.Base.Matrix4F.Identity, this);
        }

        public MatrixDrawable Matrix(Plukit.Base.Matrix4F matrix) {
            return new MatrixDrawable(matrix, this);
        }

        public MatrixDrawable Translate(Plukit.Base.Vector3F offset) {
            return new MatrixDrawable(Plukit.Base.Matrix4F.CreateTranslation(offset), this);
        }

        /// <summary>
        /// Note the argument order: angle comes first here but second in CreateFromAxisAngle.
        /// </summary>
        public MatrixDrawable Rotate(float angle, Plukit.Base.Vector3F axis) {
            return new MatrixDrawable(Plukit.Base.Matrix4F.CreateFromAxisAngle(axis, angle), this);
        }

        public MatrixDrawable Scale(float scale) {
            return new MatrixDrawable(Plukit.Base.Matrix4F.CreateScale(scale), this);
        }
        public MatrixDrawable Scale(Plukit.Base.Vector3F scales) {
            return new MatrixDrawable(Plukit.Base.Matrix4F.CreateScale(scales), this);
        }

        public ShaderDrawable Shader(string shader) {
            return new ShaderDrawable(shader, this);
        }

        internal TextureDrawable Texture(string texture) {
            return new TextureDrawable(texture, this);
        }

        /// <summary>
        /// Reads a variable-length kind tag and dispatches on it; Texture and TextureVertex share
        /// one reader, and an unknown tag throws ArgumentOutOfRangeException. The tag is consumed
        /// here, so each type's InstanceFromStream starts just after it.
        /// </summary>
        public static Drawable ReadFromStream(MemoryStream stream) {
            var kind = (DrawableKind)(int)stream.ReadVlq();
            switch(kind) {
                case DrawableKind.Vertex: return DefaultDrawableAllocator.VertexDrawableFromStream(stream);
                case DrawableKind.Texture: return TextureDrawable.InstanceFromStream(stream);
                case DrawableKind.Shader: return ShaderDrawable.InstanceFromStream(stream);
                case DrawableKind.Matrix: return MatrixDrawable.InstanceFromStream(stream);
                case DrawableKind.Cube: return CubeDrawable.InstanceFromStream(stream);
                case DrawableKind.Drawables: return Drawables.InstanceFromStream(stream);
                case DrawableKind.TextureVertex: return TextureDrawable.InstanceFromStream(stream);
                case DrawableKind.CompactVertex: return DefaultDrawableAllocator.CompactVertexDrawableFromStream(stream);
                default: throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Differs from ReadFromStream only for Vertex and CompactVertex; the Matrix, Shader and
        /// Drawables readers read their children through ReadFromStream, so for those kinds the
        /// empty-as-null handling reaches only this top-level node.
        /// </summary>
        public static Drawable ReadFromStreamEmptyAsNull(MemoryStream stream) {
            var kind = (DrawableKind)(int)stream.ReadVlq();
            switch(kind) {
                case DrawableKind.Vertex: return DefaultDrawableAllocator.VertexDrawableInstanceFromStreamEmptyAsNull(stream);
                case DrawableKind.Texture: return TextureDrawable.InstanceFromStream(stream);
                case DrawableKind.Shader: return ShaderDrawable.InstanceFromStream(stream);
                case DrawableKind.Matrix: return MatrixDrawable.InstanceFromStream(stream);
                case DrawableKind.Cube: return CubeDrawable.InstanceFromStream(stream);
                case DrawableKind.Drawables: return Drawables.InstanceFromStream(stream);
                case DrawableKind.TextureVertex: return TextureDrawable.InstanceFromStream(stream);
                case DrawableKind.CompactVertex: return DefaultDrawableAllocator.CompactVertexDrawableInstanceFromStreamEmptyAsNull(stream);
                default: throw new ArgumentOutOfRangeException();
            }
        }

        public abstract bool RenderPrepare(DeviceContext graphics);
    }
}
