/*
 * Collects drawables to be merged into one vertex drawable, each queued with its own matrix,
 * lighting, emissives, color filter, z-bias, emissive override and bottom cut-off. It also holds a
 * face sorter that reorders quads by a depth-along-normal key. Its sort buffers are reused across
 * calls, and PreAllocate can size them ahead. Empty drawables are never queued, so every queued
 * entry contributes at least one vertex.
 */
using System.Runtime;
using System.Runtime.CompilerServices;
using Plukit.Base;

namespace Dornenor.Draw {

    public sealed partial class VertexDrawableBuilder {

        /// <summary>
        /// Entries keep insertion order, and each one has exactly one of its two drawable fields
        /// set.
        /// </summary>
        private readonly System.Collections.Generic.Queue<Entry> _parts = new System.Collections.Generic.Queue<Entry>();

        public void Append(VertexDrawable drawable, ref Matrix4F matrix, Plukit.Base.Vector4F[] lighting, Plukit.Base.Vector4F[] emissives, ColorCorrection filter, float? zbias, uint? emissive, int bottomCutOff) {
            if (drawable.VerticesCount > 0)
                _parts.Enqueue(new Entry(drawable, null, ref matrix, lighting, emissives, filter, zbias, emissive, bottomCutOff));
        }

        public void Append(CompactVertexDrawable drawable, ref Matrix4F matrix, Plukit.Base.Vector4F[] lighting, Plukit.Base.Vector4F[] emissives, ColorCorrection filter, float? zbias, uint? emissive, int bottomCutOff) {
            if (drawable.VerticesCount > 0)
                _parts.Enqueue(new Entry(null, drawable, ref matrix, lighting, emissives, filter, zbias, emissive, bottomCutOff));
        }

        public VertexDrawable ToDrawable() {
            return ToDrawable(true);
        }

        /// <summary>
        /// Scratch buffers shared by every Sort call: one key and one original face index per face
        /// of four vertices.
        /// </summary>
        private uint[] _sortKey;
        private int[] _sortIndex;

        /// <summary>
        /// Sizes the scratch buffers exactly to verticesCount / 4 faces; Sort still grows them if a
        /// later call needs more.
        /// </summary>
        public void PreAllocate(int verticesCount) {
            _sortKey = new uint[verticesCount / 4];
            _sortIndex = new int[verticesCount / 4];
        }

        /// <summary>
        /// Treats every four consecutive vertices as one face and copies the faces into sorted in
        /// ascending key order. Both arrays need room for facesCount * 4 vertices. When the scratch
        /// buffers are too small they are replaced with the next power of two from 1024 up, so 1500
        /// faces allocate 2048.
        /// </summary>
        private unsafe void Sort(VoxelVertex[] vertices, VoxelVertex[] sorted, int verticesCount) {
            var facesCount = verticesCount / 4;
            if (_sortKey == null || _sortKey.Length < facesCount) {
                int allocate = 1024;
                while (allocate < facesCount) allocate *= 2;
                _sortKey = new uint[allocate];
                _sortIndex = new int[allocate];
            }
            fixed (uint* itemsp = _sortKey) {
                fixed (int* verticesp = _sortIndex) {
                    fixed (VoxelVertex* verticesCopyp = vertices) {
                        fixed (VoxelVertex* sortedp = sorted) {
                            for (var i = 0; i < facesCount; i++) {
                                // Only the first vertex of each face is used to compute its key.
                                var vertex = verticesCopyp[i * 4];
                                uint key;
                                // The top byte of the packed color holds the face axis, and the
                                // packed position holds X, Y and Z in its low, middle and high
                                // bytes. Positive faces use 255 minus the coordinate, so a +X face
                                // at x=200 gets key 55 and one at x=10 gets 245. Negative faces
                                // use the coordinate itself. Any other axis value gets 128.
                                switch ((Axis)(int)(vertex.Color.PackedValue >> 24)) {
                                    case Axis.PositiveX: key = 255 - (vertex.Position.PackedValue & 0xFF); break;
                                    case Axis.NegativeX: key = vertex.Position.PackedValue & 0xFF; break;
                                    case Axis.PositiveY: key = 255 - ((vertex.Position.PackedValue >> 8) & 0xFF); break;
                                    case Axis.NegativeY: key = (vertex.Position.PackedValue >> 8) & 0xFF; break;
                                    case Axis.PositiveZ: key = 255 - ((vertex.Position.PackedValue >> 16) & 0xFF); break;
                                    case Axis.NegativeZ: key = (vertex.Position.PackedValue >> 16) & 0xFF; break;
                                    default: key = 128; break;
                                }
                                // The depth byte goes in the top eight bits and the first vertex's
                                // X, Y and Z fill the rest. A -Z face starting at (3,5,7) gets key
                                // 0x07070503, so depth dominates and position breaks ties.
                                key = (key << 24) | (vertex.Position.PackedValue & 0x00FFFFFF);
                                itemsp[i] = key; verticesp[i] = i;
                            }
                            // Sorts keys and face indices together, so after this verticesp[i]
                            // names the original face that belongs in slot i.
                            QuickSort(itemsp, verticesp, 0, facesCount - 1);
                            // Copies the four vertices of each face as a block, which keeps the
                            // corners of every face together and in their original order.
                            for (var i = 0; i < facesCount; i++) {
                                var sourceOffset = (verticesp[i]) * 4;
                                var destinationOffset = (i) * 4;
                                sortedp[destinationOffset++] = verticesCopyp[sourceOffset++];
                                sortedp[destinationOffset++] = verticesCopyp[sourceOffset++];
                                sortedp[destinationOffset++] = verticesCopyp[sourceOffset++];
                                sortedp[destinationOffset] = verticesCopyp[sourceOffset];
                            }
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        private static unsafe void QuickSort(uint* items, int* vertices, int low, int high) {
            while (true) {
                int start = low, stop = high;
                var pivot = items[(low + high) / 2];
                do {
                    while (items[start] < pivot) start += 1;
                    while (items[stop] > pivot) stop -= 1;
                    if (start <= stop) {
                        {
                            uint swapItem = items[start];
                            items[start] = items[stop];
                            items[stop] = swapItem;
                        }
                        {
                            int swapItem = vertices[start];
                            vertices[start] = vertices[stop];
                            vertices[stop] = swapItem;
                        }
                        start += 1; stop -= 1;
                    }
                } while (start <= stop);
                // When both sides still need sorting, it recurses on the left part and loops on
                // the right. When only the left remains it loops on it, which keeps recursion to
                // one side per level.
                if (low < stop)
                    if (start < high) QuickSort(items, vertices, low, stop);
                    else { high = stop; continue; }
                if (start < high) { low = start; } else break;
            }
        }

        /// <summary>
        /// Each entry adds the count of whichever drawable it holds, so the total is the number of
        /// vertices the merged result will have.
        /// </summary>
        public int CountVertices()
        {
            int count = 0;
            foreach (var part in _parts)
            {
                if (part.Drawable != null)
                    count += part.Drawable.VerticesCount;
                else
                    count += part.CompactDrawable.VerticesCount;
            }
            return count;
        }

        public void Clear() {
            if (_parts.Count > 0)
                _parts.Clear();
        }

        /// <summary>
        /// Per-part snapshot of the Append arguments; the matrix is copied by value, so later
        /// changes to the caller's matrix do not affect queued parts.
        /// </summary>
        private struct Entry {
            public VertexDrawable Drawable;
            public CompactVertexDrawable CompactDrawable;
            public ColorCorrection Filter;
            public Plukit.Base.Vector4F[] Lighting;
            public Plukit.Base.Vector4F[] Emissives;
            public Matrix4F Matrix;
            public float? ZBias;
            public uint? Emissive;
            public int BottomCutOff;

            public RootedColor DefaultLighting;
            public RootedColor DefaultEmissives;

            public Entry(VertexDrawable drawable, CompactVertexDrawable compactDrawable, ref Matrix4F matrix, Plukit.Base.Vector4F[] lighting, Plukit.Base.Vector4F[] emissives, ColorCorrection filter, float? zbias, uint? emissive, int bottomCutOff) {
                Drawable = drawable;
                CompactDrawable = compactDrawable;
                Matrix = matrix;
                Lighting = lighting;
                Emissives = emissives;
                Filter = filter;
                ZBias = zbias;
                Emissive = emissive;
                BottomCutOff = bottomCutOff;
                // Defaults are white for lighting and black for emissives.
                DefaultLighting = RootedColor.White;
                DefaultEmissives = RootedColor.Black;
            }
        }

    }

}
