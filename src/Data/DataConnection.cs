/*
 * Queues packets for one connection in both directions. Write sorts outgoing packets into a fast
 * lane and a slow lane for chunk data. PickNextSendablePacket interleaves the two lanes with a
 * byte budget, and Read drains ReceivePackets. Failure and closing are recorded in shared fields
 * that Read and Write consult, and Wake lets subclasses react to new packets and state changes.
 * Cleanup and Dispose recycle every queued and held packet.
 */
using System;
using Plukit.Base;
using static Dornenor.Allocator;
using Dornenor.Translation;

namespace Dornenor.Data {
	public class DataConnection {
		internal readonly LockedQueue<DataPacket> ReceivePackets = new LockedQueue<DataPacket>();
		private readonly LockedQueue<DataPacket> SendPackets = new LockedQueue<DataPacket>();
		private readonly LockedQueue<DataPacket> SlowLaneSendPackets = new LockedQueue<DataPacket>();
		private bool _closed;
		private Exception _error;
		private bool _disposed;

		/// <summary>
		/// Credit in cost units that the slow lane earns while fast packets go first; it is kept at
		/// zero or above.
		/// </summary>
		private long _slowLaneBudget;
		/// <summary>
		/// A packet already dequeued and costed but not yet handed out; each lane holds at most
		/// one.
		/// </summary>
		private DataPacket _nextPacket;
		private long _nextPacketCost;
		private DataPacket _nextSlowlanePacket;
		private long _nextSlowlanePacketCost;

		public void Dispose() {
			Dispose(true);
		}

		public void Write(DataPacket packet) {
			if (_closed) {
				// Once closed, writes are dropped and the packet goes straight back to the pool.
				packet.Recycle();
			} else {
				// Chunk and LOD chunk data take the slow lane, so other packet kinds do not queue
				// behind them.
				if (packet.Kind == DataPacketKind.ChunkData || packet.Kind == DataPacketKind.LodChunk) {
					SlowLaneSendPackets.Enqueue(packet);	
				} else {
					SendPackets.Enqueue(packet);
				}
				Wake();
			}
		}

		public DataPacket Read() {
			// Failure, closure and an empty queue all return null, so callers use GetFailure or
			// Closed to tell them apart.
			if (_error != null) {
				return null;
			}
			if (_closed) {
				return null;
			}

			if (ReceivePackets.Count == 0) {
				return null;
			}

			DataPacket result;
			if (!ReceivePackets.TryDequeue(out result)) {
				return null;
			}

			return result;
		}

		/// <summary>
		/// Unlike Fail, this leaves the connection open so the Disconnect packet carrying the
		/// message is still queued; only the first error is kept.
		/// </summary>
		public void ServerFail(Exception e) {
			if (_error == null) {
				_error = e;
			}
			Wake();
			var blob = BlobAllocator.Blob(true);
			blob.SetString("error", e.Message);
			blob.SetBool("translate", e is TranslateException);

			var data = Dornenor.Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.Disconnect, blob);
			// Initialize has already serialized the blob into the packet, so the local blob can be
			// freed.
			Blob.Deallocate(ref blob);
			this.Write(data);
		}

		public virtual void Fail(Exception e) {
			if (_error == null) {
				_error = e;
			}
			// Closing makes later Write calls recycle their packets instead of queuing them.
			_closed = true;
			Wake();
		}

		public bool Closed() {
			return _closed;
		}

		public void Close() {
			_closed = true;
			Wake();
		}

		public Exception GetFailure() {
			return _error;
		}

		/// <summary>
		/// Hook for subclasses, called after each write and state change; it does nothing here.
		/// </summary>
		protected virtual void Wake() {
		}

		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				// Packets are recycled before the queues are disposed, so they go back to the
				// pool.
				Cleanup();
				if (ReceivePackets != null) {
					ReceivePackets.Dispose();
				}
				if (SendPackets != null) {
					SendPackets.Dispose();
				}
				if (SlowLaneSendPackets != null) {
					SlowLaneSendPackets.Dispose();
				}
			}

			_disposed = true;
		}

		public void Cleanup() {
			DataPacket p;
			if (ReceivePackets != null) {
				while (ReceivePackets.TryDequeue(out p)) {
					p.Recycle();
				}
			}
			if (SendPackets != null) {
				while (SendPackets.TryDequeue(out p)) {
					p.Recycle();
				}
			}
			if (SlowLaneSendPackets != null) {
				while (SlowLaneSendPackets.TryDequeue(out p)) {
					p.Recycle();
				}
			}
			if (_nextPacket != null) {
				_nextPacket.Recycle();
				_nextPacket = null;
			}
			if (_nextSlowlanePacket != null) {
				_nextSlowlanePacket.Recycle();
				_nextSlowlanePacket = null;
			}
		}

		public virtual void RequestLongTimeouts() {
		}

		public bool PickNextSendablePacket(out DataPacket packet) {
			// After disposal nothing is handed out, even if packets remain.
			if (_disposed) {
				packet = null;
				return false;
			}
			// If there is no packet waiting to be sent we try to pull one in.
			if (_nextPacket == null) {
				if (this.SendPackets.TryDequeue(out this._nextPacket)) {
					if (this._nextPacket.Recycled) throw new Exception();
					// Cost is 10 plus both stream lengths, so a 40-byte blob stream and a 150-byte
					// data stream cost 200.
					this._nextPacketCost = 10L + (this._nextPacket.BlobStream == null ? 0L : this._nextPacket.BlobStream.Length) + (this._nextPacket.DataStream == null ? 0L : this._nextPacket.DataStream.Length);
				}
			}
			if (_nextSlowlanePacket == null) {
				if (this.SlowLaneSendPackets.TryDequeue(out this._nextSlowlanePacket)) {
					if (this._nextSlowlanePacket.Recycled) throw new Exception();
					this._nextSlowlanePacketCost = 10L + (this._nextSlowlanePacket.BlobStream == null ? 0L : this._nextSlowlanePacket.BlobStream.Length) + (this._nextSlowlanePacket.DataStream == null ? 0L : this._nextSlowlanePacket.DataStream.Length);
				}
			}
			// We want to give priority to fast lane packets in most cases.
			if (_nextSlowlanePacket != null && (_nextPacket == null || !(this._nextSlowlanePacketCost > this._slowLaneBudget))) {
				packet = this._nextSlowlanePacket;
				this._nextSlowlanePacket = null;
				this._slowLaneBudget -= this._nextSlowlanePacketCost;
				if (this._slowLaneBudget < 0L) {
					this._slowLaneBudget = 0L;
				}
				if (packet.Recycled) throw new Exception();
				return true;
			} else {
				// With the slow lane empty, the budget is reset so credit does not build up while
				// nothing waits there.
				if (_nextSlowlanePacket == null) {
					this._slowLaneBudget = 0L;
				}
				if (_nextPacket == null) {
					packet = null;
					return false;
				} else {
					packet = this._nextPacket;
					this._nextPacket = null;
					if (_nextSlowlanePacket != null) {
						this._slowLaneBudget += _nextPacketCost / 2L;
					}
					if (packet.Recycled) {
						throw new Exception();
					}
					return true;
				}
			}
		}

		/// <summary>
		/// Held packets count their full cost, but queued ones count only their data stream length.
		/// </summary>
		public long SendCost() {
			long cost = 0L;
			if (this._nextPacket != null) {
				cost += this._nextPacketCost;
			}
			if (this._nextSlowlanePacket != null) {
				cost += this._nextSlowlanePacketCost;
			}
			if (this.SendPackets.Count > 0) {
				Holder<long> packetTotalDataSize = new Holder<long>(0L);
				this.SendPackets.Map(delegate(DataPacket p)
				{
					if (p.DataStream != null) {
						packetTotalDataSize.Value += p.DataStream.Length;
					}
				});
				cost += packetTotalDataSize.Value;
			}
			if (this.SlowLaneSendPackets.Count > 0) {
				Holder<long> packetTotalDataSize = new Holder<long>(0L);
				this.SlowLaneSendPackets.Map(delegate(DataPacket p)
				{
					if (p.DataStream != null) {
						packetTotalDataSize.Value += p.DataStream.Length;
					}
				});
				cost += packetTotalDataSize.Value;
			}
			return cost;
		}

		public bool MoreToSend() {
			return _nextPacket != null || _nextSlowlanePacket != null || SendPackets.Count > 0 || SlowLaneSendPackets.Count > 0;
		}
	}
}
