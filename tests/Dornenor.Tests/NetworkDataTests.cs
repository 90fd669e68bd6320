using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dornenor.Core;
using Dornenor.Data;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// The wire between client and server: a packet written on one end of a loopback TCP
    /// connection arrives whole, with its kind and blob, on the other.
    /// </summary>
    public class NetworkDataTests {
        internal static int FreePort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static T WaitFor<T>(Func<T> poll, Action pump = null) where T : class {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(20)) {
                if (pump != null) pump();
                var result = poll();
                if (result != null) return result;
                Thread.Sleep(5);
            }
            throw new TimeoutException("Nothing arrived");
        }

        [Fact]
        public void PacketCrossesLoopbackBothWays() {
            Constants.PortNumber = FreePort();
            var server = new NetworkDataServer(true, false, null, null);
            server.Start();
            try {
                var client = NetworkDataClient.Connect("127.0.0.1:" + Constants.PortNumber);
                bool p2p;
                var accepted = WaitFor(() => server.FetchNewConnection(out p2p), server.Update);

                var blob = BlobAllocator.Blob(true);
                blob.SetString("message", "hello farm");
                blob.SetLong("coins", 1234567890123L);
                blob.FetchBlob("nested").SetBool("ripe", true);
                client.Write(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ConsoleMessage, blob));

                var received = WaitFor(() => accepted.Read(), server.Update);
                Assert.Equal(DataPacketKind.ConsoleMessage, received.Kind);
                Assert.Equal("hello farm", received.Blob.GetString("message"));
                Assert.Equal(1234567890123L, received.Blob.GetLong("coins"));
                Assert.True(received.Blob.GetBlob("nested").GetBool("ripe"));

                var reply = BlobAllocator.Blob(true);
                reply.SetString("answer", "welcome");
                accepted.Write(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ConsoleMessage, reply));
                var back = WaitFor(() => client.Read());
                Assert.Equal("welcome", back.Blob.GetString("answer"));
                client.Dispose();
                accepted.Dispose();
            } finally {
                server.Dispose();
            }
        }
    }
}
