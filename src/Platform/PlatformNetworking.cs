/*
 * Hides the Galaxy and Steam peer-to-peer APIs behind one send call and one id type. It also
 * frames game data packets over a reliable channel for each remote user. NetworkSession encodes
 * each outgoing DataPacket as a small header plus blob and data bytes and passes it to the
 * channel. The channel transmits through SendP2PPacket as unreliable immediate packets. Raw
 * incoming packets go into the channel, which hands decoded messages back through a callback into
 * a receive queue. Update then parses complete packets across message boundaries and queues them
 * on DataConnection. Send is called repeatedly until it returns false, and Update must run
 * regularly to drive the channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Galaxy.Api;
using Plukit.Base;
using Dornenor.Data;
using Steamworks;

namespace Dornenor.Platform
{
    public sealed class PlatformNetworking
    {
        public const int LobbyPlayerLimit = 16;

        public enum P2PSend
        {
            Reliable,
            ReliableImmediate,
            Unreliable,
            UnreliableImmediate
        }
        /// <summary>
        /// Maps the portable send mode to the active SDK's enum and returns that SDK's result.
        /// Reliable maps to Steam's buffered reliable mode, while ReliableImmediate maps to plain
        /// reliable. A value outside the four cases throws ArgumentException.
        /// </summary>
        public static bool SendP2PPacket(UserId remoteId, byte[] packetData, uint packetSize, P2PSend sendType)
        {
            if (PlatformManager.Client == PlatformManager.PlatformClient.Galaxy)
            {
                P2PSendType p2PSendType;
                switch (sendType)
                {
                    case P2PSend.Reliable:
                        p2PSendType = P2PSendType.P2P_SEND_RELIABLE;
                        break;
                    case P2PSend.ReliableImmediate:
                        p2PSendType = P2PSendType.P2P_SEND_RELIABLE_IMMEDIATE;
                        break;
                    case P2PSend.Unreliable:
                        p2PSendType = P2PSendType.P2P_SEND_UNRELIABLE;
                        break;
                    case P2PSend.UnreliableImmediate:
                        p2PSendType = P2PSendType.P2P_SEND_UNRELIABLE_IMMEDIATE;
                        break;
                    default:
                        throw new ArgumentException("sendType");
                }
                return GalaxyInstance.Networking().SendP2PPacket(remoteId.GalaxyId, packetData, packetSize, p2PSendType);
            }
            else
            {
                EP2PSend p2PSendType;
                switch (sendType)
                {
                    case P2PSend.Reliable:
                        p2PSendType = EP2PSend.k_EP2PSendReliableWithBuffering;
                        break;
                    case P2PSend.ReliableImmediate:
                        p2PSendType = EP2PSend.k_EP2PSendReliable;
                        break;
                    case P2PSend.Unreliable:
                        p2PSendType = EP2PSend.k_EP2PSendUnreliable;
                        break;
                    case P2PSend.UnreliableImmediate:
                        p2PSendType = EP2PSend.k_EP2PSendUnreliableNoDelay;
                        break;
                    default:
                        throw new ArgumentException("sendType");
                }
                return SteamNetworking.SendP2PPacket(remoteId.SteamId, packetData, packetSize, p2PSendType);
            }
        }

        public static bool CloseP2PSession(UserId remoteId)
        {
            // On Galaxy no close call is made and true is returned.
            if (PlatformManager.Client == PlatformManager.PlatformClient.Galaxy) return true;
            else return SteamNetworking.CloseP2PSessionWithUser(remoteId.SteamId);
        }
    }

    /// <summary>
    /// Only one field is meaningful, depending on which constructor was used. The other field holds
    /// a default CSteamID or null, so callers read the field that matches PlatformManager.Client.
    /// </summary>
    public struct UserId
    {
        public CSteamID SteamId;
        public GalaxyID GalaxyId;

        public UserId(GalaxyID id)
        {
            SteamId = new CSteamID();
            GalaxyId = id;
        }

        public UserId(CSteamID id)
        {
            SteamId = id;
            GalaxyId = null;
        }
    }

    class NetworkSession
    {
        public readonly UserId RemoteId;
        public DataConnection DataConnection;

        /// <summary>
        /// Messages delivered by the channel, each a pooled copy paired with its byte length.
        /// Parsing reads across entries, starting at _receiveOffset in the head entry.
        /// </summary>
        readonly Queue<Collections.Pair<byte[], int>> _receiveQueue = new Queue<Collections.Pair<byte[], int>>();
        /// <summary>
        /// Bytes of the head queued message already consumed. It is reset to 0 whenever that entry
        /// is dequeued.
        /// </summary>
        int _receiveOffset = 0;
        /// <summary>
        /// Scratch stream reused for building outgoing frames in SendPacket and for peeking
        /// incoming headers in Update; both clear it before use.
        /// </summary>
        readonly MemoryStream _buffer = new MemoryStream(256);
        /// <summary>
        /// True until the first PollFresh call.
        /// </summary>
        bool _fresh;
        Lansatia.ReliableEndpoint.Channel _reliableEndpoint;

        public NetworkSession(UserId remoteId, bool serverMode)
        {
            RemoteId = remoteId;
            DataConnection = new DataConnection();
            _fresh = true;
            SetupReliableEndpoint(serverMode);
        }

        private void SetupReliableEndpoint(bool serverMode)
        {
            // Passes the pool allocator hooks and the transmit and receive callbacks to the
            // channel; serverMode is passed through unchanged.
            _reliableEndpoint = new Lansatia.ReliableEndpoint.Channel(serverMode, AllocateBuffer, ReleaseBuffer, ReliableTransmitCallback, ReliableReceiveCallback);
        }

        private void ReleaseBuffer(byte[] buffer)
        {
            Allocator.ByteAllocator.Release(ref buffer);
        }

        private byte[] AllocateBuffer(int length)
        {
            return Allocator.ByteAllocator.AllocateDirty(length);
        }

        private void ReliableReceiveCallback(byte[] buffer, int offset, int length)
        {
            // Copies the delivered bytes into a pooled array requested with length bytes instead
            // of keeping the channel's buffer. The copy is released once Read or ConsumeBytes
            // passes its last byte, or by Cleanup.
            var b = Allocator.ByteAllocator.AllocateDirty(length);
            Array.Copy(buffer, offset, b, 0, length);
            _receiveQueue.Enqueue(new Collections.Pair<byte[], int>(b, length));
        }

        private bool ReliableTransmitCallback(byte[] buffer, int length)
        {
            // Every transmission from the channel goes out as an unreliable immediate platform
            // packet, and the platform's result is returned to the channel.
            return PlatformNetworking.SendP2PPacket(RemoteId, buffer, (uint)length, PlatformNetworking.P2PSend.UnreliableImmediate);
        }

        /// <summary>
        /// Sends at most one packet per call and returns true only if more remain, so callers loop
        /// until false. It returns false without sending when the channel is congested, the
        /// connection is closed, or nothing is sendable.
        /// </summary>
        public bool Send()
        {
            if (_reliableEndpoint.Congested) return false;
            if (DataConnection.Closed()) return false;
            DataPacket dataPacket;
            if (!DataConnection.PickNextSendablePacket(out dataPacket)) return false;
            SendPacket(dataPacket);
            return DataConnection.MoreToSend();
        }

        /// <summary>
        /// Frame layout: a header-length byte, a kind byte, an optional WriteVlqu blob length, an
        /// optional data length, then the blob bytes and the data bytes. The blob length is written
        /// whenever either part is non-empty, so a lone length is always the blob's. A 10-byte blob
        /// with no data gives the header [2, kind, 10].
        /// </summary>
        private void SendPacket(DataPacket packet)
        {
            var blobLength = packet.BlobStream == null ? 0 : packet.BlobStream.Length.SafeCastToInt();
            var dataLength = packet.DataStream == null ? 0 : packet.DataStream.Length.SafeCastToInt();
            _buffer.SetLength(0);
            _buffer.WriteByte(0);                                                                                                                          //Header size 0
            _buffer.WriteByte((byte)packet.Kind);                                                                                                          //Kind
            if (blobLength > 0 || dataLength > 0) _buffer.WriteVlqu((ulong)blobLength);                                                                   //Blob Length
            if (dataLength > 0) _buffer.WriteVlqu((ulong)dataLength);                                                                                      //Data Length
            // Counts the header bytes after the first byte, which is a placeholder rewritten just
            // below. For [2, kind, 10] the position is 3, giving 2. The limit of 32 matches the
            // check in Update.
            var headerLength = (_buffer.Position - 1).SafeCastToByte();
            if (headerLength > 32) throw new Exception("headerLength > 32 " + headerLength);
            _buffer.Seek(0, SeekOrigin.Begin);
            _buffer.WriteByte(headerLength);                                                                                                               //Header Length
            _buffer.Seek(0, SeekOrigin.End);
            // A blob over 65536 bytes is not copied into _buffer. The header, blob and data go as
            // separate messages from their own stream buffers, and the receiver joins them by byte
            // count, so message boundaries don't matter.
            if (blobLength > 65536)
            {
                Send(_buffer.GetBuffer(), 0, (int)_buffer.Length);
                if (blobLength > 0)
                {
                    // Seeking 0 from Current only reads the stream's position, so sending starts
                    // where the stream currently stands.
                    var blobOffset = packet.BlobStream.Seek(0, SeekOrigin.Current);
                    Send(packet.BlobStream.GetBuffer(), (int)blobOffset, blobLength);
                }
                if (dataLength > 0)
                {
                    var dataOffset = packet.DataStream.Seek(0, SeekOrigin.Current);
                    Send(packet.DataStream.GetBuffer(), (int)dataOffset, dataLength);
                }
            }
            else
            {
                if (blobLength > 0)
                {
                    var blobOffset = packet.BlobStream.Seek(0, SeekOrigin.Current);
                    _buffer.Write(packet.BlobStream.GetBuffer(), (int)blobOffset, blobLength);
                }
                // The blob already sits in _buffer here, so header and blob go as one message and
                // a large data part follows as a second.
                if (dataLength > 65536)
                {
                    Send(_buffer.GetBuffer(), 0, (int)_buffer.Length);
                    var dataOffset = packet.DataStream.Seek(0, SeekOrigin.Current);
                    Send(packet.DataStream.GetBuffer(), (int)dataOffset, dataLength);
                }
                else
                {
                    if (dataLength > 0)
                    {
                        var dataOffset = packet.DataStream.Seek(0, SeekOrigin.Current);
                        _buffer.Write(packet.DataStream.GetBuffer(), (int)dataOffset, dataLength);
                    }
                    Send(_buffer.GetBuffer(), 0, (int)_buffer.Length);
                }
            }
            // Clears the scratch stream and returns the packet to its pool, so the packet must not
            // be used after this call.
            _buffer.SetLength(0);
            packet.Recycle();
        }

        private void Send(byte[] source, int offset, int length)
        {
            _reliableEndpoint.SendMessage(source, offset, length);
        }

        /// <summary>
        /// Decoded messages come back through ReliableReceiveCallback, possibly during this call or
        /// a later Update.
        /// </summary>
        public void ReceivePacket(byte[] buffer, uint receivedSize)
        {
            _reliableEndpoint.ReceivePacket(buffer, 0, (int)receivedSize);
        }

        public void Close()
        {
            DataConnection.Close();
            PlatformNetworking.CloseP2PSession(RemoteId);
        }

        /// <summary>
        /// Returns every queued received copy to the pool and resets the offset, so no partial
        /// frame survives.
        /// </summary>
        private void Cleanup()
        {
            DataConnection.Cleanup();
            while (_receiveQueue.Count > 0)
            {
                var entry = _receiveQueue.Dequeue();
                Allocator.ByteAllocator.Release(ref entry.A);
            }
            _receiveOffset = 0;
        }

        /// <summary>
        /// Drives the channel and closes the connection on timeout or failure. It then parses as
        /// many complete packets as the queued bytes allow. Nothing is consumed until the header
        /// and both payloads are all available, so a packet split across messages waits for a later
        /// Update. Any exception is logged and closes the session.
        /// </summary>
        public void Update()
        {
            try
            {
                _reliableEndpoint.Update();
                if (_reliableEndpoint.Timeout) DataConnection.Close();
                if (_reliableEndpoint.Failure) DataConnection.Close();
                if (DataConnection.Closed()) return;
                while (true)
                {
                    byte headerLength;
                    // The first byte counts the header bytes after it; a value of 2 means 3 bytes
                    // must be present.
                    if (!PeekByte(out headerLength)) break;
                    if (headerLength > 32) throw new Exception("HeaderLength > 32 " + headerLength);
                    if (!CheckBytesAvailabe(headerLength + 1)) break;
                    _buffer.SetLength(0);
                    PeekBytes(headerLength + 1, _buffer);
                    _buffer.Seek(1, SeekOrigin.Begin);
                    var kind = (DataPacketKind)_buffer.ReadByteThrowEof();                                      //Kind
                    var blobLength = 0;
                    var dataLength = 0;
                    // A header with no lengths means an empty packet, and one length means the
                    // packet has only a blob. Bytes left after two lengths are a framing error.
                    if (_buffer.Position != _buffer.Length) blobLength = _buffer.ReadVlqu().SafeCastToInt();    //Blob length
                    if (_buffer.Position != _buffer.Length) dataLength = _buffer.ReadVlqu().SafeCastToInt();    //Data length
                    if (_buffer.Position != _buffer.Length) throw new Exception("Assertion failure, expected to have read the entire buffer " + _buffer.Position +
                                                                                 " " + _buffer.Length);
                    // For the header [2, kind, 10] this requires 3 + 10 = 13 queued bytes before
                    // anything is consumed.
                    if (!CheckBytesAvailabe(headerLength + 1 + blobLength + dataLength)) break;
                    ConsumeBytes(headerLength + 1);
                    MemoryStream blobStream = null;
                    if (blobLength > 0)
                    {
                        blobStream = Allocator.MemoryStreamAllocator.Allocate(blobLength);
                        blobStream.SetLength(blobLength);
                        Read(blobStream.GetBuffer(), blobLength);
                    }
                    MemoryStream dataStream = null;
                    if (dataLength > 0)
                    {
                        dataStream = Allocator.MemoryStreamAllocator.Allocate(dataLength);
                        dataStream.SetLength(dataLength);
                        Read(dataStream.GetBuffer(), dataLength);
                    }
                    // Checked after reading, so the frame's bytes stay consumed even when the
                    // connection has closed meanwhile.
                    if (DataConnection.Closed()) break;
                    var entry = Allocator.DataPacketAllocator.Allocate().Initialize(kind, blobStream, dataStream, true);
                    DataConnection.ReceivePackets.Enqueue(entry);
                }
            }
            catch (Exception e)
            {
                Logger.LogException("Error while handling platform network packet", e);
                Close();
            }
        }

        /// <summary>
        /// Skips length bytes across queued messages, releasing each message once its last byte is
        /// passed. Callers must confirm availability first, since Queue.Peek throws on an empty
        /// queue.
        /// </summary>
        private void ConsumeBytes(int length)
        {
            if (!(length > 0)) throw new Exception("Length should be greater than zero " + length);
            var offset = 0;
            while (length > 0)
            {
                var entry = _receiveQueue.Peek();
                var read = entry.B - _receiveOffset;
                if (read > length) read = length;
                length -= read;
                _receiveOffset += read;
                offset += read;
                if (_receiveOffset == entry.B)
                {
                    _receiveQueue.Dequeue();
                    Allocator.ByteAllocator.Release(ref entry.A);
                    _receiveOffset = 0;
                }
            }
        }

        /// <summary>
        /// Works like ConsumeBytes but copies the bytes into buffer from index 0. A zero length
        /// throws, so Update calls it only for non-empty parts.
        /// </summary>
        private void Read(byte[] buffer, int length)
        {
            if (!(length > 0)) throw new Exception("Length should be greater than zero " + length);
            if (buffer.Length < length) throw new Exception("buffer too short " + length + " " + buffer.Length);
            var offset = 0;
            while (length > 0)
            {
                var entry = _receiveQueue.Peek();
                var read = entry.B - _receiveOffset;
                if (read > length) read = length;
                Array.Copy(entry.A, _receiveOffset, buffer, offset, read);
                length -= read;
                _receiveOffset += read;
                offset += read;
                if (_receiveOffset == entry.B)
                {
                    _receiveQueue.Dequeue();
                    Allocator.ByteAllocator.Release(ref entry.A);
                    _receiveOffset = 0;
                }
            }
        }

        /// <summary>
        /// Appends length bytes to buffer without moving _receiveOffset, starting partway into the
        /// head message and continuing through later ones.
        /// </summary>
        private void PeekBytes(int length, MemoryStream buffer)
        {
            var first = true;
            foreach (var entry in _receiveQueue)
            {
                var start = first ? _receiveOffset : 0;
                first = false;
                var len = entry.B - start;
                var read = length;
                if (read > len) read = len;
                buffer.Write(entry.A, start, read);
                length -= read;
                if (length == 0) return;
            }
            throw new Exception("Failed to peekBytes, not enough bytes available, please use CheckBytesAvailabe");
        }

        /// <summary>
        /// Sums all queued message lengths and subtracts what is already consumed of the head;
        /// queued lengths 5 and 8 with an offset of 3 give 10.
        /// </summary>
        private bool CheckBytesAvailabe(int length)
        {
            if (_receiveQueue.Count == 0) return false;
            var available = 0;
            foreach (var entry in _receiveQueue)
            {
                available = available + entry.B;
            }
            available = available - _receiveOffset;
            return available >= length;
        }

        /// <summary>
        /// Returns the next unconsumed byte without consuming it, or false when nothing is queued.
        /// </summary>
        private bool PeekByte(out byte value)
        {
            value = 0;
            if (_receiveQueue.Count == 0) return false;
            var entry = _receiveQueue.Peek();
            if (entry.B < _receiveOffset + 1) throw new Exception("Could not peek a byte due to received packet being fully read " + entry.B + " " + _receiveOffset);
            value = entry.A[_receiveOffset];
            return true;
        }

        public bool Closed()
        {
            return DataConnection.Closed();
        }

        /// <summary>
        /// Closes first so the platform session ends, then releases received buffers and the
        /// channel. Nulling the channel makes a repeat Dispose skip it.
        /// </summary>
        public void Dispose()
        {
            Close();
            Cleanup();
            if (_reliableEndpoint != null)
            {
                _reliableEndpoint.Dispose();
                _reliableEndpoint = null;
            }
        }

        /// <summary>
        /// Returns true only on the first call after construction and false from then on.
        /// </summary>
        public bool PollFresh()
        {
            if (_fresh)
            {
                _fresh = false;
                return true;
            }
            return false;
        }
    }
}
