/*
 * Carries framed data packets over a connected TCP socket, with one thread reading and one thread
 * writing. Each frame is a size byte, a header holding the packet kind and optional VLQ blob and
 * data lengths, and then the raw blob and data bytes. The reader parses frames into pooled
 * packets, queues them on ReceivePackets and pauses while that queue is full. The writer sleeps on
 * _writeEvent until Wake signals it, drains the sendable packets into a 64 KB combining buffer and
 * flushes it to the socket.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;

namespace Dornenor.Data {
	internal sealed class NetworkDataConnection : DataConnection {
		private readonly Socket _socket;
		/// <summary>
		/// Signalled by Wake and Dispose. The writer waits on it between batches of packets.
		/// </summary>
		private readonly HeavyEvent _writeEvent = new HeavyEvent();
		private IDisposable _owner;
		private Thread _reader;
		private Thread _writer;
		/// <summary>
		/// Once set, later timeout requests keep applying the local timeouts.
		/// </summary>
		private bool _localConnection;
		/// <summary>
		/// Used only by the writer thread through Send and SendFlush, so it has no locking.
		/// </summary>
		private readonly MemoryStream _sendCombineBuffer = new MemoryStream(sendCombineBufferSize);
		private const int sendCombineBufferSize = 65536;
		private const int disconnectGraceMilliseconds = 2000;

		public NetworkDataConnection(Socket socket, IDisposable owner, bool local) {
			_owner = owner;
			_socket = socket;
			// Linger on with zero seconds makes closing the socket drop unsent data and reset the
			// connection at once.
			_socket.LingerState = new LingerOption(true, 0);
			// Nagle is turned off. Small writes are batched by _sendCombineBuffer instead.
			_socket.NoDelay = true;
			_socket.SendBufferSize = 1024 * 1024;
			_socket.ReceiveBufferSize = 1024 * 1024;

			// The timeouts are set before the threads start, so the first blocking Receive and
			// Send calls already use them.
			if(local) {
				SetLocalConnectionMode();
			} else {
				RequestShortTimeouts();
			}

			_reader = new Thread(Reader);
			_writer = new Thread(Writer);
			_reader.Start();
			_writer.Start();
		}

		protected override void Dispose(bool disposing) {
			if(disposing) {
				// The event is set after Close so that the woken writer exits its loop. Closing
				// the socket then breaks the reader out of a blocking Receive.
				Close();

				if(_writeEvent != null) _writeEvent.Set();

				if(_socket != null) {
					Logger.WriteLine("Closing socket.");
					_socket.Close();
				}

				ThreadHelper.Dispose(ref _reader);
				ThreadHelper.Dispose(ref _writer);

				if(_owner != null) {
					_owner.Dispose();
					_owner = null;
				}

				if(_writeEvent != null) _writeEvent.Dispose();
			}

			base.Dispose(disposing);
		}

		private void Read(byte[] buffer, int count) {
			// Fills buffer[0..count) exactly, looping over partial receives. A receive of zero
			// bytes means the peer closed the connection and becomes a SocketException, which the
			// reader treats as a quiet close.
			if(buffer.Length < count) throw new Exception();
			int offset = 0;
			int amountToRead = count;

			while(amountToRead > 0) {
				int count2 = _socket.Receive(buffer, offset, amountToRead, SocketFlags.None);
				if(count2 > 0) {
					offset += count2;
					amountToRead -= count2;
				} else {
					throw new SocketException();
				}
			}

			if(amountToRead != 0) {
				throw new Exception();
			}
		}

		/// <summary>
		/// Reads a packet body of the length the peer's header declares, a buffer's worth at a time.
		/// The stream grows with the bytes that have arrived, not with the declared length.
		/// </summary>
		private MemoryStream ReadStream(byte[] buffer, int length) {
			// Growth example, assuming the allocator returns exactly the requested capacity: with
			// length 10000 and a 4096-byte buffer, the stream starts at 4096, grows to 8192 before
			// the second chunk, and grows to 10000 before the last 1808 bytes.
			var stream = Allocator.MemoryStreamAllocator.Allocate(Math.Min(length, buffer.Length));
			while(stream.Length < length) {
				int chunk = Math.Min(length - (int)stream.Length, buffer.Length);
				Read(buffer, chunk);
				// The stream is regrown by doubling, capped at the declared length, before a chunk
				// that would overflow it is written.
				if(stream.Length + chunk > stream.Capacity) {
					var larger = Allocator.MemoryStreamAllocator.Allocate((int)Math.Min(length, stream.Capacity * 2L));
					larger.Write(stream.GetBuffer(), 0, (int)stream.Length);
					Allocator.MemoryStreamAllocator.Release(ref stream);
					stream = larger;
				}
				stream.Write(buffer, 0, chunk);
			}
			// The stream is rewound so that the consumer reads from the start.
			stream.Seek(0, SeekOrigin.Begin);
			return stream;
		}

		[HandleProcessCorruptedStateExceptions, SecurityCritical]
		private void Reader() {
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
			double downstreamThrottleAmount = 0;

			try {
				var headerStream = new MemoryStream(4096);
				// The header stream's backing array also serves as the scratch buffer for body
				// reads. This is safe only because the header is fully parsed before ReadStream
				// overwrites the array.
				var readerBuffer = headerStream.GetBuffer();

				while(!Closed()) {
					Read(readerBuffer, 1);
					var remaining = readerBuffer[0];
					// The size byte counts the header bytes that follow it, excluding itself. The
					// 32-byte limit matches the one the writer enforces.
					if(remaining > 32) throw new Exception("Packet received with incorrect header: " + remaining);
					headerStream.Position = 0;
					// Read fills the array from index 0, so setting the length exposes exactly the
					// header bytes to the stream's parser.
					headerStream.SetLength(remaining);
					Read(readerBuffer, remaining);

					var kind = (DataPacketKind)headerStream.ReadByteThrowEof();
					var blobLength = 0;
					var dataLength = 0;

					// The lengths are optional and positional: a kind-only header has neither, and
					// a data length is present only after a blob length.
					if(headerStream.Position != headerStream.Length) blobLength = headerStream.ReadVlqu().SafeCastToInt();
					if(headerStream.Position != headerStream.Length) dataLength = headerStream.ReadVlqu().SafeCastToInt();
					if(headerStream.Position != headerStream.Length) throw new Exception("Malformed packet header " + headerStream.Position + ":" + headerStream.Length + ":" + remaining + ":" + blobLength + ":" + dataLength);

					MemoryStream blobStream = null;
					if(blobLength > 0) {
						blobStream = ReadStream(readerBuffer, blobLength);
					}

					MemoryStream dataStream = null;
					if(dataLength > 0) {
						dataStream = ReadStream(readerBuffer, dataLength);
					}

					if(Constants.NetworkDownstreamThrottlingRate != 0) {
						// Throttle debt is kept in milliseconds. Only the whole milliseconds
						// actually slept are subtracted, so any remainder carries over to the next
						// packet.
						downstreamThrottleAmount += (blobLength + dataLength + remaining) / Constants.NetworkDownstreamThrottlingRate;
						int msToSleep = (int)downstreamThrottleAmount;

						if(msToSleep > 0) {
							Thread.Sleep(msToSleep);
							downstreamThrottleAmount -= msToSleep;
						}
					}

					ReceivePackets.Enqueue(Allocator.DataPacketAllocator.Allocate().Initialize(kind, blobStream, dataStream, true));
					// Back-pressure: the reader stops pulling from the socket while ReceivePackets
					// is at its limit, rechecking every 1000 ms.
					if(!Closed()) ReceivePackets.WaitForNotFullQueue(Constants.ReceivePacketsLimit, 1000);
				}
			} catch(Exception ourException) {
				if(!Closed()) {
					// Socket, disposal and end-of-stream errors mean the connection ended, so it
					// is closed quietly. Any other exception fails it.
					if(!(ourException is ObjectDisposedException) && !(ourException is SocketException) && !(ourException is EndOfStreamException)) {
						Fail(ourException);
					} else {
						Close();
					}
				} else {
					if(!(ourException is ObjectDisposedException) && !(ourException is SocketException) && !(ourException is EndOfStreamException)) {
						Logger.LogException(ourException);
					}
				}
			}
		}
		

		[HandleProcessCorruptedStateExceptions, SecurityCritical]
		private void Writer() {
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
			double upstreamThrottleAmount = 0;

			try {
				var packetBuffer = new MemoryStream(sendCombineBufferSize);
				// The event is set once before the loop so the first pass sends whatever was
				// queued before the thread started.
				_writeEvent.Set();

				while(!Closed()) {
					_writeEvent.Wait();
					// The event is reset before draining, so a Wake that arrives during the drain
					// is kept for the next pass.
					_writeEvent.Reset();

					while(true) {
						if(Closed()) {
							break;
						}

						DataPacket sendPacket;
						if(!PickNextSendablePacket(out sendPacket)) {
							break;
						}

						int blobLength = sendPacket.BlobStream == null ? 0 : sendPacket.BlobStream.Length.SafeCastToInt();
						int dataLength = sendPacket.DataStream == null ? 0 : sendPacket.DataStream.Length.SafeCastToInt();

						if(Constants.NetworkUpstreamThrottlingRate != 0) {
							// The header is estimated at 10 bytes here, whereas the reader counts
							// the actual header size.
							upstreamThrottleAmount += (blobLength + dataLength + 10) / Constants.NetworkUpstreamThrottlingRate;
							int msToSleep = (int)upstreamThrottleAmount;

							if(msToSleep > 0) {
								Thread.Sleep(msToSleep);
								upstreamThrottleAmount -= msToSleep;
							}
						}

						packetBuffer.SetLength(0);
						packetBuffer.WriteByte(0); //Byte reserved for size field
						packetBuffer.WriteByte((byte)sendPacket.Kind);
						// A zero blob length is still written when only data is present, so the
						// reader finds the data length in second position.
						if(blobLength > 0 || dataLength > 0) packetBuffer.WriteVlqu((ulong)blobLength);
						if(dataLength > 0) packetBuffer.WriteVlqu((ulong)dataLength);

						// The size excludes the reserved byte itself. For example, a kind-only
						// packet gives Position 2 and headerSize 1.
						byte headerSize = (packetBuffer.Position - 1).SafeCastToByte();

						if(headerSize > 32) throw new Exception();

						packetBuffer.Seek(0, SeekOrigin.Begin);
						packetBuffer.WriteByte(headerSize);
						packetBuffer.Seek(0, SeekOrigin.End);

						Send(packetBuffer.GetBuffer(), 0, (int)packetBuffer.Length);

						if(blobLength > 0) {
							// Sending starts at each stream's current position, but the byte count
							// is the stream's full length.
							long blobStart = sendPacket.BlobStream.Seek(0, SeekOrigin.Current);
							Send(sendPacket.BlobStream.GetBuffer(), (int)blobStart, blobLength);
						}

						if(dataLength > 0) {
							long dataStart = sendPacket.DataStream.Seek(0, SeekOrigin.Current);
							Send(sendPacket.DataStream.GetBuffer(), (int)dataStart, dataLength);
						}

						var disconnect = sendPacket.Kind == DataPacketKind.Disconnect;
						sendPacket.Recycle();
						if(disconnect) {
							// The Disconnect that ServerFail queued is the last packet: the client gets a moment
							// to read it and close, then the connection ends.
							SendFlush();
							var waited = Stopwatch.StartNew();
							while(!Closed() && waited.ElapsedMilliseconds < disconnectGraceMilliseconds) Thread.Sleep(10);
							Close();
							break;
						}
					}

					// Each drained batch is flushed, so combined bytes never wait for a later
					// Wake.
					SendFlush();
				}
			} catch(Exception ourException) {
				if(!Closed()) {
					// Unlike the reader, the writer does not treat EndOfStreamException as a quiet
					// close.
					if(!(ourException is ObjectDisposedException) && !(ourException is SocketException)) {
						Fail(ourException);
					} else {
						Close();
					}
				} else {
					if(!(ourException is ObjectDisposedException) && !(ourException is SocketException)) {
						Logger.LogException(ourException);
					}
				}
			}
		}

		public override void Fail(Exception e) {
			try {
				// Closing the socket first unblocks both threads' socket calls, and their handlers
				// see the connection as already closed.
				if(_socket != null) _socket.Close();
			} catch { } //We don't need exceptions on top of exceptions here...
			base.Fail(e);
		}
		private void Send(byte[] data, int offset, int length) {
			// Trace: with 60000 bytes buffered and 100000 to send, 5536 bytes fill the buffer. The
			// buffer is flushed, one whole 65536-byte block goes straight to the socket, and the
			// last 28928 bytes are buffered.
			while(length > 0) {
				int spaceRemaining = sendCombineBufferSize - (int)_sendCombineBuffer.Length;

				if(spaceRemaining == 0) {
					SendFlush();
					// A flush must leave the buffer empty, or the space computation above would be
					// wrong.
					if(_sendCombineBuffer.Length != 0) throw new Exception();
					spaceRemaining = sendCombineBufferSize;

					// Once the buffer is empty, whole 64 KB blocks bypass the copy and are sent
					// directly.
					while(length >= spaceRemaining) {
						InternalSocketSend(data, offset, spaceRemaining);
						offset += spaceRemaining;
						length -= spaceRemaining;
					}
				}

				int chunk = length;
				if(chunk > spaceRemaining) chunk = spaceRemaining;
				
				_sendCombineBuffer.Write(data, offset, chunk);

				offset += chunk;
				length -= chunk;
			}
		}

		private void SendFlush() {
			int length = (int)_sendCombineBuffer.Length;
			if(length > 0) {
				byte[] data = _sendCombineBuffer.GetBuffer();
				InternalSocketSend(data, 0, length);
				_sendCombineBuffer.SetLength(0);
			}
		}

		private void InternalSocketSend(byte[] buffer, int offset, int length) {
			// Socket.Send may accept fewer bytes than requested in blocking mode, so the loop
			// repeats until all bytes are sent.
			while(length > 0) {
				int count = _socket.Send(buffer, offset, length, SocketFlags.None);
				if(count < 0) throw new Exception("Socket failed to send data.");
				if(count > length) throw new Exception("Socket error.");
				offset += count;
				length -= count;
			}
		}

		private void SetupTcpKeepalive() {
			try {
				// These are the Windows keepalive values: an on flag, then the idle time and the
				// probe interval, each a 32-bit count of milliseconds.
				byte[] inOptionValues = new byte[12];

				Array.Copy(BitConverter.GetBytes(1U), 0, inOptionValues, 0, 4);
				Array.Copy(BitConverter.GetBytes(10000000U), 0, inOptionValues, 4, 4);
				Array.Copy(BitConverter.GetBytes(1000000U), 0, inOptionValues, 8, 4);
				// Failure is only logged, because keepalive is optional on platforms that reject
				// this control code.
				_socket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);

			} catch(Exception e) {
				Logger.LogUnimportantException("Failed to set socket io control", e);
			}
		}

		protected override void Wake() {
			// A closed connection is not woken, since the writer has already left or is leaving
			// its loop.
			if(Closed()) return;
			_writeEvent.Set();
		}

		public override void RequestLongTimeouts() {
			try {
				if(_localConnection) {
					_socket.ReceiveTimeout = Constants.ConnectionTimeoutLocal;
					_socket.SendTimeout = Constants.ConnectionTimeoutLocal;
				} else {
					_socket.ReceiveTimeout = Constants.ConnectionTimeoutLong;
					_socket.SendTimeout = Constants.ConnectionTimeoutLong;
				}
			} catch(Exception e) {
				Logger.LogUnimportantException("Failed to set long socket timeouts", e);
			}

			// Keepalive is enabled only with long timeouts, where a quiet link may otherwise go
			// undetected for a long time.
			SetupTcpKeepalive();
		}

		private void RequestShortTimeouts() {
			try {
				if(_localConnection) {
					_socket.ReceiveTimeout = Constants.ConnectionTimeoutLocal;
					_socket.SendTimeout = Constants.ConnectionTimeoutLocal;
				} else {
					_socket.ReceiveTimeout = Constants.ConnectionTimeoutShort;
					_socket.SendTimeout = Constants.ConnectionTimeoutShort;
				}
			} catch(Exception e) {
				Logger.LogUnimportantException("Failed to set short socket timeouts", e);
			}
		}

		public void SetLocalConnectionMode() {
			// The flag is set before the timeouts, so it sticks even if setting them fails.
			_localConnection = true;
			try {
				_socket.ReceiveTimeout = Constants.ConnectionTimeoutLocal;
				_socket.SendTimeout = Constants.ConnectionTimeoutLocal;
			} catch(Exception e) {
				Logger.LogUnimportantException("Failed to set local socket timeouts", e);
			}
		}
	}
}
