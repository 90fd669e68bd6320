using System;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// The wire between client and server: a packet written on one end of a loopback TCP
    /// connection arrives whole, with its kind and blob, on the other.
    /// </summary>
    public class NetworkDataTests {
        [Fact]
        public void PacketCrossesLoopbackBothWays() {
            Constants.PortNumber = Programs.FreePort();
            var server = new NetworkDataServer(true, false, null, null);
            server.Start();
            try {
                var client = NetworkDataClient.Connect("127.0.0.1:" + Constants.PortNumber);
                bool p2p;
                var accepted = Programs.WaitFor(() => server.FetchNewConnection(out p2p), server.Update);

                var blob = BlobAllocator.Blob(true);
                blob.SetString("message", "hello farm");
                blob.SetLong("coins", 1234567890123L);
                blob.FetchBlob("nested").SetBool("ripe", true);
                client.Write(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ConsoleMessage, blob));

                var received = Programs.WaitFor(() => accepted.Read(), server.Update);
                Assert.Equal(DataPacketKind.ConsoleMessage, received.Kind);
                Assert.Equal("hello farm", received.Blob.GetString("message"));
                Assert.Equal(1234567890123L, received.Blob.GetLong("coins"));
                Assert.True(received.Blob.GetBlob("nested").GetBool("ripe"));

                var reply = BlobAllocator.Blob(true);
                reply.SetString("answer", "welcome");
                accepted.Write(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ConsoleMessage, reply));
                var back = Programs.WaitFor(() => client.Read());
                Assert.Equal("welcome", back.Blob.GetString("answer"));
                client.Dispose();
                accepted.Dispose();
            } finally {
                server.Dispose();
            }
        }

        /// <summary>
        /// The queue of deleted entity ids that the server sends out keeps first-in, first-out order
        /// for an id that is removed and then enqueued again.
        /// </summary>
        [Fact]
        public void ReEnqueuedEntityIdWaitsBehindEarlierIds() {
            var queue = new EntityIdUniqueQueue();
            queue.Enqueue(new EntityId(7));
            queue.Remove(new EntityId(7));
            queue.Enqueue(new EntityId(8));
            queue.Enqueue(new EntityId(7));
            Assert.Equal(new EntityId(8), queue.Dequeue());
            Assert.Equal(new EntityId(7), queue.Dequeue());
        }
    }
}
