/*
 * Holds the shared empty drawables and reads drawables back from streams that hold a
 * variable-length count followed by the raw vertex bytes. Each reader comes in two forms that
 * differ only for a zero count: one returns the shared empty instance, and the EmptyAsNull form
 * returns null.
 */
using System.IO;
using Plukit.Base;
using static Dornenor.Allocator;

namespace Dornenor.Draw
{
	public static class DefaultDrawableAllocator
	{
		/// <summary>
		/// Every zero-count read returns these same instances, so one object stands for all empty
		/// drawables of its type.
		/// </summary>
		public static readonly VertexDrawable NullVertexDrawable = new VertexDrawable(null, 0, 0);
	    public static readonly CompactVertexDrawable NullCompactVertexDrawable = new CompactVertexDrawable(null, 0, 0);

        public static unsafe VertexDrawable VertexDrawableFromStream(MemoryStream stream)
        {
            int length = (int)stream.ReadVlq();
            if (length == 0) {
                return NullVertexDrawable;
            }
            // A dirty pooled array is acceptable because ReadBinary overwrites the first length
            // entries, and the count, not the array's length, is passed on.
            VoxelVertex[] vertices = VoxelVertexAllocator.AllocateDirty(length);
            fixed (VoxelVertex* p = vertices) {
                stream.ReadBinary((void*)p, length * sizeof(VoxelVertex));
            }
            return VertexDrawable.Allocate(vertices, 0, length, true);
        }

        public static unsafe VertexDrawable VertexDrawableInstanceFromStreamEmptyAsNull(MemoryStream stream)
        {
            int length = (int)stream.ReadVlq();
            if (length == 0) {
                return null;
            }
            VoxelVertex[] vertices = VoxelVertexAllocator.AllocateDirty(length);
            fixed (VoxelVertex* p = vertices) {
                stream.ReadBinary((void*)p, length * sizeof(VoxelVertex));
            }
            return VertexDrawable.Allocate(vertices, 0, length, true);
        }

        public static unsafe CompactVertexDrawable CompactVertexDrawableFromStream(MemoryStream stream)
        {
            int length = (int)stream.ReadVlq();
            if (length == 0) {
                return NullCompactVertexDrawable;
            }
            // Compact vertices get a plain new array, so the resulting drawable keeps
            // CompactVertexDrawableAllocator false and never returns the array to a pool.
            var vertices = new CompactVoxelVertex[length];
            fixed (CompactVoxelVertex* p = vertices) {
                stream.ReadBinary(p, length * sizeof(CompactVoxelVertex));
            }
            return new CompactVertexDrawable(vertices, 0, length);
        }

        public static unsafe CompactVertexDrawable CompactVertexDrawableInstanceFromStreamEmptyAsNull(MemoryStream stream)
        {
            int length = (int)stream.ReadVlq();
            if (length == 0) {
                return null;
            }
            var vertices = new CompactVoxelVertex[length];
            fixed (CompactVoxelVertex* p = vertices) {
                stream.ReadBinary(p, length * sizeof(CompactVoxelVertex));
            }
            return new CompactVertexDrawable(vertices, 0, length);
        }
	}
}
