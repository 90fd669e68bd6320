/*
 * Hands out MemoryStreams of at least a requested capacity by rounding up to a power of two and
 * using one of 31 fixed-size stream pools. It can also clone a stream into pooled storage, and it
 * compacts a stream whose contents are small compared with its capacity. While pooling is off,
 * allocations are plain growable streams and releases drop them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Plukit.Base;

namespace Dornenor {
	public class MemoryStreamAllocator {
		private readonly FixedMemoryStreamAllocator[] _heaps;
		private bool _enabled;

		public MemoryStreamAllocator() {
			_heaps = new FixedMemoryStreamAllocator[31];
			for (int bit = 0; bit < _heaps.Length; bit++) {
				_heaps[bit] = new FixedMemoryStreamAllocator(1 << bit, true);
			}
		}

		/// <summary>
		/// A request of 0 maps to bit 0, a one-byte stream, while a request of 3000 rounds up to a
		/// 4096-byte stream.
		/// </summary>
		public MemoryStream Allocate(int minimumCapacity) {
			if (minimumCapacity < 0) {
				ThrowMinimumCapacityTooLow();
			}
			if (!_enabled) {
				return new MemoryStream(minimumCapacity);
			}
			int bit = 0;
			int check = 1;
			while (check < minimumCapacity) {
				bit++;
				check <<= 1;
			}
			return _heaps[bit].Allocate();
		}

		private static void ThrowMinimumCapacityTooLow() {
			throw new ArgumentOutOfRangeException("minimumCapacity");
		}

		public void Release(ref MemoryStream buffer) {
			MemoryStream b = buffer;
			buffer = null;
			if (!_enabled) {
				return;
			}
			int length = b.Capacity;
			int bit = 0;
			int check = 1;
			while (check < length) {
				bit++;
				check <<= 1;
			}
			// Streams whose capacity is 0 or not a power of two are dropped, and they throw only
			// when a debugger is attached.
			if (length == 0 || !(check == length)) {
				if (Debug.IsDebuggerAttached) {
					ThrowNotValid();
				}
				return;
			}
			_heaps[bit].Release(ref b);
		}

		private static void ThrowNotValid() {
			throw new ArgumentOutOfRangeException();
		}

		/// <summary>
		/// Disposes the stream, then uses reflection to null its internal buffer and set its
		/// origin, position, length and capacity fields to int.MinValue; First throws if the
		/// runtime type lacks any of these field names.
		/// </summary>
		private void DestroyMemoryStream(MemoryStream buffer) {
			buffer.Dispose();
			var failed = buffer.GetType();
			var fields = failed.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
			fields.First(x => x.Name == "_buffer").SetValue(buffer, null);
			fields.First(x => x.Name == "_exposable").SetValue(buffer, false);
			fields.First(x => x.Name == "_origin").SetValue(buffer, int.MinValue);
			fields.First(x => x.Name == "_position").SetValue(buffer, int.MinValue);
			fields.First(x => x.Name == "_length").SetValue(buffer, int.MinValue);
			fields.First(x => x.Name == "_capacity").SetValue(buffer, int.MinValue);
		}

		/// <summary>
		/// Copies the stream's full length from its start into a new allocation of that length; as
		/// a side effect, the source is rewound to position 0. The source must allow GetBuffer.
		/// </summary>
		public MemoryStream CloneMemoryStream(MemoryStream stream) {
			int capacity = (int)stream.Length;
			long seeked = stream.Seek(0, SeekOrigin.Begin);
			byte[] from = stream.GetBuffer();
			var clone = Allocate(capacity);
			clone.SetLength(capacity);
			if (capacity != 0) {
				byte[] to = clone.GetBuffer();
				long resetTo = clone.Seek(0, SeekOrigin.Begin);
				Array.Copy(from, seeked, to, resetTo, capacity);
			}
			return clone;
		}

		public void CompactMemoryStream(ref MemoryStream stream) {
			var underlying = stream;
			// Compacts only when the used length plus 512 is under a sixth of capacity: with
			// capacity 65536 the limit is 10922, so a length of 10000 (10512 with the margin)
			// moves into a 16384-byte stream and the original is released.
			if (!(underlying.Length + 512 < underlying.Capacity / 6)) {
				return;
			}
			var clone = CloneMemoryStream(stream);
			Release(ref stream);
			stream = clone;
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
