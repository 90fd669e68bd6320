/*
 * Handles per-client packets for the handshake, chunk subscription, the clock echo and
 * asset-bundle negotiation. Handlers check _mode where order matters. HandshakeBegin moves Pre to
 * Handshaking, HandshakeResponse moves Handshaking to Authenticated or Invalid, and chunk and
 * avatar packets are accepted only once Connected. Replies are built in pooled blobs, sent through
 * SendPacket and then deallocated. The bundle description is serialized, checksummed and
 * LZ4-compressed before it is sent.
 */
using System;
using System.IO;
using Plukit.Base;
using Dornenor.Data;
using Dornenor.Logic;
using Dornenor.Tiles;
namespace Dornenor.Server {
	public sealed partial class ClientServerConnection {
		/// <summary>
		/// Avatar updates are only queued here. Update drains the queue against the controlled
		/// entity and recycles each packet after handling it, so a packet that arrives before that
		/// entity is known waits in the queue.
		/// </summary>
		public bool HandlerAvatarUpdate(DataPacket packet) {
			if (_mode != ClientMode.Connected) {
				throw new InvalidOperationException("Incorrect state for this packet");
			}

			_avatarUpdatePacketQueue.Enqueue(packet);
			return true;
		}

		internal void ReceiveChunkSubscribe(DataPacket packet) {
			if (_mode != ClientMode.Connected) {
				throw new InvalidOperationException("Incorrect state for this packet");
			}
			var key = new ChunkKey(packet.Blob.FetchBlob("chunk").GetVector3I());
			// If the chunk manager refuses the subscription, the client's own request blob is
			// echoed back in ChunkDenied, so the reply carries the same chunk key.
			if (!_chunkManager.SubscribeChunk(key, ChunkFetchKind.ClientChunkSubscribe, _controlledEntityId)) {
				SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ChunkDenied, packet.Blob));
			}
		}

		internal void ReceiveChunkUnsubscribe(DataPacket packet) {
			if (_mode != ClientMode.Connected) {
				throw new InvalidOperationException("Incorrect state for this packet");
			}
			var key = new ChunkKey(packet.Blob.FetchBlob("chunk").GetVector3I());
			// A failed unsubscribe is answered the same way as a refused subscribe, with the
			// request blob echoed in ChunkDenied.
			if (!_chunkManager.UnsubscribeChunk(key)) {
				SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ChunkDenied, packet.Blob));
			}
		}

		public void ReceiveClockBounce(DataPacket packet, Timestep clockNow) {
			// Works on a clone so the incoming blob is left untouched, and the clone is
			// deallocated after sending. The client's timestep moves to bounceClock and timestep
			// becomes the server clock: a request stamped 100 and answered at server time 250
			// carries bounceClock 100 and timestep 250.
			var blob = packet.Blob.Clone();
			blob.SetTimestep("bounceClock", packet.Blob.GetTimestep("timestep"));
			blob.SetTimestep("timestep", clockNow);
			SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ClockEcho, blob));
			Blob.Deallocate(ref blob);
		}
		public void HandshakeBegin(DataPacket packet, Timestep clockNow) {
			if (_mode != ClientMode.Pre) {
				throw new InvalidOperationException("Incorrect state for this packet");
			}
            // Handshake2 turns the client's opening data into the challenge stream. The mode
            // changes after the challenge is sent, so a second HandshakeBegin is rejected by the
            // check above.
            var stream = _serverAuth.Handshake2(packet.CopyData());
			SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.HandshakeChallenge, stream, false));
			_mode = ClientMode.Handshaking;
		}

		public void HandshakeResponse(DataPacket packet, Timestep clockNow) {
			if (_mode != ClientMode.Handshaking) {
				throw new InvalidOperationException("Incorrect state for this packet.");
			}
            var cred = _serverAuth.HandshakeFinal(packet.CopyData());
            Blob blob;
            try {
                // The inner catch disposes the new credential on any failure and rethrows, so only
                // a credential that passed every check below is kept.
                try {
                    if (!cred.Valid) {
                        throw new HandshakeException("error.startGame.invalidCredential");
                    }
                    if (ServerContext.RightsManager.IsBanned(cred.Username, cred.Uid)) {
                        throw new HandshakeException("error.startGame.banned");
                    }
                    // First-player rights are granted only after the validity and ban checks have
                    // passed.
                    if (_server.ShouldGrantFirstPlayerFullRights()) {
                        ServerContext.RightsManager.CreateFullRights(cred.Username, cred.Uid);
                    }
                } catch {
                    cred.Dispose();
                    throw;
                }
                // Any previous credential is disposed before the new one replaces it.
                if (Credentials != null) {
                    Credentials.Dispose();
                }
                Credentials = cred;
            } catch (Exception e) {
                // HandshakeExceptions are expected rejections and are logged as unimportant, while
                // anything else is logged in full. Either way the client gets a failed
                // HandshakeResult, with translate set for translation-key messages, and the mode
                // becomes Invalid, which every later state check rejects.
                if (!(e is HandshakeException)) {
                    Logger.LogException(e);
                } else {
                    Logger.LogUnimportantException("HandShakeFailure", e);
                }
                blob = BlobAllocator.Blob(true);
                blob.SetBool("success", false);
                blob.SetString("error", e.Message);
                blob.SetBool("translate", e is Translation.TranslateException || e is HandshakeException);
                SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.HandshakeResult, blob));
                Plukit.Base.Blob.Deallocate(ref blob);
                _mode = ClientMode.Invalid;
                return;
            }
            blob = BlobAllocator.Blob(true);
            blob.SetBool("success", true);
            SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.HandshakeResult, blob));
            Plukit.Base.Blob.Deallocate(ref blob);
            _mode = ClientMode.Authenticated;
        }

		public void ReceiveRequestBundle(DataPacket packet, Timestep clockNow) {
			// Falls back to the active bundle when the request names none.
			var bundleHash = packet.Blob.GetString("bundle", GameContext.AssetBundleManager.ActiveBundleHash() );
            var describedBlob = GameContext.AssetBundleManager.DescribeBundle(bundleHash);
			var responseBlob = BlobAllocator.Blob(true);
			responseBlob.SetString("bundle", bundleHash);
            // Both pooled streams are requested at 8 * 1024 * 1024 = 8,388,608 bytes.
            var ins = Allocator.MemoryStreamAllocator.Allocate(8 * 1024 * 1024);
            var outs = Allocator.MemoryStreamAllocator.Allocate(8 * 1024 * 1024);
            describedBlob.WriteFull(ins);
            // Rewinding after the write lets the checksum cover the whole serialized description.
            ins.Seek(0, SeekOrigin.Begin);
            var datacrc = Crc64.Compute(ins);
            var encodeContext = Allocator.LZ4EncodeContextAllocator.Allocate();
			Compression.Compress(encodeContext, ins, outs);
			// Compacting and then rewinding leaves outs holding just the compressed bytes,
			// positioned at the start for the second checksum and for the packet.
			Allocator.MemoryStreamAllocator.CompactMemoryStream(ref outs);
			outs.Seek(0, SeekOrigin.Begin);
			var compressedcrc = Crc64.Compute(outs);
			Allocator.LZ4EncodeContextAllocator.Release(ref encodeContext);
			Allocator.MemoryStreamAllocator.Release(ref ins);
            // Both checksums go out as decimal strings: one over the uncompressed description and
            // one over the compressed bytes.
            responseBlob.SetString("datastreamcrc", datacrc.ToString());
            responseBlob.SetString("compressedcrc", compressedcrc.ToString());
            SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.DescribeBundle, responseBlob, outs, true));
            Blob.Deallocate(ref responseBlob);
            Blob.Deallocate(ref describedBlob);
        }

        public void ReceiveBundleActivated(DataPacket packet, Timestep clockNow) {
        	// Once the client reports the bundle active, it is sent the client configuration,
        	// which HandleHello otherwise sends after a successful hello.
        	SendConfigureClient();
        }
    }
}
