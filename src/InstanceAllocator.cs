/*
 * Pools reusable class instances, either directly or through per-owner batches that move many
 * instances at a time. InstanceAllocator keeps a shared stack guarded by a spin lock.
 * BatchedInstanceAllocator keeps a local array with no locking, and refills or flushes three
 * quarters of its capacity from or to the parent when it runs empty or full. Instances come back
 * exactly as they were released, with no reset.
 */
using System;
using System.Threading;
using Plukit.Base;

namespace Dornenor {
	public class InstanceAllocator<T> where T : class, new() {
		private readonly Lyst<Wrapper<T>> _buffer = new Lyst<Wrapper<T>>(128);
		private SpinLock _lock = new SpinLock(false);

		private int _allocations;
		private int _releases;
		private int _newCount;
		private int _peakBuffer;
		private int _bottomBuffer;
		private bool _enabled;

		/// <summary>
		/// With pooling off, every call constructs a new instance; otherwise a pooled one is
		/// preferred and _newCount counts the misses.
		/// </summary>
		public T Allocate() {
			if (!_enabled) {
				return new T();
			}
			T instance = default(T);
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			if (_buffer.CountInternal > 0) {
				instance = _buffer.Pop().Value;
			} else {
				_newCount++;
			}
			_allocations++;
			if (_buffer.CountInternal < _bottomBuffer) {
				_bottomBuffer = _buffer.CountInternal;
			}
			_lock.Exit();
			if (instance == null) {
				instance = new T();
			}
			return instance;
		}

		/// <summary>
		/// With pooling off, the instance is simply dropped, null included; with it on, a null
		/// instance throws after the caller's reference has been cleared.
		/// </summary>
		public void Release(ref T instance) {
			T item = instance;
			instance = default(T);
			if (!_enabled) {
				return;
			}
			if (item == null) {
				ThrowArgumentException();
			}
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			var wrapped = new Wrapper<T>(item);
			_buffer.Add(wrapped);
			_releases++;
			if (_buffer.CountInternal > _peakBuffer) {
				_peakBuffer = _buffer.CountInternal;
			}
			_lock.Exit();
		}

		private void ThrowArgumentException() {
			throw new ArgumentException();
		}

		public void Cleanup(bool critical) {
			if (!_enabled) {
				return;
			}
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			// A non-critical cleanup removes as many instances as the lowest pool count since the
			// last cleanup, because those were never needed; a critical one removes all.
			int limit = (critical ? 0 : _buffer.CountInternal - _bottomBuffer);
			if (limit < 0) {
				limit = 0;
			}
			while (_buffer.CountInternal > limit) {
				_buffer.Pop();
			}
			_bottomBuffer = _peakBuffer = _buffer.CountInternal;
			_lock.Exit();
		}

		public void SetMode(bool enabled) {
			_enabled = enabled;
		}

		public void Log(string key, System.Text.StringBuilder output) {
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			if (_allocations != 0) {
				output.Append(key);
				output.Append(" allocations");
				output.Append(_allocations);
				output.Append(" releases");
				output.Append(_releases);
				output.Append(" newCount");
				output.Append(_newCount);
				output.Append(" peakBuffer");
				output.Append(_peakBuffer);
				output.Append(" bottomBuffer");
				output.Append(_bottomBuffer);
				output.AppendLine();
			}
			_lock.Exit();
		}

		/// <summary>
		/// Moves up to count pooled wrappers into the batch array starting at its current count,
		/// then constructs the shortfall outside the lock: with 5 pooled and count 96, 5 are moved
		/// and 91 created. The whole batch counts as one allocation, and the batch must have room
		/// for count more entries.
		/// </summary>
		public void BatchAllocate(BatchedInstanceAllocator<T> batch, int count) {
			int needed = count;
			if (_enabled) {
				bool lockTaken = false;
				_lock.Enter(ref lockTaken);
				int available = _buffer.CountInternal;
				if (available > count) {
					available = count;
				}
				needed -= available;
				_buffer.PopRange(batch._buffer, batch._count, available);
				batch._count += available;
				_allocations++;
				if (_buffer.CountInternal < _bottomBuffer) {
					_bottomBuffer = _buffer.CountInternal;
				}
				_newCount += needed;
				_lock.Exit();
			}
			for (int newItlet = 0; newItlet < needed; newItlet++) {
				var instance = new Wrapper<T>(new T());
				batch._buffer[batch._count++] = instance;
			}
		}

		/// <summary>
		/// Takes the top count entries off the batch, clearing each slot, and pushes them onto the
		/// shared pool; this runs whether or not pooling is enabled.
		/// </summary>
		public void BatchRelease(BatchedInstanceAllocator<T> batch, int count) {
			if (count == 0) {
				return;
			}
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			_buffer.EnsureCapacity(_buffer.Count + count);
			for (int r = 0; r < count; r++) {
				int index = --batch._count;
				_buffer.Add(batch._buffer[index]);
				batch._buffer[index] = default(Wrapper<T>);
			}
			_releases += count;
			if (_buffer.CountInternal > _peakBuffer) {
				_peakBuffer = _buffer.CountInternal;
			}
			_lock.Exit();
		}
	}

	/// <summary>
	/// Has no lock of its own: Allocate and Release change _count and the array directly, so one
	/// owner should use an instance.
	/// </summary>
	public class BatchedInstanceAllocator<T> where T : class, new() {
		private readonly InstanceAllocator<T> _parent;
		internal Wrapper<T>[] _buffer;
		internal int _capacity;
		internal int _count;

		public BatchedInstanceAllocator(InstanceAllocator<T> parent, int capacity) {
			_parent = parent;
			_capacity = capacity;
			_count = 0;
			_buffer = new Wrapper<T>[capacity];
		}

		/// <summary>
		/// When empty, it refills capacity*3/4 entries, e.g. 96 for capacity 128; capacity must be
		/// at least 2, or the batch size is 0 and the index goes negative.
		/// </summary>
		public T Allocate() {
			if (_count == 0) {
				int batchSize = _capacity * 3 / 4;
				_parent.BatchAllocate(this, batchSize);
			}
			_count--;
			T instance = _buffer[_count].Value;
			_buffer[_count] = default(Wrapper<T>);
			return instance;
		}

		/// <summary>
		/// When full, it first returns capacity*3/4 entries to the parent to make room: at capacity
		/// 128, 96 go back and 32 stay.
		/// </summary>
		public void Release(ref T instance) {
			if (_count == _capacity) {
				int batchSize = _capacity * 3 / 4;
				_parent.BatchRelease(this, batchSize);
			}
			var wrapInstance = new Wrapper<T>(instance);
			instance = default(T);
			_buffer[_count] = wrapInstance;
			_count++;
		}

		/// <summary>
		/// Returns every cached instance to the parent.
		/// </summary>
		public void Cleanup() {
			_parent.BatchRelease(this, _count);
		}
	}
}
