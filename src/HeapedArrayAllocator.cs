/*
 * Serves arrays of any requested size by rounding up to the next power of two and delegating to
 * one of 31 fixed-size pools, which cover lengths 1 through 2^30. Zero-length requests share one
 * empty array, and SetMode switches this class and every pool together.
 */
using System;
using System.Text;

namespace Dornenor {
	public class HeapedArrayAllocator<T> {
		private readonly FixedSizeArrayAllocator<T>[] _heaps;
		private bool _enabled;

		/// <summary>
		/// Shared empty array for zero-length requests; Release ignores it because its length is 0.
		/// </summary>
		private readonly T[] Null = new T[0];

		public HeapedArrayAllocator(bool clearOnRelease, T dirty) {
			_heaps = new FixedSizeArrayAllocator<T>[31];
			for (int bit = 0; bit < _heaps.Length; bit++) {
				_heaps[bit] = new FixedSizeArrayAllocator<T>(1 << bit, clearOnRelease, 0, dirty);
			}
		}

		private static void ThrowMinimumCapacityTooLow() {
			throw new ArgumentOutOfRangeException("minimumCapacity");
		}

		/// <summary>
		/// The loop finds the smallest power of two not below the request: 100 ends with check 128
		/// and bit 7. Only the first minimumCapacity elements are cleared, so the rest may hold old
		/// data; with pooling off, the array has exactly the requested length.
		/// </summary>
		public T[] AllocateCleared(int minimumCapacity) {
			int bit = 0;
			if (minimumCapacity < 0) {
				ThrowMinimumCapacityTooLow();
			}
			if (minimumCapacity == 0) {
				return Null;
			}
			if (!_enabled) {
				return new T[minimumCapacity];
			}
			int check = 1;
			while (check < minimumCapacity) {
				bit++;
				check <<= 1;
			}
			var buffer = _heaps[bit].AllocateCleared(minimumCapacity);
			return buffer;
		}

		public T[] AllocateDirty(int minimumCapacity) {
			int bit = 0;
			if (minimumCapacity < 0) {
				ThrowMinimumCapacityTooLow();
			}
			if (minimumCapacity == 0) {
				return Null;
			}
			if (!_enabled) {
				return new T[minimumCapacity];
			}
			int check = 1;
			while (check < minimumCapacity) {
				bit++;
				check <<= 1;
			}
			var buffer = _heaps[bit].AllocateDirty();
			return buffer;
		}

		/// <summary>
		/// Only power-of-two lengths can go back to a pool; any other non-zero length throws.
		/// </summary>
		public void Release(ref T[] buffer) {
			T[] b = buffer;
			buffer = null;
			if (!_enabled) {
				return;
			}
			int length = b.Length;
			if (length == 0) {
				return;
			}
			int bit = 0;
			int check = 1;
			while (check < length) {
				bit++;
				check <<= 1;
			}
			if (!(check == length)) {
				ThrowArgumentException();
			}
			_heaps[bit].Release(ref b);
		}

		private static void ThrowArgumentException() {
			throw new ArgumentException();
		}

		public void Cleanup(bool critical) {
			if (!_enabled) {
				return;
			}
			foreach (var heap in _heaps) {
				heap.Cleanup(critical);
			}
		}

		public void SetMode(bool enabled) {
			_enabled = enabled;
			foreach (var heap in _heaps) {
				heap.SetMode(enabled);
			}
		}

		public void Log(string key, StringBuilder builder) {
			foreach (var heap in _heaps) {
				heap.Log(key, builder);
			}
		}
	}
}
