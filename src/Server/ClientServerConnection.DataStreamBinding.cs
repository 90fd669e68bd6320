/*
 * Queues client resource requests, sends the resources back LZ4-compressed while bandwidth allows,
 * and forwards console packets to the server loop. ProcessPackets calls SendRequestedResources on
 * every pass. That method drains the queue in arrival order until the queue is empty or the
 * connection's send cost passes the limit, leaving the rest for later passes.
 */
using System;
using System.IO;
using Plukit.Base;
using Dornenor.Data;

namespace Dornenor.Server {
	public sealed partial class ClientServerConnection {
		public void ConsoleMessage(DataPacket packet) {
			_server.HandleConsoleMessage(packet.Blob, this);
		}

		public void ReceiveRequestResource(DataPacket packet, Plukit.Base.Timestep clockNow) {
            var resourceHash = packet.Blob.GetString("hash");
            var bundle = packet.Blob.GetString("bundle");
            // Requests are only queued here; nothing is read or sent until SendRequestedResources
            // runs.
            _resourceRequests.Enqueue(new Collections.Pair<string, string>(resourceHash, bundle));
        }

		private void SendRequestedResources() {
			
			while (true) {		
                if (_resourceRequests.Count == 0) {
					return;
				}
				// dont break new client requests with no timeouts on old clients by anticipating bandwidth utilization
				if (_connection.SendCost() > (1000 * 1000)) {
					return;
				}
				var resourcePair = _resourceRequests.Dequeue();
                var resource = resourcePair.A;
                var bundle = resourcePair.B;
				
				var responseBlob = BlobAllocator.Blob(true);
				responseBlob.SetString("bundle", bundle);
				responseBlob.SetString("hash", resource);
				CompressAndSendResourceTask(resource, responseBlob);
			}
		}

		private void CompressAndSendResourceTask(string resourceHash, Blob responseBlob) {
			MemoryStream destination;
            using (var inputStream = GameContext.AssetBundleManager.GetStreamByHash(resourceHash)) {
				// size holds the uncompressed length, and the output buffer is sized to LZ4's
				// worst case for that length so compression has room for any input.
				responseBlob.SetLong("size", inputStream.Length);
				var compressContext = Allocator.LZ4EncodeContextAllocator.Allocate();
				destination = Allocator.MemoryStreamAllocator.Allocate(LZ4Net.LZ4Codec.MaximumOutputLength((int) inputStream.Length));

                Compression.Compress(compressContext, inputStream, destination);
                Allocator.LZ4EncodeContextAllocator.Release(ref compressContext);
				Allocator.MemoryStreamAllocator.CompactMemoryStream(ref destination);
				destination.Seek(0, SeekOrigin.Begin);
			}

			SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.BundleResource, responseBlob, destination, true));
			Blob.Deallocate(ref responseBlob);
		}

		public void ReceiveAssetBlobUpload(DataPacket packet) {
			if (_mode != ClientMode.Authenticated) {
				throw new InvalidOperationException("Incorrect state for this packet");
			}
		}
	}
}
