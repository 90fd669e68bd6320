/*
 * Holds a run of voxel vertices, given as an offset and count into an array, and uploads it to the
 * GPU on demand. RenderPrepare allocates a vertex reference from the shared GPU resources, Render
 * draws it, and ResetContext or Cleanup give it back. VerticesCount also tracks state: -1 for an
 * unbound or cleaned instance, 0 for the shared empty drawable, and a positive count otherwise.
 * Instances and arrays are pooled: Allocate binds a pooled instance, Release cleans it up and
 * returns it, and arrays flagged as owned go back to the vertex allocator. Vertices can be copied,
 * transformed, written raw, or codec-encoded and LZ4-compressed behind a 4-byte header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LZ4Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Rendering.VertexStorage;

namespace Dornenor.Draw
{
    public sealed class VertexDrawable : Drawable
    {
        internal VoxelVertex[] Vertices;
        /// <summary>
        /// -1 means unbound or cleaned up, and the members that read vertices throw
        /// ObjectDisposedException in that state; 0 means empty.
        /// </summary>
        internal int VerticesCount = -1;
        internal int VerticesOffset = -1;
        /// <summary>
        /// The GPU allocation made by RenderPrepare. It may be a chain of references linked through
        /// Chain, which the readiness checks walk.
        /// </summary>
        internal VertexReference VertexBuffer;

        /// <summary>
        /// When set, the CPU-side array is dropped once the GPU allocation succeeds.
        /// </summary>
        public bool MoveToGpu;

        /// <summary>
        /// True when Vertices came from VoxelVertexAllocator and must be handed back there on
        /// release.
        /// </summary>
        public bool VertexDrawableAllocator;

        /// <summary>
        /// Uses AllocateSkipDynamic for the upload, and adds a wait in RenderPrepare for the
        /// long-lived heaps to become ready.
        /// </summary>
        public bool SkipDynamic;
        /// <summary>
        /// Draws through the line-list call, and counts as ready as soon as a buffer exists.
        /// </summary>
        public bool LineList;

        public VertexDrawable()
        {
        }

        public VertexDrawable(List<VoxelVertex> vertices)
        {
            // Copies the list into an unpooled array, so VertexDrawableAllocator stays false.
            Vertices = vertices.ToArray();
            VerticesCount = vertices.Count;
            VerticesOffset = 0;
        }

        internal VertexDrawable(VoxelVertex[] vertices, int offset, int verticesCount)
        {
            if (verticesCount < 0) throw new ArgumentOutOfRangeException("verticesCount");
            if (offset < 0) throw new ArgumentOutOfRangeException("offset");
            // A null array passes only when offset and count are both 0. For example, offset 4
            // with count 8 needs an array of at least 12 elements.
            if (offset + verticesCount > (vertices == null ? 0 : vertices.Length)) throw new ArgumentOutOfRangeException("vertices");
            Vertices = vertices;
            VerticesOffset = offset;
            VerticesCount = verticesCount;
        }

        public override void Render(DeviceContext context, ref Matrix4F matrix)
        {
            if (VertexBuffer != null) {
                if (LineList) {
                    context.DrawVertexReferenceLineList(ref matrix, VertexBuffer);
                } else {
                    context.DrawVertexReference(ref matrix, VertexBuffer);
                }
            } else {
                // A successful RenderPrepare leaves VertexBuffer set, so the recursive call takes
                // the drawing branch. If the allocation fails or a heap is not ready, nothing is
                // drawn this frame.
                if (VerticesCount != 0)
                    if (RenderPrepare(context)) Render(context, ref matrix);
            }
        }

        public override bool RenderPrepare(DeviceContext context)
        {
            if (VerticesCount == -1) throw new ObjectDisposedException("VertexDrawable");
            // The empty drawable never allocates GPU memory and is always ready.
            if (VerticesCount == 0) return true;
            if (VertexBuffer == null) {
                if (SkipDynamic) {
                    VertexBuffer = ClientContext.GpuResources.AllocateSkipDynamic(context.Graphics.GraphicsDevice, Vertices, VerticesOffset, VerticesCount);
                } else {
                    VertexBuffer = ClientContext.GpuResources.Allocate(context.Graphics.GraphicsDevice, Vertices, VerticesOffset, VerticesCount);
                }
                // A failed allocation reports not ready and keeps the CPU data, so the next call
                // tries again.
                if (VertexBuffer == null) return false;
                // After this step only the GPU copy remains, and a pooled array is handed back
                // first.
                if (MoveToGpu) {
                    if (VertexDrawableAllocator) {
                        Allocator.VoxelVertexAllocator.Release(ref Vertices);
                        VertexDrawableAllocator = false;
                    }
                    Vertices = null;
                }
            }
            if (SkipDynamic) {
                // Every link in the chain must have a ready long-lived heap before a skip-dynamic
                // drawable may draw.
                for (var e = VertexBuffer; e != null; e = e.Chain) {
                    if (e.LongLivedVertexStorageHeap != null && !e.LongLivedVertexStorageHeap.Ready) return false;
                }
            }
            return ReadyToRender();
        }

        private void EnsureNonEmpty()
        {
            // Vertices are checked in quads of four; within each quad all six pairs of positions
            // must differ, otherwise an exception is thrown.
            if (VerticesCount % 4 != 0) throw new Exception();
            for (var i = 0; i < VerticesCount; i += 4) {
                if
                (
                    !(
                        !(Vertices[i + VerticesOffset].Position == Vertices[i + VerticesOffset + 1].Position) &&
                        !(Vertices[i + VerticesOffset].Position == Vertices[i + VerticesOffset + 2].Position) &&
                        !(Vertices[i + VerticesOffset].Position == Vertices[i + VerticesOffset + 3].Position) &&
                        !(Vertices[i + VerticesOffset + 1].Position == Vertices[i + VerticesOffset + 2].Position) &&
                        !(Vertices[i + VerticesOffset + 1].Position == Vertices[i + VerticesOffset + 3].Position)
                    ) ||
                    Vertices[i + VerticesOffset + 2].Position == Vertices[i + VerticesOffset + 3].Position
                ) throw new Exception();
            }
        }

        public override unsafe void WriteToStream(MemoryStream stream)
        {
            if (VerticesCount == -1) throw new ObjectDisposedException("VertexDrawable");
            // Tag 0 marks vertex data, followed by the count and then the raw bytes of
            // VerticesCount structs taken from the offset. An empty drawable writes only the two
            // numbers.
            stream.WriteVlq(0);
            stream.WriteVlq(VerticesCount);
            if (VerticesCount == 0) return;
            fixed (void* ptr = &Vertices[VerticesOffset]) stream.WriteBinary(ptr, VerticesCount * sizeof(VoxelVertex));
        }

        public override void ResetContext()
        {
            // Returns the GPU allocation but keeps any CPU vertices still held, so a later
            // RenderPrepare can upload them again.
            if (VertexBuffer != null) ClientContext.GpuResources.Release(ref VertexBuffer);
            VertexBuffer = null;
        }

        private void ValidateGarbage()
        {
            // Runs only on the finalizer path: an instance collected while it still holds a GPU
            // buffer throws.
            if (VertexBuffer != null) throw new Exception();
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposing) ValidateGarbage();
            if (disposing) {
                // The shared empty drawable has count 0 and is skipped, so disposing it leaves it
                // usable.
                if (VerticesCount != 0) Cleanup();
            }
        }

        /// <summary>
        /// Puts the instance back into the -1 state that Bind expects, so it can return to the
        /// pool.
        /// </summary>
        private void Cleanup()
        {
            ResetContext();
            if (Vertices != null) {
                if (VertexDrawableAllocator) Allocator.VoxelVertexAllocator.Release(ref Vertices);
            }
            Vertices = null;
            VerticesCount = -1;
            VerticesOffset = -1;
            VertexBuffer = null;
            MoveToGpu = false;
            VertexDrawableAllocator = false;
            SkipDynamic = false;
            LineList = false;
        }

        public override Drawable Compile()
        {
            if (VerticesCount == -1) throw new ObjectDisposedException("VertexDrawable");
            // The copy starts at index 0 and is owned, so the result's array can be released to
            // the pool.
            var copy = Allocator.VoxelVertexAllocator.AllocateDirty(VerticesCount);
            for (var i = 0; i < VerticesCount; i++) {
                copy[i] = Vertices[VerticesOffset + i];
            }
            return Allocate(copy, 0, VerticesCount, true);
        }

        public Drawable Compile(ref Matrix4F matrix)
        {
            if (VerticesCount == -1) throw new ObjectDisposedException("VertexDrawable");
            var copy = Allocator.VoxelVertexAllocator.AllocateDirty(VerticesCount);
            for (var i = 0; i < VerticesCount; i++) {
                var voxelVertex = Vertices[VerticesOffset + i];
                var position = voxelVertex.Position.ToVector4();
                // Positions are transformed as row vectors, with the translation in the fourth
                // row. For example, M41 = 2 and X = 1 under identity rotation gives x = 3; W is
                // kept as it is.
                var x = position.X * matrix.M11 + position.Y * matrix.M21 + position.Z * matrix.M31 + matrix.M41;
                var y = position.X * matrix.M12 + position.Y * matrix.M22 + position.Z * matrix.M32 + matrix.M42;
                var z = position.X * matrix.M13 + position.Y * matrix.M23 + position.Z * matrix.M33 + matrix.M43;
                // Results are packed back into Byte4, so transformed coordinates have to fit its
                // byte range.
                copy[i] = new VoxelVertex(new Byte4(x, y, z, position.W), voxelVertex.Color, voxelVertex.Lighting, voxelVertex.Emissive);
            }
            return Allocate(copy, 0, VerticesCount, true);
        }

        public override void CompileToVertexBuilder(VertexDrawableBuilder builder, ref Matrix4F matrix, Vector4F[] lighting, Vector4F[] emissives, ColorCorrection filter, float? zbias, uint? emissive, int bottomCutOff)
        {
            if (VerticesCount == -1) throw new ObjectDisposedException("VertexDrawable");
            builder.Append(this, ref matrix, lighting, emissives, filter, zbias, emissive, bottomCutOff);
        }

        public static VertexDrawable ToVertexDrawable(Drawable d)
        {
            var vertexDrawable = d as VertexDrawable;
            if (vertexDrawable != null) return vertexDrawable;
            // Any other drawable is flattened under the identity matrix, with no lighting,
            // emissives, filter, z bias, emissive or cut-off.
            var builder = new VertexDrawableBuilder();
            d.CompileToVertexBuilder(builder, ref Matrix4F.Identity, null, null, null, null, null, 0);
            return builder.ToDrawable();
        }

        public static VertexDrawable Allocate(VoxelVertex[] vertices, int vertexOffset, int vertexCount, bool vertexDrawableAllocator)
        {
            // An empty request releases an owned array and returns the shared NullVertexDrawable
            // instead of a pooled instance.
            if (vertexCount == 0) {
                if (vertexDrawableAllocator && vertices != null) Allocator.VoxelVertexAllocator.Release(ref vertices);
                return DefaultDrawableAllocator.NullVertexDrawable;
            }
            var drawable = Allocator.VertexDrawableAllocator.Allocate();
            drawable.Bind(vertices, vertexOffset, vertexCount, vertexDrawableAllocator);
            return drawable;
        }

        public static void Release(ref VertexDrawable drawable)
        {
            // The shared empty drawable is never cleaned up or pooled; only the caller's reference
            // is cleared.
            if (drawable.VerticesCount == 0) {
                drawable = null;
                return;
            }
            drawable.Cleanup();
            Allocator.VertexDrawableAllocator.Release(ref drawable);
        }

        private void Bind(VoxelVertex[] vertices, int vertexOffset, int vertexCount, bool vertexDrawableAllocator)
        {
            // A pooled instance must be in the cleaned -1 state; binding one that still holds data
            // throws.
            if (VerticesCount != -1) throw new Exception();
            Vertices = vertices;
            VerticesOffset = vertexOffset;
            VerticesCount = vertexCount;
            VertexDrawableAllocator = vertexDrawableAllocator;
        }

        public unsafe void CompressedWriteToStream(MemoryStream stream, bool highCompression)
        {
            if (VerticesCount == -1) throw new ObjectDisposedException("VertexDrawable");
            if (VerticesCount % 4 != 0) throw new Exception("Expected vertex count to be a multiple of 4");
            // Zero vertices write nothing, not even a header, and InstanceFromCompressedStream
            // maps length 0 back to the empty drawable.
            if (VerticesCount == 0) return;
            byte[] encoded;
            int encodedLength;
            var slice = Vertices;
            // The codec encodes from index 0, so a slice that starts elsewhere is first copied
            // into a temporary pooled array.
            if (VerticesOffset != 0) {
                slice = Allocator.VoxelVertexAllocator.AllocateDirty(VerticesCount);
                Array.Copy(Vertices, VerticesOffset, slice, 0, VerticesCount);
            }
            VertexDrawableCodec.Encode(slice, VerticesCount, out encoded, out encodedLength);
            if (VerticesOffset != 0) Allocator.VoxelVertexAllocator.Release(ref slice);
            var maxLength = LZ4Codec.MaximumOutputLength(encodedLength);
            // The stream is grown to the worst-case size so that GetBuffer exposes room for the
            // header and the LZ4 output, both written through pointers. It is trimmed to the real
            // size at the end.
            stream.SetLength(stream.Position + 4L + maxLength);
            var buffer = stream.GetBuffer();
            var position = (int)stream.Seek(0L, SeekOrigin.Current);
            // The header holds the negated encoded length in machine byte order. A negative value
            // tells the reader that the payload went through VertexDrawableCodec.
            fixed (byte* header = &buffer[position]) {
                *(int*)header = -encodedLength;
            }
            int compressedLength;
            fixed (byte* source = &encoded[0]) {
                fixed (byte* target = &buffer[position + 4]) {
                    var encodeContext = Allocator.LZ4EncodeContextAllocator.Allocate();
                    if (highCompression) {
                        compressedLength = LZ4Codec.Encode32HC(encodeContext, source, target, encodedLength, maxLength);
                    } else {
                        compressedLength = LZ4Codec.Encode32(encodeContext, source, target, encodedLength, maxLength);
                    }
                    Allocator.LZ4EncodeContextAllocator.Release(ref encodeContext);
                }
            }
            Allocator.ByteAllocator.Release(ref encoded);
            // The pointer writes did not move Position, so the end is computed from it. For
            // example, position 10 with 300 compressed bytes ends at 314.
            var end = stream.Position + 4L + compressedLength;
            stream.SetLength(end);
            stream.Position = end;
        }

        public static unsafe VertexDrawable InstanceFromCompressedStream(byte[] compressedData, int offset, int length)
        {
            if (length == 0) return DefaultDrawableAllocator.NullVertexDrawable;
            if (length < 4) throw new Exception();
            // The whole range, header included, must lie inside compressedData.
            if (offset < 0 || offset > compressedData.Length - length) throw new ArgumentOutOfRangeException("offset");
            int dataLength;
            fixed (byte* header = &compressedData[offset]) dataLength = *(int*)header;
            // int.MinValue has no positive counterpart as an int, so it cannot be turned into a
            // length.
            if (dataLength == int.MinValue) throw new Exception();
            var payloadLength = dataLength < 0 ? -(long)dataLength : dataLength;
            // LZ4 cannot expand data more than about 255-fold, so a larger claimed size is
            // rejected before allocating. With length 104, the payload may be at most 25,500
            // bytes.
            if (payloadLength > (length - 4) * 255L) throw new Exception();
            VoxelVertex[] vertices;
            int vertexCount;
            // Negative header: the LZ4 data decodes to codec bytes, which Decode turns into
            // vertices and a count.
            if (dataLength < 0) {
                dataLength = -dataLength;
                var decoded = Allocator.ByteAllocator.AllocateDirty(dataLength);
                fixed (byte* source = &compressedData[offset + 4]) {
                    fixed (byte* target = decoded) LZ4Codec.Decode32(source, length - 4, target, dataLength);
                }
                VertexDrawableCodec.Decode(decoded, out vertices, out vertexCount);
                Allocator.ByteAllocator.Release(ref decoded);
            } else {
                // Positive header: the LZ4 data covers raw vertex bytes, whose size must be a
                // whole number of VoxelVertex structs.
                if (dataLength % sizeof(VoxelVertex) != 0) throw new Exception();
                vertexCount = dataLength / sizeof(VoxelVertex);
                vertices = Allocator.VoxelVertexAllocator.AllocateDirty(vertexCount);
                fixed (byte* source = &compressedData[offset + 4]) {
                    fixed (VoxelVertex* target = vertices) LZ4Codec.Decode32(source, length - 4, (byte*)target, dataLength);
                }
            }
            return Allocate(vertices, 0, vertexCount, true);
        }

        public bool ReadyToRender()
        {
            if (VerticesCount == 0) return true;
            if (VertexBuffer == null) return false;
            if (LineList) return true;
            // A link that has only a long-lived heap waits until that heap is ready; a link with a
            // short-lived heap counts as ready at once.
            for (var vertexReference = VertexBuffer; vertexReference != null; vertexReference = vertexReference.Chain) {
                if (vertexReference.ShortLivedVertexStorageHeap == null && vertexReference.LongLivedVertexStorageHeap != null)
                    if (!vertexReference.LongLivedVertexStorageHeap.Ready) return false;
            }
            return true;
        }
    }
}
