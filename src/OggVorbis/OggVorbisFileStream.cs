using System;
using System.IO;
using NVorbis;

namespace Dornenor.OggVorbis {
	/// <summary>
	/// Reads an Ogg Vorbis file as a stream of 16-bit little-endian PCM, channels interleaved, the
	/// shape SoundEffect takes. Decoding is done by NVorbis as the bytes are read. A file that
	/// ends before its stated length reads on as silence, so Remainder always holds.
	/// </summary>
	public sealed class OggVorbisFileStream : Stream {
		private VorbisReader _reader;
		private readonly long _length;
		private long _position;
		private float[] _samples = new float[4096];
		private bool _decoderDone;

		public OggVorbisFileStream(string path) {
			_reader = new VorbisReader(path);
			Info = new AudioInfo(_reader.SampleRate, _reader.Channels);
			_length = Math.Max(0L, _reader.TotalSamples) * _reader.Channels * 2;
		}

		public AudioInfo Info { get; private set; }

		/// <summary>
		/// PCM bytes not yet read.
		/// </summary>
		public long Remainder() {
			return _length - _position;
		}

		public override int Read(byte[] buffer, int offset, int count) {
			if (_reader == null) throw new ObjectDisposedException("OggVorbisFileStream");
			if (buffer == null) throw new ArgumentNullException("buffer");
			if (offset < 0 || count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException("count");
			// Whole samples only: two bytes each.
			var wanted = (int)Math.Min(count, Remainder()) & ~1;
			if (wanted == 0) return 0;
			var sampleCount = wanted / 2;
			if (_samples.Length < sampleCount) _samples = new float[sampleCount];
			var decoded = 0;
			while (!_decoderDone && decoded < sampleCount) {
				var read = _reader.ReadSamples(_samples, decoded, sampleCount - decoded);
				if (read <= 0) _decoderDone = true;
				else decoded += read;
			}
			for (var i = 0; i < sampleCount; i++) {
				var value = i < decoded ? _samples[i] : 0f;
				if (value > 1f) value = 1f;
				else if (value < -1f) value = -1f;
				var pcm = (short)(value * short.MaxValue);
				buffer[offset + i * 2] = (byte)pcm;
				buffer[offset + i * 2 + 1] = (byte)(pcm >> 8);
			}
			_position += wanted;
			return wanted;
		}

		protected override void Dispose(bool disposing) {
			if (disposing && _reader != null) {
				_reader.Dispose();
				_reader = null;
			}
			base.Dispose(disposing);
		}

		public override bool CanRead { get { return _reader != null; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { return _length; } }

		public override long Position {
			get { return _position; }
			set { throw new NotSupportedException(); }
		}

		public override void Flush() {
		}

		public override long Seek(long offset, SeekOrigin origin) {
			throw new NotSupportedException();
		}

		public override void SetLength(long value) {
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count) {
			throw new NotSupportedException();
		}
	}
}
