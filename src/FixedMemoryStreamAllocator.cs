/*
 * Pools MemoryStreams that each wrap a fixed-size byte array of one capacity, so they can be
 * reused instead of reallocated. Allocate pops a pooled stream or builds a new one, and Release
 * empties a stream and pushes it back. Cleanup trims the pool using the lowest pool count seen
 * since the previous cleanup. Pooling works only after SetMode(true); while it is off, Allocate
 * always builds a new stream and Release drops it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Plukit.Base;

namespace Dornenor {
	public class FixedMemoryStreamAllocator {
		private readonly int _size;
		private readonly bool _clearOnRelease;
		private readonly Lyst<Wrapper<MemoryStream>> _buffer = new Lyst<Wrapper<MemoryStream>>();
		/// <summary>
		/// Spin lock without owner tracking; every pool and counter change happens between Enter
		/// and Exit.
		/// </summary>
		private SpinLock _lock = new SpinLock(false);

		private int _allocations;
		private int _releases;
		private int _newCount;
		private int _peakBuffer;
		/// <summary>
		/// Lowest pool count since the last Cleanup, i.e. how many pooled streams sat unused for
		/// that whole period.
		/// </summary>
		private int _bottomBuffer;
		private bool _enabled;

		public FixedMemoryStreamAllocator(int size, bool clearOnRelease) {
			if (!(size > 0)) {
				throw new ArgumentException();
			}
			_size = size;
			_clearOnRelease = clearOnRelease;
			_peakBuffer = _bottomBuffer = _buffer.CountInternal;
		}

		public MemoryStream Allocate() {
			MemoryStream stream = null;
			if (!_enabled) {
				// The stream wraps a fixed array with writable and publicly visible set, so
				// GetBuffer works but the stream cannot grow past _size; SetLength(0) makes it
				// start empty.
				stream = new MemoryStream(new byte[_size], 0, _size, true, true);
				stream.SetLength(0);
				return stream;
			}
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			if (_buffer.CountInternal > 0) {
				stream = _buffer.Pop().Value;
			} else {
				_newCount++;
			}
			_allocations++;
			if (_buffer.CountInternal < _bottomBuffer) {
				_bottomBuffer = _buffer.CountInternal;
			}
			_lock.Exit();
			if (stream == null) {
				stream = new MemoryStream(new byte[_size], 0, _size, true, true);
				stream.SetLength(0);
			}
			return stream;
		}

		public void Release(ref MemoryStream buffer) {
			MemoryStream stream = buffer;
			buffer = null;
			if (stream == null) {
				throw new NullReferenceException();
			}
			// Rejects streams not created at this size, and this check runs even while pooling is
			// off.
			if (!(stream.Capacity == _size)) {
				throw new ArgumentException();
			}
			if (!_enabled) {
				return;
			}
			stream.SetLength(0);
			if (stream.Seek(0, SeekOrigin.Begin) != 0) {
				throw new Exception("Memory stream should have 0 origin");
			}
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			_buffer.Add(new Wrapper<MemoryStream>(stream));
			_releases++;
			if (_buffer.CountInternal > _peakBuffer) {
				_peakBuffer = _buffer.CountInternal;
			}
			_lock.Exit();
		}

		public void Cleanup(bool critical) {
			if (!_enabled) {
				return;
			}
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			// A non-critical cleanup drops exactly _bottomBuffer streams, the ones idle since last
			// time: with 10 pooled and a low mark of 4, limit is 6 and 4 are popped. A critical
			// cleanup empties the pool.
			int limit = (critical ? 0 : _buffer.CountInternal - _bottomBuffer);
			if (limit < 0) {
				limit = 0;
			}
			while (_buffer.CountInternal > limit) {
				_buffer.Pop();
			}
			// Both marks restart from the trimmed count for the next period.
			_peakBuffer = _bottomBuffer = _buffer.CountInternal;
			_lock.Exit();
		}

		public void SetMode(bool enabled) {
			_enabled = enabled;
		}

		public void Log(string key, StringBuilder output) {
			bool lockTaken = false;
			_lock.Enter(ref lockTaken);
			output.Append(key);
			output.Append(" size");
			output.Append(_size);
			output.Append(" buffer");
			output.Append(_buffer.CountInternal);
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
			_lock.Exit();
		}
	}
}
