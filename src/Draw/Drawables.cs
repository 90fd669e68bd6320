/*
 * Groups drawables in a list node: rendering, preparing, resetting, disposing and flattening all
 * visit the children in order with the same matrix and arguments. Compile shrinks the list by
 * compiling each child, lifting the children of nested lists into this level, and merging each run
 * of adjacent vertex drawables into one. Serialization writes the kind tag, the child count and
 * then each child, and the reader follows the same order.
 */
using System.Collections.Generic;
using System.IO;
using Plukit.Base;

namespace Dornenor.Draw {
    public sealed class Drawables : Drawable {
        public List<Drawable> Values { get; private set; }

        public Drawables() {
            Values = new List<Drawable>();
        }

        /// <summary>
        /// Stores the caller's list itself, so later changes the caller makes to that list show up
        /// in Values.
        /// </summary>
        public Drawables(List<Drawable> drawables) {
            Values = drawables;
        }

        public Drawables(int capacity) {
            Values = new List<Drawable>(capacity);
        }

        public override void Render(DeviceContext context, ref Matrix4F matrix) {
            foreach(var drawable in Values) {
                drawable.Render(context, ref matrix);
            }
        }

        public override void ResetContext() {
            foreach(var drawable in Values) {
                drawable.ResetContext();
            }
        }

        /// <summary>
        /// Disposes every child, so the list owns its children.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing) {
                foreach(var drawable in Values) {
                    drawable.Dispose();
                }
            }
        }

        /// <summary>
        /// Every child's RenderPrepare is called even after one returns false; the result is true
        /// only when all return true, and true for an empty list.
        /// </summary>
        public override bool RenderPrepare(DeviceContext graphics) {
            var result = true;
            foreach(var drawable in Values) {
                if(!drawable.RenderPrepare(graphics)) result = false;
            }

            return result;
        }

        public override Drawable Compile() {
            // An empty list compiles to the shared null vertex drawable instead of an empty
            // container.
            if(Values.Count == 0) return DefaultDrawableAllocator.NullVertexDrawable;

            var queue = new Queue<Drawable>();
            foreach(var value in Values) {
                var result = value.Compile();
                // A compiled child that is itself a list has its children moved into the queue;
                // its Values are cleared before Dispose so that disposing the emptied container
                // does not dispose the moved children.
                if(result is Drawables) {
                    var drawables = (Drawables)result;
                    queue.EnqueueRange(drawables.Values);
                    drawables.Values.Clear();
                    drawables.Dispose();
                } else {
                    queue.Enqueue(result);
                }
            }

            // Adjacent vertex drawables are merged: compiled children V1, V2, S, V3 give one new
            // drawable holding V1 and V2, then S, then V3 unchanged, because V3 has no vertex
            // neighbour.
            var skip = new List<Drawable>();
            while(!queue.Empty()) {
                var result = queue.Dequeue();

                if(result is VertexDrawable) {
                    var vertexDrawable = (VertexDrawable)result;
                    if(!queue.Empty() && queue.Peek() is VertexDrawable) {
                        var builder = new VertexDrawableBuilder();
                        var identity = Matrix4F.Identity;
                        while(true) {
                            // Appended with the identity matrix and null lighting, emissive,
                            // filter and bias arguments; each source is disposed right after it is
                            // appended.
                            builder.Append(vertexDrawable, ref identity, null, null, null, null, null, 0);
                            vertexDrawable.Dispose();
                            if(queue.Empty() || !(queue.Peek() is VertexDrawable)) {
                                break;
                            } else {
                                vertexDrawable = (VertexDrawable)queue.Dequeue();
                            }
                        }
                        result = builder.ToDrawable();
                    }
                }

                skip.Add(result);
            }
            // A single result is returned on its own instead of wrapped in a list.
            return skip.Count == 1 ? skip[0] : new Drawables(skip);
        }

        public override void CompileToVertexBuilder(VertexDrawableBuilder builder, ref Matrix4F matrix, Vector4F[] lighting, Vector4F[] emissives, ColorCorrection filter, float? zbias, uint? emissive, int bottomCutOff) {
            foreach(var drawable in Values) {
                drawable.CompileToVertexBuilder(builder, ref matrix, lighting, emissives, filter, zbias, emissive, bottomCutOff);
            }
        }

        public override void WriteToStream(MemoryStream stream) {
            stream.WriteVlq((long)DrawableKind.Drawables);
            stream.WriteVlqu((ulong)Values.Count);
            foreach(var drawable in Values) {
                drawable.WriteToStream(stream);
            }
        }

        /// <summary>
        /// The kind tag was already consumed by ReadFromStream, so this reads the count and then
        /// that many children.
        /// </summary>
        public static Drawable InstanceFromStream(MemoryStream stream) {
            var values = new List<Drawable>();
            var count = stream.ReadVlqu();
            for(uint i = 0u; i < count; i++) {
                values.Add(ReadFromStream(stream));
            }
            return new Drawables(values);
        }
    }
}
