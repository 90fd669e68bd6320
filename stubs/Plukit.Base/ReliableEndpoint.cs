// Stands in for Lansatia.ReliableEndpoint.Channel (the maker's networking library, outside this
// repository): a reliable, ordered byte channel over a transport that may drop, repeat or reorder
// packets (the platform P2P sends). Written from its caller, src/Platform/PlatformNetworking.cs;
// the packet layout is this replacement's own.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lansatia.ReliableEndpoint {
	/// <summary>
	/// SendMessage splits bytes into numbered segments; each is sent as a packet through the
	/// transmit callback and resent until the other side acknowledges it. Received segments are
	/// handed to the receive callback once, in order (the caller reassembles by byte count).
	/// Packets: [1][sequence, 4 bytes][segment bytes] for data, [2][next expected sequence] for
	/// acknowledgements. Congested is true while too many segments wait for acknowledgement;
	/// Timeout when nothing was heard for 30 seconds while segments are outstanding or since the
	/// last packet; Failure when a segment could not get through after many resends or a packet
	/// was malformed.
	/// </summary>
	public sealed class Channel : IDisposable {
		private const int SegmentSize = 1100;
		private const int HeaderSize = 5;
		private const byte DataPacket = 1;
		private const byte AckPacket = 2;
		private const int CongestionWindow = 512;
		private const int SendWindow = 128;
		private const long ResendMilliseconds = 250;
		private const long TimeoutMilliseconds = 30000;
		private const int MaxResends = 120;

		private readonly bool _serverMode;
		private readonly Func<int, byte[]> _allocate;
		private readonly Action<byte[]> _release;
		private readonly Func<byte[], int, bool> _transmit;
		private readonly Action<byte[], int, int> _receive;
		private readonly Stopwatch _clock = Stopwatch.StartNew();
		private readonly object _sync = new object();

		private sealed class Segment {
			public uint Sequence;
			public byte[] Packet;
			public int Length;
			public long LastSent = -1;
			public int Sends;
		}

		private readonly LinkedList<Segment> _unacknowledged = new LinkedList<Segment>();
		private uint _nextSendSequence;
		private uint _nextExpected;
		private readonly Dictionary<uint, byte[]> _outOfOrder = new Dictionary<uint, byte[]>();
		private bool _ackPending;
		private long _lastHeard;
		private bool _disposed;

		public Channel(bool serverMode, Func<int, byte[]> allocateBuffer, Action<byte[]> releaseBuffer, Func<byte[], int, bool> transmit, Action<byte[], int, int> receive) {
			if (allocateBuffer == null || releaseBuffer == null || transmit == null || receive == null) throw new ArgumentNullException();
			_serverMode = serverMode;
			_allocate = allocateBuffer;
			_release = releaseBuffer;
			_transmit = transmit;
			_receive = receive;
			_lastHeard = _clock.ElapsedMilliseconds;
		}

		public bool Congested {
			get {
				lock (_sync) return _unacknowledged.Count >= CongestionWindow;
			}
		}

		public bool Timeout { get; private set; }

		public bool Failure { get; private set; }

		/// <summary>Queues bytes to be delivered to the other side, in order.</summary>
		public void SendMessage(byte[] source, int offset, int length) {
			lock (_sync) {
				if (_disposed) throw new ObjectDisposedException("Channel");
				while (length > 0) {
					int n = Math.Min(length, SegmentSize);
					var packet = _allocate(HeaderSize + n);
					packet[0] = DataPacket;
					WriteUInt(packet, 1, _nextSendSequence);
					Buffer.BlockCopy(source, offset, packet, HeaderSize, n);
					_unacknowledged.AddLast(new Segment { Sequence = _nextSendSequence, Packet = packet, Length = HeaderSize + n });
					_nextSendSequence++;
					offset += n;
					length -= n;
				}
				SendDue();
			}
		}

		/// <summary>Takes a packet that arrived from the other side.</summary>
		public void ReceivePacket(byte[] buffer, int offset, int length) {
			lock (_sync) {
				if (_disposed) return;
				if (length < HeaderSize) {
					Failure = true;
					return;
				}
				_lastHeard = _clock.ElapsedMilliseconds;
				uint value = ReadUInt(buffer, offset + 1);
				switch (buffer[offset]) {
					case DataPacket:
						ReceiveData(value, buffer, offset + HeaderSize, length - HeaderSize);
						break;
					case AckPacket:
						Acknowledge(value);
						break;
					default:
						Failure = true;
						break;
				}
			}
		}

		private void ReceiveData(uint sequence, byte[] buffer, int offset, int length) {
			_ackPending = true;
			int distance = unchecked((int)(sequence - _nextExpected));
			if (distance < 0) return; // already delivered: only the acknowledgement was lost
			if (distance > 0) {
				if (distance <= CongestionWindow * 4 && !_outOfOrder.ContainsKey(sequence)) {
					var copy = new byte[length];
					Buffer.BlockCopy(buffer, offset, copy, 0, length);
					_outOfOrder.Add(sequence, copy);
				}
				return;
			}
			_receive(buffer, offset, length);
			_nextExpected++;
			byte[] next;
			while (_outOfOrder.TryGetValue(_nextExpected, out next)) {
				_outOfOrder.Remove(_nextExpected);
				_receive(next, 0, next.Length);
				_nextExpected++;
			}
		}

		private void Acknowledge(uint nextExpected) {
			while (_unacknowledged.Count > 0) {
				var first = _unacknowledged.First.Value;
				if (unchecked((int)(nextExpected - first.Sequence)) <= 0) break;
				_unacknowledged.RemoveFirst();
				_release(first.Packet);
			}
		}

		/// <summary>Resends what was not acknowledged in time, acknowledges what arrived, and checks for time-outs.</summary>
		public void Update() {
			lock (_sync) {
				if (_disposed) return;
				SendDue();
				if (_ackPending) {
					var ack = _allocate(HeaderSize);
					ack[0] = AckPacket;
					WriteUInt(ack, 1, _nextExpected);
					if (_transmit(ack, HeaderSize)) _ackPending = false;
					_release(ack);
				}
				if (_clock.ElapsedMilliseconds - _lastHeard > TimeoutMilliseconds) Timeout = true;
			}
		}

		private void SendDue() {
			long now = _clock.ElapsedMilliseconds;
			int sent = 0;
			foreach (var segment in _unacknowledged) {
				if (sent >= SendWindow) break;
				sent++;
				if (segment.LastSent >= 0 && now - segment.LastSent < ResendMilliseconds) continue;
				if (segment.Sends >= MaxResends) {
					Failure = true;
					return;
				}
				if (!_transmit(segment.Packet, segment.Length)) return;
				if (segment.LastSent < 0) _lastHeard = Math.Max(_lastHeard, now);
				segment.LastSent = now;
				segment.Sends++;
			}
		}

		private static void WriteUInt(byte[] buffer, int offset, uint value) {
			buffer[offset] = (byte)value;
			buffer[offset + 1] = (byte)(value >> 8);
			buffer[offset + 2] = (byte)(value >> 16);
			buffer[offset + 3] = (byte)(value >> 24);
		}

		private static uint ReadUInt(byte[] buffer, int offset) {
			return (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));
		}

		public void Dispose() {
			lock (_sync) {
				if (_disposed) return;
				_disposed = true;
				foreach (var segment in _unacknowledged) _release(segment.Packet);
				_unacknowledged.Clear();
				_outOfOrder.Clear();
			}
		}
	}
}
