/*
 * Manages pooled vertex heaps for geometry that stays resident across many frames. Each heap keeps
 * a CPU-side copy of its vertices and a GPU vertex buffer, and callers get space by appending into
 * the heap currently being filled. A filled heap joins the Pending queue, and BeforePresent
 * uploads a bounded batch of pending heaps each frame once the committed frame index allows it. An
 * uploaded heap then sits in Buffers until StartOfFrame finds it empty and past GPU use and
 * returns it to the free stack. BeforePresent also compacts sparsely used heaps into the current
 * one, and StartOfFrame grows the pool after a frame that began with no free heaps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Trace;

namespace Dornenor.Rendering.VertexStorage {
	
	internal class LongLivedVertexStorage {
		/// <summary>
		/// Heaps already uploaded, or dequeued empty without an upload; StartOfFrame readies and
		/// recycles them, and compaction draws references out of them.
		/// </summary>
		public Queue<LongLivedVertexStorageHeap> Buffers = new Queue<LongLivedVertexStorageHeap>();
		/// <summary>
		/// Heaps waiting for upload, in queue order; BeforePresent flushes from the front and stops
		/// at the first heap not yet flushable, so that heap holds back the ones behind it.
		/// </summary>
		public Queue<LongLivedVertexStorageHeap> Pending = new Queue<LongLivedVertexStorageHeap>();
		private readonly int _capacity;
		/// <summary>
		/// The writable heap that small allocations append into; null after it is queued until
		/// NewFreshBuffer finds a replacement.
		/// </summary>
		private LongLivedVertexStorageHeap _current;
		/// <summary>
		/// Heap count created on the first StartOfFrame, also the base for the grow step and for
		/// HighMemoryWarning.
		/// </summary>
		private readonly int _heaps;
		private bool _allocatedHeaps;
		/// <summary>
		/// Recycled heaps in FreeState; the once-per-second report throws if any of them still
		/// holds vertices or references.
		/// </summary>
		private readonly Stack<LongLivedVertexStorageHeap> _freeHeaps = new Stack<LongLivedVertexStorageHeap>();

		private readonly Stopwatch _flushStopWatch = new Stopwatch();
		private readonly Stopwatch _reportStopWatch = Stopwatch.StartNew();
		
		/// <summary>
		/// Set by the once-per-second report when live vertices exceed 95% of the capacity of all
		/// heaps.
		/// </summary>
		private bool _highMemoryWarning;

		/// <summary>
		/// Flush limit chosen in the previous BeforePresent, used as a floor for the next one.
		/// </summary>
		private int _prevMaxLimit;

		/// <summary>
		/// Total heaps ever created, the base for deciding whether growth is needed.
		/// </summary>
		private int _allocationCount;

		/// <summary>
		/// Starts at DateTime.MinValue, so the first growth is never throttled.
		/// </summary>
		private DateTime _lastFreeHeapsGrown;

		public LongLivedVertexStorage(int capacity, int heaps) {
			_capacity = capacity;
			_heaps = heaps;
		}
		
		/// <summary>
		/// Copies count vertices into long-lived storage and points result at them, returning false
		/// only when no heap is free to take them. A request of at least 90% of a heap's capacity
		/// gets a free heap of its own, queued at once; with capacity 1000, a count of 900 or more
		/// takes this path. Otherwise it appends to _current and, if that is full, rotates in a
		/// fresh heap and tries once more.
		/// </summary>
		public bool Allocate(VertexReference result, VoxelVertex[] data, int offset, int count) {
			if(count >= _capacity * 0.9) {
				if(_freeHeaps.Count > 0) {
					var buffer = _freeHeaps.Pop();
					buffer.Reuse();

					if(!buffer.Allocate(result, data, offset, count)) {
						// A freshly reused heap is empty, so failure here means count exceeds the
						// heap capacity.
						throw new Exception();
					}

					// Stamps the frame the heap was queued; the flush loop uses its age to decide
					// whether the flush counts against the limit.
					buffer.FlushRequested = ClientContext.GpuResources.CurrentFrameIndex;
					Pending.Enqueue(buffer);

					return true;
				}
			}

			if(_current != null && _current.Allocate(result, data, offset, count)) {
				return true;
			}

			// Queues the full _current even when no free heap replaces it, so _current may be null
			// afterwards.
			if(!NewFreshBuffer()) {
				return false;
			}

			if(!_current.Allocate(result, data, offset, count)) {
				throw new Exception();
			}

			return true;
		}

		/// <summary>
		/// Same flow as the VoxelVertex overload, but the heap expands each compact vertex using
		/// the shared lighting and emissive colours.
		/// </summary>
		public bool Allocate(VertexReference result, CompactVoxelVertex[] data, int offset, int count, RootedColor lighting, RootedColor emissive) {
			if(count >= _capacity * 0.9) {
				if(_freeHeaps.Count > 0) {
					var buffer = _freeHeaps.Pop();
					buffer.Reuse();

					if(!buffer.Allocate(result, data, offset, count, lighting, emissive)) {
						throw new Exception();
					}

					buffer.FlushRequested = ClientContext.GpuResources.CurrentFrameIndex;
					Pending.Enqueue(buffer);

					return true;
				}
			}

			if(_current != null && _current.Allocate(result, data, offset, count, lighting, emissive)) {
				return true;
			}

			if(!NewFreshBuffer()) {
				return false;
			}

			if(!_current.Allocate(result, data, offset, count, lighting, emissive)) {
				throw new Exception();
			}

			return true;
		}

		/// <summary>
		/// Retires _current to Pending and replaces it with a free heap; returns false, leaving
		/// _current null, when the free stack is empty.
		/// </summary>
		private bool NewFreshBuffer() {
			if(_current != null) {
				_current.FlushRequested = ClientContext.GpuResources.CurrentFrameIndex;
				Pending.Enqueue(_current);
				_current = null;
			}

			if(_freeHeaps.Count == 0) {
				return false;
			}

			_current = _freeHeaps.Pop();
			// Reuse clears FreeState, which the heap's Allocate requires.
			_current.Reuse();

			return true;
		}

		public void Release(VertexReference reference) {
			MustBeOnRenderThread.Check();
			// Only the owning heap's bookkeeping changes; the vertices stay in place until the
			// whole heap is recycled.
			reference.LongLivedVertexStorageHeap.Release(reference);
		}

		public void BeforePresent(GraphicsDevice graphicsDevice) {

			// Free heaps are summed first and must be empty, so leftover data there throws before
			// the other heaps are counted.
			if(_reportStopWatch.ElapsedMilliseconds > 1000) {
				_reportStopWatch.Restart();

				var buffersCount = Buffers.Count;
				var freeCount = _freeHeaps.Count;
				var pendingCount = Pending.Count;

				var usedTotal = 0;
				var allocTotal = 0;
				var referenceTotal = 0;

				foreach(var free in _freeHeaps) {
					usedTotal += free.UsedSpace;
					referenceTotal += free.References.Count;
					allocTotal += free.Capacity;
				}

				if(usedTotal != 0 || referenceTotal != 0) {
					throw new Exception("Free heaps found that were not empty. Used:" + usedTotal + " References:" + referenceTotal);
				}

				foreach(var free in Buffers) {
					usedTotal += free.UsedSpace;
					referenceTotal += free.References.Count;
					allocTotal += free.Capacity;
				}

				foreach(var free in Pending) {
					usedTotal += free.UsedSpace;
					referenceTotal += free.References.Count;
					allocTotal += free.Capacity;
				}

				// Example: 40 heaps of 1000 vertices give 40000 capacity, so more than 38000 live
				// vertices raises the warning.
				_highMemoryWarning = usedTotal > allocTotal * 0.95;
			}

			var forceFlush = false;
			// If the free stack is empty, _current stays null and compaction is skipped this
			// frame.
			if(_current == null) {
				NewFreshBuffer();
			}

			// Compaction runs only when nothing is waiting for upload and the current heap's last
			// GPU use has been committed.
			if(Pending.Count == 0 && _current != null && _current.IsFlushable()) {
				using(var scope = new TraceScope(TraceKeys.LongLivedVertexStorage_Compact)) {
					var needANewFreshBuffer = false;
					while(true) {
						long total = 0;
						long used = 0;
						// A null sentinel marks one full rotation of the queue, so each heap is
						// visited once and returned in its original order.
						Buffers.Enqueue(null);

						LongLivedVertexStorageHeap smallest = null;

						var size = _capacity;
						while(true) {
							var buffer = Buffers.Dequeue();
							if(buffer == null) { break; }

							if(!buffer.Empty) {
								// Each non-empty heap counts its full capacity while used counts
								// only live vertices, so gaps left by releases show up as waste.
								total += _capacity;
								var thisUsed = buffer.UsedSpace;
								used += thisUsed;
								// size starts at _capacity, so a completely full heap is never
								// chosen as smallest.
								if(thisUsed < size) {
									size = thisUsed;
									smallest = buffer;
								}
							}

							Buffers.Enqueue(buffer);
						}

						// Hysteresis: compaction starts below 80% use and, because the flag
						// carries over between passes, continues until use reaches 90% or less
						// than three heaps of slack remain. Example: 10 heaps of 1000 with 7000
						// used gives 700000 / 10001 = 69, which is below 80, and 7000 + 3000 <
						// 10000, so the smallest heap is drained.
						needANewFreshBuffer = needANewFreshBuffer || used * 100 / (total + 1) < 80;
						needANewFreshBuffer = needANewFreshBuffer && used * 100 / (total + 1) < 90;
						needANewFreshBuffer = needANewFreshBuffer && used + 3 * _capacity < total;

						if(needANewFreshBuffer) {
							var smallestEmptied = false;
							// Moves references from the front of the smallest heap until it is
							// empty or _current has no room for the next one.
							for(;;) {
								if(smallest.Empty) {
									// The smallest heap has been fully moved over, so scan again for the next one
									smallestEmptied = true;
									break;
								}

								var reference = smallest.PeekReference();
								// Adopt copies into _current's CPU storage only; the source heap's
								// GPU buffer is left as it is.
								if(!_current.Adopt(reference)) {
									// Ok this means we might have something thats quite a bit smaller than our buffer so we should maybe pick another, but for now we just move on and let it do its thing here.
									break;
								}

								// _current now holds data its GPU buffer lacks, so it is queued
								// below and flushed without the time budget.
								forceFlush = true;
							}

							if(smallestEmptied) {
								// Rescans Buffers for the next smallest heap; the flag stays true,
								// so only the 90% and slack checks can stop the loop.
								continue;
							}
						}

						break;
					}

					if(forceFlush) {
						_current.FlushRequested = ClientContext.GpuResources.CurrentFrameIndex;
						Pending.Enqueue(_current);
						_current = null;
					}
				}
			}

			if(_current != null) {
				// A current heap whose LastUsed is more than 120 frames behind the committed frame
				// is queued even if not full.
				if(_current.Old()) {
					_current.FlushRequested = ClientContext.GpuResources.CurrentFrameIndex;
					Pending.Enqueue(_current);
					_current = null;
				}
			}

			_flushStopWatch.Restart();
			// The limit is at least one heap, grows with the queue length, does not drop below the
			// previous frame's limit, and never exceeds what is pending. Example: with 10 pending,
			// a previous limit of 2 and a divider of 4, it is min(10, max(2, 1 + 2)) = 3.
			var flushLimit = Math.Min(Pending.Count, Math.Max(_prevMaxLimit, 1 + (Pending.Count / Constants.GpuFlushLimitDivider)));

			if(forceFlush) {
				// If we're forcing a flush, we're using an extra little trick here to let us cram the stuff out we have to. Very hacky.
				flushLimit = Pending.Count;
			}
			
			// The per-frame cap applies even to a forced flush.
			flushLimit = Math.Min(Constants.MaxLongLivedVertexFlushesPerFrame, flushLimit);

			_prevMaxLimit = flushLimit;
			while(flushLimit > 0) {

				if(Pending.Count == 0) {
					return;
				}

				// Stops at the first heap whose last use is not yet committed or whose buffer is
				// lost, which keeps queue order.
				if(!Pending.Peek().IsFlushable()) {
					return;
				}

				var buffer = Pending.Dequeue();

				// Empty heaps skip the upload and go straight to Buffers, where StartOfFrame can
				// recycle them.
				if(!buffer.Empty) {
					using(new TraceScope(TraceKeys.LongLivedVertexStorage_Flush)) {
						buffer.Flush(graphicsDevice);
					}

					// Only heaps queued more than 60 frames ago use up the limit; fresher ones are
					// bounded by the time budget instead.
					if(buffer.FlushRequested < ClientContext.GpuResources.CurrentFrameIndex - 60) {
						flushLimit--;
					}
				}

				Buffers.Enqueue(buffer);

				// A forced flush ignores the time budget, so the loop ends only on the limit, an
				// empty queue or a heap that is not flushable.
				if(!forceFlush) {
					if(_flushStopWatch.ElapsedMilliseconds >= Constants.GpuFlushLimitMS) {
						return;
					}
				}
			}
		}

		/// <summary>
		/// The first call creates the initial heaps. Each call then recycles empty pending heaps,
		/// readies and recycles uploaded ones, and grows the pool if it started the frame with none
		/// free.
		/// </summary>
		public void StartOfFrame(GraphicsDevice graphicsDevice) {
			if(!_allocatedHeaps) {
				_allocatedHeaps = true;
				for(int i = 0; i < _heaps; i++) {
					_freeHeaps.Push(new LongLivedVertexStorageHeap(graphicsDevice, _capacity));
					_allocationCount++;
				}

				RebuildLostSurfaces(graphicsDevice);
			}
			

			// Sampled before recycling, so a frame that began with no free heaps may grow even if
			// recycling refills the stack.
			var needsFree = _freeHeaps.Count == 0;

			Pending.Enqueue(null);
			while(true) {
				var buffer = Pending.Dequeue();
				if(buffer == null) { break; }
				// An empty pending heap is never uploaded; IsRecyclable makes it wait until its
				// last use is committed.
				if(buffer.Empty && buffer.IsRecyclable()) {
					buffer.Recycle();
					_freeHeaps.Push(buffer);
				} else {
					Pending.Enqueue(buffer);
				}
			}

			Buffers.Enqueue(null);
			while(true) {
				var buffer = Buffers.Dequeue();
				if(buffer == null) { break; }
				// MakeReady succeeds once the upload frame is committed and then drops the
				// short-lived copies of the heap's references.
				if(!buffer.Ready) {
					buffer.MakeReady();
				}

				// A non-empty Active heap refreshes LastUsed and stays; an empty one is freed only
				// after the frame that emptied it is committed.
				if(buffer.IsRecyclable()) {
					buffer.Recycle();
					_freeHeaps.Push(buffer);
				} else {
					Buffers.Enqueue(buffer);
				}
			}
			

			if(needsFree) {
				// Example: 20 heaps created and a grow factor of 0.5 give ceil(10) minus the free
				// count; growth needs a positive result.
				var heapCountToAdd = ((int)Math.Ceiling(_allocationCount * Constants.LongLivedVertexStorageGrowFactor)) - _freeHeaps.Count;

				if(heapCountToAdd > 0) {
					var now = DateTime.UtcNow;
					// Throttles growth to once per LongLivedVertexStorageGrowLimiterSeconds.
					if((now - _lastFreeHeapsGrown).TotalSeconds > Constants.LongLivedVertexStorageGrowLimiterSeconds) {
						_lastFreeHeapsGrown = DateTime.UtcNow;
						Logger.WriteLine("Increasing LongLivedVertexStorageHeap count with " + heapCountToAdd + " new heaps to " + (heapCountToAdd + _allocationCount));
						// The loop bound rounds up: _heaps 20 with factor 0.5 adds 10 heaps, and
						// 21 with 0.5 adds 11.
						for(int i = 0; i < _heaps * Constants.LongLivedVertexStorageGrowFactor; i++) {
							_freeHeaps.Push(new LongLivedVertexStorageHeap(graphicsDevice, _capacity));
							_allocationCount++;
						}

						RebuildLostSurfaces(graphicsDevice);
					}
				}
			}
		}

		/// <summary>
		/// Disposes every heap's GPU buffer while each keeps its CPU copy, so RebuildLostSurfaces
		/// can restore the contents.
		/// </summary>
		public void ReleaseLostSurfaces(GraphicsDevice graphicsDevice) {
			foreach(var buffer in Buffers) {
				buffer.ReleaseLostSurfaces(graphicsDevice);
			}

			foreach(var buffer in Pending) {
				buffer.ReleaseLostSurfaces(graphicsDevice);
			}

			foreach(var buffer in _freeHeaps) {
				buffer.ReleaseLostSurfaces(graphicsDevice);
			}

			if(_current != null) _current.ReleaseLostSurfaces(graphicsDevice);
		}

		public void RebuildLostSurfaces(GraphicsDevice graphicsDevice) {
			foreach(var buffer in Buffers) {
				buffer.RebuildLostSurfaces(graphicsDevice);
			}

			foreach(var buffer in Pending) {
				buffer.RebuildLostSurfaces(graphicsDevice);
			}

			foreach(var buffer in _freeHeaps) {
				buffer.RebuildLostSurfaces(graphicsDevice);
			}

			if(_current != null) _current.RebuildLostSurfaces(graphicsDevice);
		}

		/// <summary>
		/// More than five heaps waiting for upload counts as busy.
		/// </summary>
		public bool Busy() {
			return Pending.Count > 5;
		}

		/// <summary>
		/// Checks only the first heap of the first non-empty collection, in the order Buffers,
		/// Pending, free stack, _current.
		/// </summary>
		public bool CheckLostSurface(GraphicsDevice graphicsDevice) {
			foreach(var buffer in Buffers) {
				return buffer.IsLost();
			}

			foreach(var buffer in Pending) {
				return buffer.IsLost();
			}

			foreach(var buffer in _freeHeaps) {
				return buffer.IsLost();
			}

			if(_current != null) {
				return _current.IsLost();
			}

			return false;
		}

		public bool HighMemoryWarning() {
			// True when free heaps number at most a twentieth of the initial count (5 or fewer of
			// 100), or when the last report exceeded 95%.
			return _freeHeaps.Count * 20 <= _heaps || _highMemoryWarning;
		}
	}

	/// <summary>
	/// One fixed-capacity long-lived block whose references are appended in offset order. It is
	/// writable only while not FreeState, Active or Ready; Flush makes it Active, MakeReady makes
	/// it Ready, and once empty IsRecyclable and Recycle return it to FreeState.
	/// </summary>
	public class LongLivedVertexStorageHeap {
		/// <summary>
		/// Kept in offset order because each new reference starts where the last one ends;
		/// Allocate, Adopt and Flush rely on the first and last entries bounding the data.
		/// </summary>
		public List<VertexReference> References;
		public VertexBuffer Buffer;
		public bool Empty;
		public int Capacity;

		// Active means that a LongLived is attaching to us and rendering from us the next frames.

		public bool Active;

		// LastUsed is within SVS is used to mean if it's not recyclable... But here we rather use it
		// specify at what frame a heap was released so we don't release memory that is potentially 
		// already being rendered from in a queued-up commandbuffer.
		public int LastUsed;

		/// <summary>
		/// Sum of live reference counts; gaps left by releases are not included, so it can be
		/// smaller than the end of the last reference.
		/// </summary>
		public int UsedSpace;
		public int FlushRequested;

		public int RecycleCount;

		/// <summary>
		/// CPU copy of the vertices, used for uploads, compaction copies and rebuilding a lost
		/// buffer.
		/// </summary>
		private VoxelVertex[] _storage;

		public LongLivedVertexStorageHeap(GraphicsDevice graphicsDevice, int capacity) {
			Capacity = capacity;
			LastUsed = ClientContext.GpuResources.CurrentFrameIndex;
			Active = false;
			Ready = false;

			_storage = new VoxelVertex[capacity];
			Buffer = LongLivedVertexBufferBuilder.Create(graphicsDevice, VoxelVertex.VertexDeclaration, (uint)Capacity);
			References = new List<VertexReference>(128);
			Empty = true;
			FreeState = true;
		}

		/// <summary>
		/// Frame of the last Flush; MakeReady waits until this frame is committed.
		/// </summary>
		public int LastUpdatedToGpu;

		/// <summary>
		/// Appends after the last reference, so space freed in the middle is not reused until the
		/// heap is recycled. Example: references at 0 (100 vertices) and 100 (50 vertices) give
		/// head 150; with capacity 1000, a count of 851 returns false.
		/// </summary>
		public bool Allocate(VertexReference result, VoxelVertex[] data, int offset, int count) {
			if((Active || Ready) || FreeState) {
				throw new Exception();
			}

			var head = 0;

			if(References.Count > 0) {
				head = References[References.Count - 1].LongLivedVertexStorageHeapOffset + References[References.Count - 1].Count;
			}

			if(head + count > Capacity) {
				return false;
			}

			result.LongLivedVertexStorageHeap = this;
			result.LongLivedVertexStorageHeapOffset = head;

			Array.Copy(data, offset, _storage, result.LongLivedVertexStorageHeapOffset, count);
			References.Add(result);
			Empty = false;
			UsedSpace += count;

			return true;
		}

		public bool Ready;
		/// <summary>
		/// Set by Recycle and cleared by Reuse; true while the heap sits in the free stack.
		/// </summary>
		public bool FreeState;

		/// <summary>
		/// Each compact vertex supplies position and colour, while lighting and emissive are the
		/// same for the whole block.
		/// </summary>
		public unsafe bool Allocate(VertexReference result, CompactVoxelVertex[] data, int offset, int count, RootedColor lighting, RootedColor emissive) {
			if((Active || Ready) || FreeState) {
				throw new Exception();
			}

			var head = 0;

			if(References.Count > 0) {
				head = References[References.Count - 1].LongLivedVertexStorageHeapOffset + References[References.Count - 1].Count;
			}

			if(head + count > Capacity) {
				return false;
			}

			result.LongLivedVertexStorageHeap = this;
			result.LongLivedVertexStorageHeapOffset = head;

			fixed(CompactVoxelVertex* dataPtr = &data[offset]) {
				fixed(VoxelVertex* toPtr = &_storage[result.LongLivedVertexStorageHeapOffset]) {
					var fromPtr = dataPtr;
					var toPtrPtr = toPtr;
					VoxelVertex v;
					v.Lighting = lighting;
					v.Emissive = emissive;
					int i = count;
					while(i > 0) {
						v.Position = fromPtr->Position;
						v.Color = fromPtr->Color;
						*toPtrPtr = v;
						i--; fromPtr++; toPtrPtr++;
					}
				}
			}

			References.Add(result);
			Empty = false;
			UsedSpace += count;

			return true;
		}

		/// <summary>
		/// No space is reclaimed; only Empty and UsedSpace change, and the checks keep the two
		/// consistent.
		/// </summary>
		public void Release(VertexReference reference) {
			if(FreeState) {
				throw new Exception();
			}

			if(!References.Remove(reference)) {
				throw new Exception("Tried to release a VertexReference from a LongLivedVertexStorageHeap that did not reference it.");
			}

			Empty = References.Count == 0;
			UsedSpace -= reference.Count;

			if(UsedSpace < 0) {
				throw new Exception("Used space must be positive");
			}

			if(Empty && UsedSpace != 0) {
				throw new Exception("Empty llvsh must report 0 UsedSpace");
			}

			reference.LongLivedVertexStorageHeap = null;
		}

		/// <summary>
		/// Uploads only the span from the first reference's offset to the end of the last, at the
		/// same offset in the GPU buffer. It requires a writable, non-empty heap whose last GPU use
		/// is committed.
		/// </summary>
		public unsafe void Flush(GraphicsDevice graphicsDevice) {
			if(Active || Ready || FreeState) {
				throw new Exception();
			}

			if(LastUsed >= ClientContext.GpuResources.CommitedFrameIndex) {
				throw new Exception();
			}

			if(Buffer == null) {
				throw new Exception();
			}

			if(References.Count == 0) {
				throw new Exception("Trying to Flush an empty llvsh");
			}

			// Example: references at 200 (30 vertices) and 400 (20 vertices) give head 200, end
			// 420 and an upload of 220 vertices, gap included.
			var head = References[0].LongLivedVertexStorageHeapOffset;
			var end = References[References.Count - 1].LongLivedVertexStorageHeapOffset + References[References.Count - 1].Count;
			var length = end - head;

			fixed(VoxelVertex* voxelDataPtr = &_storage[head]) {
				Buffer.SetDataPointerEXT(head * sizeof(VoxelVertex), (IntPtr)voxelDataPtr, sizeof(VoxelVertex) * length, SetDataOptions.None);
			}

			ClientContext.GpuResources.BytesMovedThisFrame += length;

			LastUpdatedToGpu = ClientContext.GpuResources.CurrentFrameIndex;
			Active = true;
			Ready = false;
		}

		/// <summary>
		/// For an empty heap, the first call clears Active and Ready and stamps LastUsed, so
		/// recycling waits until that frame is committed. A non-empty heap must be Active; it
		/// refreshes LastUsed and is not recyclable.
		/// </summary>
		public bool IsRecyclable() {
			if(Empty) {
				if(Active) {
					LastUsed = ClientContext.GpuResources.CurrentFrameIndex;
					Active = false;
					Ready = false;
				}

				return LastUsed < ClientContext.GpuResources.CommitedFrameIndex;
			}

			if(!Active) {
				throw new Exception("Cannot recycle Inactive and not Empty LLVSH");
			}
			LastUsed = ClientContext.GpuResources.CurrentFrameIndex;
			return false;
		}

		/// <summary>
		/// Indexes the list directly, so the compaction loop checks Empty before calling it.
		/// </summary>
		public VertexReference PeekReference() {
			return References[0];
		}

		/// <summary>
		/// Leaves _storage untouched; the next Allocate starts at offset 0 because References is
		/// empty.
		/// </summary>
		public void Recycle() {
			if(Active || Ready) {
				throw new Exception();
			}

			if(!Empty) {
				throw new Exception();
			}

			if(LastUsed >= ClientContext.GpuResources.CommitedFrameIndex) {
				throw new Exception();
			}

			Active = false;
			Ready = false;
			RecycleCount++;
			FreeState = true;

			if(UsedSpace > 0) {
				throw new Exception("Recycled LLVSH still claims it has used space");
			}

			if(References.Count > 0) {
				throw new Exception("Recycled LLVSH still claims it has references");
			}
			
		}

		/// <summary>
		/// Moves a reference from its current heap into this writable one at the append position.
		/// It updates both heaps' References, Empty and UsedSpace, then copies the vertices between
		/// the CPU arrays, and returns false without changes when they don't fit.
		/// </summary>
		public bool Adopt(VertexReference reference) {

			if(reference == null) {
				throw new ArgumentNullException("reference");
			}
			
			if(Active || Ready || FreeState) {
				throw new Exception();
			}

			var head = 0;
			if(!Empty) {
				head = References[References.Count - 1].LongLivedVertexStorageHeapOffset + References[References.Count - 1].Count;
			}

			if(head + reference.Count > Capacity) {
				return false;
			}

			var oldHeap = reference.LongLivedVertexStorageHeap;

			if(oldHeap == null) {
				throw new Exception("VertexReference claims to not be on a LongLivedVertexStorageHeap but was just offered up for compaction by one.");
			}

			if(oldHeap.FreeState) {
				throw new Exception();
			}
			
			// Read before the reference is repointed, because the copy below needs the source
			// position.
			var oldOffset = reference.LongLivedVertexStorageHeapOffset;

			// Then we need to flag the in the reference that we're no longer living on the other one
			reference.LongLivedVertexStorageHeap = this;
			reference.LongLivedVertexStorageHeapOffset = head;

			// And lastly "release" us from the other storage heap. Yo
			oldHeap.References.Remove(reference);
			oldHeap.Empty = oldHeap.References.Count == 0;
			References.Add(reference);
			Empty = false;

			oldHeap.UsedSpace -= reference.Count;
			UsedSpace += reference.Count;

			if(UsedSpace < 0) {
				throw new Exception("Used space must be positive. UsedSpace: " + UsedSpace + " reference.Count: " + reference.Count);
			}

			if(Empty && UsedSpace != 0) {
				throw new Exception("Empty llvsh must report 0 UsedSpace");
			}

			if(oldHeap.UsedSpace < 0) {
				throw new Exception("Used space must be positive. oldHeap.UsedSpace: " + oldHeap.UsedSpace + " reference.Count: " + reference.Count);
			}

			if(oldHeap.Empty && oldHeap.UsedSpace != 0) {
				throw new Exception("Empty llvsh must report 0 UsedSpace");
			}

			// Only CPU storage changes; this heap's GPU buffer gets the data on its next Flush.
			Array.Copy(oldHeap._storage, oldOffset, _storage, reference.LongLivedVertexStorageHeapOffset, reference.Count);

			return true;
		}

		/// <summary>
		/// A lost buffer or a last use not yet committed keeps the heap waiting in Pending.
		/// </summary>
		public bool IsFlushable() {
			if (Buffer == null) return false;
			return LastUsed < ClientContext.GpuResources.CommitedFrameIndex;
		}

		public void ReleaseLostSurfaces(GraphicsDevice graphicsDevice) {
			if (Buffer != null) {
				Buffer.Dispose();
				Buffer = null;
			}
		}

		public void RebuildLostSurfaces(GraphicsDevice graphicsDevice) {
			if(Buffer == null) {
				// The whole capacity is uploaded from _storage, not just the used span. An Active
				// heap becomes Ready at once and drops the short-lived copies of its references.
				Buffer = LongLivedVertexBufferBuilder.Create(graphicsDevice, VoxelVertex.VertexDeclaration, (uint)Capacity);

				Buffer.SetData(_storage, 0, Capacity);

				if (Active) {
					Ready = true;
					foreach(var memberRef in References) {
						if(memberRef.ShortLivedVertexStorageHeap != null) memberRef.ShortLivedVertexStorageHeap.Release(memberRef);
					}

					ClientContext.GpuResources.BytesMovedThisFrame += Capacity;
				}
			}
		}

		public bool IsLost() {
			return Buffer == null;
		}

		public void Dispose() {
			if(Buffer != null) {
				Buffer.Dispose();
				Buffer = null;
			}
			if (_storage != null) {
				_storage = null;
			}
		}

		public bool Old() {
			// True once LastUsed is more than 120 frames behind the committed frame.
			return LastUsed + 120 < ClientContext.GpuResources.CommitedFrameIndex;
		}

		/// <summary>
		/// Returns false until the heap is Active and its upload frame is committed.
		/// </summary>
		public bool MakeReady() {
			if(!Active) {
				return false;
			}

			if(LastUpdatedToGpu >= ClientContext.GpuResources.CommitedFrameIndex) {
				return false;
			}

			for(var i = 0; i < References.Count; i ++ ) {
				var memberRef = References[i];
				if (memberRef.ShortLivedVertexStorageHeap != null) {
					memberRef.ShortLivedVertexStorageHeap.Release(memberRef);
					// Steps back so the same entry is checked again; Release cleared its
					// short-lived heap, so the second check passes over it.
					i--;
				}
			}

			Ready = true;
			return true;
		}

		/// <summary>
		/// Same release of short-lived copies as MakeReady, without the Active and committed-frame
		/// checks.
		/// </summary>
		public void ForceReady() {
			for(var i = 0; i < References.Count; i++) {
				var memberRef = References[i];
				if(memberRef.ShortLivedVertexStorageHeap != null) {
					memberRef.ShortLivedVertexStorageHeap.Release(memberRef);
					i--;
				}
			}

			Ready = true;
		}

		public void Reuse() {
			if(!FreeState) {
				throw new Exception("Trying to reuse LLVSH that is not in a free state");
			}

			FreeState = false;
		}
	}
}
