/*
 * Pools dynamic vertex buffers whose vertices are written straight to the GPU at allocation.
 * Allocation appends at a running head in the current heap and opens a free heap when that one is
 * full. Releasing a reference frees no space; instead, BeforePresent returns a whole heap to the
 * free stack once it has no references and its last use has been committed. Long-lived heaps
 * release references from here once their own upload is ready.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Trace;

namespace Dornenor.Rendering.VertexStorage {
	internal class ShortLivedVertexStorage {
		private ShortLivedVertexStorageHeap _current;
		private readonly int _heapChunkVerticesCount;
		private readonly int _heaps;
		/// <summary>
		/// Heaps that have handed out space, including _current, until BeforePresent recycles them.
		/// </summary>
		private readonly Lyst<ShortLivedVertexStorageHeap> _activeHeaps = new Lyst<ShortLivedVertexStorageHeap>();
		private readonly Stack<ShortLivedVertexStorageHeap> _freeHeaps = new Stack<ShortLivedVertexStorageHeap>();
		private bool _allocatedHeaps;

		public ShortLivedVertexStorage(int heapChunkVerticesCount, int heaps) {
			_heapChunkVerticesCount = heapChunkVerticesCount;
			_heaps = heaps;
		}
		/// <summary>
		/// Each scan recycles at most one heap and then restarts, until a scan frees none; _current
		/// is skipped so allocation can keep appending to it.
		/// </summary>
		public void BeforePresent(GraphicsDevice graphicsDevice) {
			for(;;) {
				var count = _activeHeaps.Count;
				foreach(var heap in _activeHeaps) {
					if(heap == _current) {
						continue;
					}
					if(heap.IsRecyclable()) {
						heap.Recycle();
						_activeHeaps.Remove(heap);
						_freeHeaps.Push(heap);
						break;
					}
				}
				if(_activeHeaps.Count == count) {
					break;
				}
			}
		}

		public bool Allocate(VertexReference reference, GraphicsDevice graphicsDevice, VoxelVertex[] data, int offset, int count) {
			if(_current == null || !_current.TryAllocate(data, offset, count, reference)) {
				// Returns false when no free heap is left; the full heap stays in the active list
				// until its references are gone.
				if(_freeHeaps.Count == 0) {
					return false;
				}

				_current = _freeHeaps.Pop();
				_activeHeaps.Add(_current);
				// Fails only when count exceeds a whole heap.
				if(!_current.TryAllocate(data, offset, count, reference)) {
					throw new Exception("Failed to allocate " + count);
				}
			}

			return true;
		}

		public bool Allocate(VertexReference reference, GraphicsDevice graphicsDevice, CompactVoxelVertex[] data, int offset, int count, RootedColor lighting, RootedColor emissive) {
			if(_current == null || !_current.TryAllocate(data, offset, count, lighting, emissive, reference)) {
				if(_freeHeaps.Count == 0) {
					return false;
				}

				_current = _freeHeaps.Pop();
				_activeHeaps.Add(_current);
				if(!_current.TryAllocate(data, offset, count, lighting, emissive, reference)) {
					throw new Exception("Failed to allocate " + count);
				}
			}

			return true;
		}

		public void Release(VertexReference reference) {
			MustBeOnRenderThread.Check();
			reference.ShortLivedVertexStorageHeap.Release(reference);
		}

		/// <summary>
		/// Heaps are created on the first call only; this pool never grows.
		/// </summary>
		public void StartOfFrame(GraphicsDevice graphicsDevice) {
			if(!_allocatedHeaps) {
				_allocatedHeaps = true;
				for(var i = 0; i < _heaps; i++) {
					_freeHeaps.Push(new ShortLivedVertexStorageHeap(graphicsDevice, _heapChunkVerticesCount));
				}
			}
		}

		public void ReleaseLostSurfaces(GraphicsDevice graphicsDevice) {

			foreach(var buffer in _activeHeaps) {
				buffer.ReleaseLostSurfaces(graphicsDevice);
			}

			foreach(var buffer in _freeHeaps) {
				buffer.ReleaseLostSurfaces(graphicsDevice);
			}
		}

		public void RebuildLostSurfaces(GraphicsDevice graphicsDevice) {

			foreach(var buffer in _activeHeaps) {
				buffer.RebuildLostSurfaces(graphicsDevice);
			}

			foreach(var buffer in _freeHeaps) {
				buffer.RebuildLostSurfaces(graphicsDevice);
			}
		}
	}

	public class ShortLivedVertexStorageHeap : IDisposable {
		public DynamicVertexBuffer Buffer;
		private readonly int _capacity;
		/// <summary>
		/// Live references; recycling waits until this is empty.
		/// </summary>
		public readonly HashSet<VertexReference> References = new HashSet<VertexReference>();
		/// <summary>
		/// Next free vertex offset; it only advances until Recycle resets it to 0.
		/// </summary>
		private int _allocationHead;
		public int LastUsed;
		/// <summary>
		/// Static scratch array shared by every heap and sized to the largest capacity created,
		/// used to expand compact vertices before upload.
		/// </summary>
		private static VoxelVertex[] _staging;
		
		public ShortLivedVertexStorageHeap(GraphicsDevice graphicsDevice, int capacity) {
			Buffer = new DynamicVertexBuffer(graphicsDevice, VoxelVertex.VertexDeclaration, capacity, BufferUsage.WriteOnly);
			LastUsed = ClientContext.GpuResources.CurrentFrameIndex;
			_capacity = capacity;
			if(_staging == null || _staging.Length < capacity) _staging = new VoxelVertex[capacity]; 
		}

		public bool IsLost() {
			return Buffer == null || Buffer.IsContentLost;
		}

		public void Dispose() {
			Buffer.Dispose();
		}

		/// <summary>
		/// A heap with references stamps LastUsed with the current frame; once empty, it becomes
		/// recyclable after that frame is committed.
		/// </summary>
		public bool IsRecyclable() {
			if(References.Count > 0) {
				LastUsed = ClientContext.GpuResources.CurrentFrameIndex;
				return false;
			}

			return LastUsed < ClientContext.GpuResources.CommitedFrameIndex;
		}

		/// <summary>
		/// Writes at the current head with NoOverwrite; because the head only advances until
		/// Recycle, each write lands in a region not written since the heap was last recycled.
		/// </summary>
		public unsafe bool TryAllocate(VoxelVertex[] data, int offset, int count, VertexReference result) {

			if(_allocationHead + count > _capacity) {
				return false;
			}

			LastUsed = ClientContext.GpuResources.CurrentFrameIndex;
			References.Add(result);
			result.ShortLivedVertexStorageHeap = this;
			result.ShortLivedVertexStorageHeapOffset = _allocationHead;
			_allocationHead += count;

			var sizeOfVertex = sizeof(VoxelVertex);

			// The first write into a heap, at offset 0, is traced under its own key.
			using (new TraceScope(result.ShortLivedVertexStorageHeapOffset == 0 ? TraceKeys.ShortLivedVertexStorage_SetDataHead : TraceKeys.ShortLivedVertexStorage_SetData)) {
				fixed (VoxelVertex* voxelDataPtr = &data[offset]) {
					Buffer.SetDataPointerEXT(result.ShortLivedVertexStorageHeapOffset * sizeOfVertex, (IntPtr)voxelDataPtr, sizeof(VoxelVertex) * count, SetDataOptions.NoOverwrite);
				}
			}
			ClientContext.GpuResources.BytesMovedThisFrame += count;
			return true;
		}

		public unsafe bool TryAllocate(CompactVoxelVertex[] data, int offset, int count, RootedColor lighting, RootedColor emissive, VertexReference result) {

			if(_allocationHead + count > _capacity) {
				return false;
			}

			LastUsed = ClientContext.GpuResources.CurrentFrameIndex;
			References.Add(result);
			result.ShortLivedVertexStorageHeap = this;
			result.ShortLivedVertexStorageHeapOffset = _allocationHead;
			_allocationHead += count;

			fixed (CompactVoxelVertex* dataPtr = &data[offset]) {
				// Conversion fills the shared staging array from its start, and only count
				// vertices are uploaded from it.
				fixed (VoxelVertex* toPtr = _staging) {
					var fromPtr = dataPtr;
					var toPtrPtr = toPtr;
					VoxelVertex v;
					v.Lighting = lighting;
					v.Emissive = emissive;
					int i = count;
					while (i > 0) {
						v.Position = fromPtr->Position;
						v.Color = fromPtr->Color;
						*toPtrPtr = v;
						i--; fromPtr++; toPtrPtr++;
					}
				}
			}

			var sizeOfVertex = sizeof(VoxelVertex);

			using (new TraceScope(result.ShortLivedVertexStorageHeapOffset == 0 ? TraceKeys.ShortLivedVertexStorage_SetDataHead : TraceKeys.ShortLivedVertexStorage_SetData)) {
				fixed (VoxelVertex* voxelDataPtr = _staging) {
					Buffer.SetDataPointerEXT(result.ShortLivedVertexStorageHeapOffset * sizeOfVertex, (IntPtr)voxelDataPtr, sizeof(VoxelVertex) * count, SetDataOptions.NoOverwrite);
				}
			}
			ClientContext.GpuResources.BytesMovedThisFrame += count;
			return true;
		}

		/// <summary>
		/// Only rewinds the head; BeforePresent calls this after IsRecyclable returns true.
		/// </summary>
		public void Recycle() {
			_allocationHead = 0;
		}

		/// <summary>
		/// The space stays used until the whole heap is recycled.
		/// </summary>
		public void Release(VertexReference reference) {
			if(!References.Remove(reference)) {
				throw new Exception("Tried to release VertexReference from ShortLivedVertexStorageHeap but wasn't referenced.");
			}

			reference.ShortLivedVertexStorageHeap = null;
		}

		public void ReleaseLostSurfaces(GraphicsDevice graphicsDevice) {
			// Disposes only when the buffer reports its contents lost.
			if (Buffer != null && Buffer.IsContentLost) {
				Buffer.Dispose();
				Buffer = null;
			}
		}

		/// <summary>
		/// Creates an empty buffer; the previous contents are not restored.
		/// </summary>
		public void RebuildLostSurfaces(GraphicsDevice graphicsDevice) {
			if (Buffer == null) {
				Buffer = new DynamicVertexBuffer(graphicsDevice, VoxelVertex.VertexDeclaration, _capacity, BufferUsage.WriteOnly);
				LastUsed = ClientContext.GpuResources.CurrentFrameIndex;
			}
		}

		public bool Old() {
			// True once LastUsed is more than 5 frames behind the committed frame.
			return LastUsed + 5 < ClientContext.GpuResources.CommitedFrameIndex;
		}
	}
}
