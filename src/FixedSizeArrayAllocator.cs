/*
 * Pools arrays of one fixed length so they can be reused instead of allocated. The Allocate
 * methods pop from a shared stack under a spin lock and create a new array only when the stack is
 * empty. Release checks the length and pushes the array back. With clearOnRelease set, arrays are
 * zeroed on release, so cleared allocations need no extra work; without it, clearing happens on
 * allocation. While pooling is off, allocations return fresh arrays and releases drop them.
 */
using System;
using System.Text;
using System.Threading;
using Plukit.Base;

namespace Dornenor {
	public class FixedSizeArrayAllocator<T> {
		private readonly int _size;
		private readonly bool _clearOnRelease;
		private readonly Lyst<Wrapper<T[]>> _buffer = new Lyst<Wrapper<T[]>>();
		private SpinLock _lock = new SpinLock(false);

		private int _allocations;
		private int _releases;
		private int _newCount;
		private int _peakBuffer;
		private int _bottomBuffer;
		private bool _enabled;
		private T _dirty;

		public FixedSizeArrayAllocator(int size, bool clearOnRelease, int prefill, T dirty) {
			if (!(size > 0)) {
				throw new ArgumentException();
			}
			_size = size;
			_clearOnRelease = clearOnRelease;
			// Prefilled arrays count toward both marks, so a prefill that is never used is removed
			// by the first non-critical Cleanup.
			for (int i = 0; i < prefill; i++) {
				_buffer.Add(new Wrapper<T[]>(new T[_size]));
			}
			_peakBuffer = _bottomBuffer = _buffer.Count;
			_dirty = dirty;
		}

		public T[] AllocateCleared() {
			if (!_enabled) {
				return new T[_size];
			}
			T[] buffer = null;
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			if (_buffer.Count > 0) {
				buffer = _buffer.Pop().Value;
			} else {
				_newCount++;
			}
			_allocations++;
			if (_buffer.Count < _bottomBuffer) {
				_bottomBuffer = _buffer.Count;
			}
			_lock.Exit();
			if (buffer == null) {
				buffer = new T[_size];
			} else if (!_clearOnRelease) {
				Array.Clear(buffer, 0, buffer.Length);
			}
			return buffer;
		}

		/// <summary>
		/// Clears only the first clearUpTo elements of a reused array, so later elements may keep
		/// an earlier user's data; a value larger than the array length makes Array.Clear throw.
		/// </summary>
		public T[] AllocateCleared(int clearUpTo) {
			if (!_enabled) {
				return new T[_size];
			}
			T[] buffer = null;
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			if (_buffer.Count > 0) {
				buffer = _buffer.Pop().Value;
			} else {
				_newCount++;
			}
			_allocations++;
			if (_buffer.Count < _bottomBuffer) {
				_bottomBuffer = _buffer.Count;
			}
			_lock.Exit();
			if (buffer == null) {
				buffer = new T[_size];
			} else if (!_clearOnRelease) {
				Array.Clear(buffer, 0, clearUpTo);
			}
			return buffer;
		}

		/// <summary>
		/// Returns a reused array untouched unless clearOnRelease zeroed it on release, so callers
		/// must overwrite anything they read.
		/// </summary>
		public T[] AllocateDirty() {
			if (!_enabled) {
				return new T[_size];
			}
			T[] buffer = null;
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			if (_buffer.Count > 0) {
				buffer = _buffer.Pop().Value;
			} else {
				_newCount++;
			}
			_allocations++;
			if (_buffer.Count < _bottomBuffer) {
				_bottomBuffer = _buffer.Count;
			}
			_lock.Exit();
			if (buffer == null) {
				buffer = new T[_size];
			}
			return buffer;
		}

		/// <summary>
		/// The caller's reference is nulled before validation, so even a rejected array is no
		/// longer reachable through it; null or wrong-length arrays throw.
		/// </summary>
		public void Release(ref T[] buffer) {
			T[] b = buffer;
			buffer = null;
			if (b == null || !(b.Length == _size)) {
				ThrowArgumentException();
			}
			if (!_enabled) {
				return;
			}
			if (_clearOnRelease) {
				Array.Clear(b, 0, b.Length);
			}
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			_buffer.Add(new Wrapper<T[]>(b));
			_releases++;
			if (_buffer.Count > _peakBuffer) {
				_peakBuffer = _buffer.CountInternal;
			}
			_lock.Exit();
		}

		private static void ThrowArgumentException() {
			throw new ArgumentException();
		}

		/// <summary>
		/// Copies every element into a dirty allocation, so the result matches source exactly;
		/// source must have the pool's length.
		/// </summary>
		public T[] Clone(T[] source) {
			if (!(source.Length == _size)) {
				throw new Exception("Sizing incorrect on clone " + source.Length + " " + _size);
			}
			var newArray = AllocateDirty();
			Array.Copy(source, newArray, newArray.Length);
			return newArray;
		}

		public void Cleanup(bool critical) {
			if (!_enabled) {
				return;
			}
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			// Same trim rule as the other pools: remove as many arrays as stayed idle since the
			// last Cleanup, or all of them when critical.
			int limit = (critical ? 0 : _buffer.Count - _bottomBuffer);
			if (limit < 0) {
				limit = 0;
			}
			while (_buffer.Count > limit) {
				_buffer.Pop();
			}
			_peakBuffer = _bottomBuffer = _buffer.Count;
			_lock.Exit();
		}

		public void SetMode(bool enabled) {
			_enabled = enabled;
		}

		/// <summary>
		/// Writes nothing for a pool that has never served an allocation.
		/// </summary>
		public void Log(string key, StringBuilder output) {
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			if (_allocations > 0) {
				output.Append(key);
				output.Append(" size");
				output.Append(_size);
				output.Append(" buffer");
				output.Append(_buffer.Count);
				output.Append(" clearOnRelease");
				output.Append(_clearOnRelease);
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
	}
}
