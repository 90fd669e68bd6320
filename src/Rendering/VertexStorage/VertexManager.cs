/*
 * Places voxel vertex data into long-lived and short-lived vertex storage, splitting large batches
 * into a chain of references of at most HeapChunkVerticesCount vertices each, and frees such
 * chains. Allocate fills both storages for every link, while AllocateSkipDynamic fills only the
 * long-lived one. A failure part way releases what that call allocated and returns null.
 * StartOfFrame and BeforePresent forward the per-frame calls to both storages.
 */
using System.Collections.Concurrent;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Trace;

namespace Dornenor.Rendering.VertexStorage
{
    public class VertexManager
    {
        private readonly ShortLivedVertexStorage _shortLivedStorage;
        private readonly LongLivedVertexStorage _longLivedStorage;

        public VertexManager()
        {
            _shortLivedStorage = new ShortLivedVertexStorage(Constants.HeapChunkVerticesCount, Constants.ShortLivedHeaps);
            _longLivedStorage = new LongLivedVertexStorage(Constants.HeapChunkVerticesCount, Constants.LongLivedHeaps);
        }

        /// <summary>
        /// Each call stores up to one chunk and recurses for the rest, so a batch of 2.5 chunks
        /// becomes three linked references holding a full chunk, a full chunk and half a chunk.
        /// </summary>
        public VertexReference AllocateSkipDynamic(GraphicsDevice graphicsDevice, VoxelVertex[] data, int offset, int count)
        {
            int heapCount = System.Math.Min(count, Constants.HeapChunkVerticesCount);

            VertexReference ret = Allocator.VertexReferenceAllocator.Allocate();

            ret.Count = heapCount;
            ret.ShortLived = false;

            // On failure the reference is released before returning null, which frees any heap it
            // already holds and gives it back to the reference allocator.
            if (!_longLivedStorage.Allocate(ret, data, offset, heapCount))
            {
                Release(ref ret);
                return null;
            }

            count -= heapCount;
            offset += heapCount;

            if (count > 0)
            {
                ret.Chain = AllocateSkipDynamic(graphicsDevice, data, offset, count);
                // A failed recursive call has already released its own links, so only this link is
                // released here.
                if (ret.Chain == null)
                {
                    Release(ref ret);
                    return null;
                }
            }

            return ret;
        }

        public VertexReference Allocate(GraphicsDevice graphicsDevice, VoxelVertex[] data, int offset, int count)
        {
            int heapCount = System.Math.Min(count, Constants.HeapChunkVerticesCount);

            VertexReference ret = Allocator.VertexReferenceAllocator.Allocate();

            ret.Count = heapCount;
            ret.ShortLived = false;

            if (!_longLivedStorage.Allocate(ret, data, offset, heapCount))
            {
                Release(ref ret);
                return null;
            }

            count -= heapCount;
            offset += heapCount;

            if (count > 0)
            {
                ret.Chain = Allocate(graphicsDevice, data, offset, count);
                if (ret.Chain == null)
                {
                    Release(ref ret);
                    return null;
                }
            }

            // The offset is moved back to this link's start so the short-lived copy takes the same
            // vertices; the long-lived copy and the rest of the chain are built first.
            offset -= heapCount;

            _shortLivedStorage.Allocate(ret, graphicsDevice, data, offset, heapCount);

            return ret;
        }

        /// <summary>
        /// Same splitting as the VoxelVertex overload, for compact vertices; the lighting and
        /// emissive colours go with every link.
        /// </summary>
        public VertexReference AllocateSkipDynamic(GraphicsDevice graphicsDevice, CompactVoxelVertex[] data, int offset, int count, RootedColor lighting, RootedColor emissive)
        {
            int heapCount = System.Math.Min(count, Constants.HeapChunkVerticesCount);

            VertexReference ret = Allocator.VertexReferenceAllocator.Allocate();

            ret.Count = heapCount;
            ret.ShortLived = false;

            if (!_longLivedStorage.Allocate(ret, data, offset, heapCount, lighting, emissive))
            {
                Release(ref ret);
                return null;
            }

            count -= heapCount;
            offset += heapCount;

            if (count > 0)
            {
                ret.Chain = AllocateSkipDynamic(graphicsDevice, data, offset, count, lighting, emissive);
                if (ret.Chain == null)
                {
                    Release(ref ret);
                    return null;
                }
            }

            return ret;
        }

        public VertexReference Allocate(GraphicsDevice graphicsDevice, CompactVoxelVertex[] data, int offset, int count, RootedColor lighting, RootedColor emissive)
        {
            int heapCount = System.Math.Min(count, Constants.HeapChunkVerticesCount);

            VertexReference ret = Allocator.VertexReferenceAllocator.Allocate();

            ret.Count = heapCount;
            ret.ShortLived = false;

            if (!_longLivedStorage.Allocate(ret, data, offset, heapCount, lighting, emissive))
            {
                Release(ref ret);
                return null;
            }

            count -= heapCount;
            offset += heapCount;

            if (count > 0)
            {
                ret.Chain = Allocate(graphicsDevice, data, offset, count, lighting, emissive);
                if (ret.Chain == null)
                {
                    Release(ref ret);
                    return null;
                }
            }
            
            offset -= heapCount;

            // A failed short-lived copy releases this link, its long-lived heap and its chain, and
            // returns null.
            if (!_shortLivedStorage.Allocate(ret, graphicsDevice, data, offset, heapCount, lighting, emissive))
            {
                Release(ref ret);
                return null;
            }

            return ret;
        }

        /// <summary>
        /// Releases a link from each storage whose heap it still holds, clears those heap fields,
        /// releases the chain recursively, and gives the reference back to the allocator; a null
        /// heap field skips that storage.
        /// </summary>
        public void Release(ref VertexReference reference)
        {
            if (reference.ShortLivedVertexStorageHeap != null)
            {
                _shortLivedStorage.Release(reference);
                reference.ShortLivedVertexStorageHeap = null;
            }

            if (reference.LongLivedVertexStorageHeap != null)
            {
                _longLivedStorage.Release(reference);
                reference.LongLivedVertexStorageHeap = null;
            }

            if (reference.Chain != null)
            {
                Release(ref reference.Chain);
                reference.Chain = null;
            }

            // The reference object is returned last, after every heap and chain link is freed.
            Allocator.VertexReferenceAllocator.Release(ref reference);
        }

        public void BeforePresent(GraphicsDevice graphicsDevice)
        {
            _shortLivedStorage.BeforePresent(graphicsDevice);
            _longLivedStorage.BeforePresent(graphicsDevice);
        }

        public void StartOfFrame(GraphicsDevice graphicsDevice)
        {
            using (new TraceScope(TraceKeys.VertexManager_StartOfFrame))
            {
                _shortLivedStorage.StartOfFrame(graphicsDevice);
                _longLivedStorage.StartOfFrame(graphicsDevice);
            }

            // Lost surfaces are detected through the long-lived storage only, and both storages
            // release all their surfaces before either one rebuilds.
            if (_longLivedStorage.CheckLostSurface(graphicsDevice))
            {
                using (new TraceScope(TraceKeys.VertexManager_ReleaseLostSurfaces))
                {
                    _shortLivedStorage.ReleaseLostSurfaces(graphicsDevice);
                    _longLivedStorage.ReleaseLostSurfaces(graphicsDevice);

                    _shortLivedStorage.RebuildLostSurfaces(graphicsDevice);
                    _longLivedStorage.RebuildLostSurfaces(graphicsDevice);
                }
            }
        }

        /// <summary>
        /// Busy and HighMemoryWarning report only the long-lived storage's state.
        /// </summary>
        public bool Busy()
        {
            return _longLivedStorage.Busy();
        }

        public bool HighMemoryWarning()
        {
            return _longLivedStorage.HighMemoryWarning();
        }
    }

    /// <summary>
    /// One link of a vertex allocation: Count vertices at the given offset in each heap, a null
    /// heap meaning nothing is held in that storage, and Chain pointing to the next link or null at
    /// the end.
    /// </summary>
    public class VertexReference
    {
        public bool ShortLived;
        public int Count;
        public ShortLivedVertexStorageHeap ShortLivedVertexStorageHeap;
        public int ShortLivedVertexStorageHeapOffset;
        public LongLivedVertexStorageHeap LongLivedVertexStorageHeap;
        public int LongLivedVertexStorageHeapOffset;
        public VertexReference Chain;
    }
}
