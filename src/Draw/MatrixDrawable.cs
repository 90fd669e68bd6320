/*
 * Applies a matrix to one owned child: Render and CompileToVertexBuilder multiply the node's
 * matrix with the incoming one and pass the product down. CompressMatrix folds a chain of nested
 * transform nodes into one matrix without changing the tree. Compile folds the chain
 * destructively, disposing the inner links, and bakes the matrix into the child when the compiled
 * child is a vertex drawable. Dispose releases the child and clears the reference, after which
 * Render and CompressMatrix throw ObjectDisposedException.
 */
using System.IO;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Draw {
    public sealed class MatrixDrawable : Drawable {
        public Matrix4F MatrixValue;

        private Drawable _drawable;

        /// <summary>
        /// A null child throws NullReferenceException after the fields are set.
        /// </summary>
        public MatrixDrawable(Matrix4F matrixValue, Drawable drawable) {
            MatrixValue = matrixValue;
            _drawable = drawable;

            if(drawable == null) {
                throw new System.NullReferenceException();
            }
        }

        /// <summary>
        /// Each setter replaces the whole matrix instead of combining with it, so calling SetScale
        /// after SetTranslation loses the translation.
        /// </summary>
        public void SetTranslation(Vector3F offset) {
            MatrixValue = Matrix4F.CreateTranslation(offset);
        }

        public void SetRotation(float angle, Vector3F axis) {
            MatrixValue = Matrix4F.CreateFromAxisAngle(axis, angle);
        }

        public void SetScale(float scale) {
            MatrixValue = Matrix4F.CreateScale(scale);
        }

        public void SetScales(Vector3F scales) {
            MatrixValue = Matrix4F.CreateScale(scales);
        }

        public override void Render(DeviceContext context, ref Matrix4F matrix) {
            if(_drawable == null) {
                throw new System.ObjectDisposedException("Drawable disposed.");
            }

            Matrix4F target;
            // The node's matrix is the left operand and the parent's the right, the same order
            // used in CompileToVertexBuilder.
            Matrix4F.Multiply(ref MatrixValue, ref matrix, out target);

            _drawable.Render(context, ref target);
        }

        public override void ResetContext() {
            _drawable.ResetContext();
        }

        protected override void Dispose(bool disposing) {
            if(disposing) {
                if(_drawable != null) {
                    _drawable.Dispose();
                    _drawable = null;
                }
            }
        }

        public override bool RenderPrepare(DeviceContext graphics) {
            return _drawable.RenderPrepare(graphics);
        }

        /// <summary>
        /// Leaves the tree unchanged: for this node M1 over M2 over leaf X, accumulate becomes M2
        /// times M1, and the result is one new node with that matrix over X, or X itself if the
        /// product is the identity. Without a nested transform node, this node is returned as is.
        /// </summary>
        public Drawable CompressMatrix() {
            if(_drawable == null) {
                throw new System.ObjectDisposedException("Drawable disposed.");
            }

            var nextDrawable = _drawable;
            if(!(nextDrawable is MatrixDrawable)) {
                return this;
            }

            var accumulate = MatrixValue;

            while(nextDrawable is MatrixDrawable) {
                var next = (MatrixDrawable)nextDrawable;
                // Each inner matrix goes on the left, so the innermost transform ends up leftmost,
                // matching the order Render builds one level at a time.
                accumulate = Matrix4F.Multiply(next.MatrixValue, accumulate);
                nextDrawable = next._drawable;
                if(nextDrawable == null) {
                    throw new System.ObjectDisposedException("Drawable disposed.");
                }
            }

            if(accumulate == Matrix4F.Identity) {
                return nextDrawable;
            }

            return new MatrixDrawable(accumulate, nextDrawable);
        }

        public override Drawable Compile() {
            var nextDrawable = _drawable;
            var accumulate = MatrixValue;

            while(nextDrawable is MatrixDrawable) {
                var next = (MatrixDrawable)nextDrawable;
                accumulate = Matrix4F.Multiply(next.MatrixValue, accumulate);
                nextDrawable = next._drawable;
                // The link is detached before Dispose so that disposing it does not cascade into
                // the rest of the chain and the leaf.
                next._drawable = null;
                next.Dispose();
            }

            nextDrawable = nextDrawable.Compile();

            // An identity product drops the transform node and returns the compiled child alone.
            if(accumulate == Matrix4F.Identity) {
                return nextDrawable;
            }

            // A vertex child has the matrix baked in through its own Compile overload, after which
            // the untransformed vertex drawable is released.
            var vertex = nextDrawable as VertexDrawable;
            if(vertex != null) {
                Drawable drawable = vertex.Compile(ref accumulate);
                VertexDrawable.Release(ref vertex);
                return drawable;
            }

            return new MatrixDrawable(accumulate, nextDrawable);
        }

        public override void CompileToVertexBuilder(VertexDrawableBuilder builder, ref Matrix4F matrix, Vector4F[] lighting, Vector4F[] emissives, ColorCorrection filter, float? zbias, uint? emissive, int bottomCutOff) {
            var accumulate = Matrix4F.Multiply(MatrixValue, matrix);
            _drawable.CompileToVertexBuilder(builder, ref accumulate, lighting, emissives, filter, zbias, emissive, bottomCutOff);
        }

        public override void WriteToStream(MemoryStream stream) {
            stream.WriteVlq((long)DrawableKind.Matrix);
            stream.WriteMatrix(ref MatrixValue);
            _drawable.WriteToStream(stream);
        }

        /// <summary>
        /// Reads the matrix and then the child, the order WriteToStream writes them after the kind
        /// tag.
        /// </summary>
        public static Drawable InstanceFromStream(MemoryStream stream) {
            var matrix = stream.ReadMatrix();
            var drawable = ReadFromStream(stream);
            return new MatrixDrawable(matrix, drawable);
        }
    }
}
