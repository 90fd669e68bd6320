using System;
using System.Collections.Generic;
using System.IO;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Lod;
using Dornenor.Rendering;
using Dornenor.Tiles;

namespace Dornenor.Server
{
    /// <summary>
    /// One connection's view of distant terrain. It works out which LOD chunks the client needs
    /// around its position, asks the LodServer to build the missing ones, and streams the stored
    /// ones to the client as LodChunk packets (runs of Set/Delete commands ended by Done), with
    /// at most a few packets waiting for their LodAck.
    /// Notify and PopPendingLodRequest are called from the LodServer worker thread, the rest from
    /// the connection's update, so the shared state is kept under one lock.
    /// </summary>
    public sealed class LodViewController : ILodServerChangeSubscriber, IDisposable
    {
        private const int MaxPacketsInFlight = 4;
        private const int PacketTargetSize = 64 * 1024;
        private const int RecordHeaderSize = 32;
        private const int MaxLookupsPerUpdate = 64;
        private const long RequestRetryDelayMillis = 10000;

        private sealed class Entry
        {
            /// <summary>Part of the set built at the last position.</summary>
            public bool Wanted;
            /// <summary>The client holds a copy.</summary>
            public bool Sent;
            /// <summary>Waiting in the send queue.</summary>
            public bool Queued;
            /// <summary>Asked from the LodServer and not yet reported back.</summary>
            public bool Requested;
            /// <summary>A request ran out without result once; the next one also asks for the
            /// missing chunks below it.</summary>
            public bool Retry;
            public int ActiveFaceFilter;
            public int Generation;
            public Timestep RequestedAt;
            public Timestep UnwantedSince;
        }

        private readonly object _lock = new object();
        private readonly ClientServerConnection _connection;
        private readonly LodServer _lodServer;
        private readonly LodKeyBuilder _keyBuilder = new LodKeyBuilder();
        private readonly Lyst<Vector4I> _keysScratch = new Lyst<Vector4I>();
        private readonly Lyst<LodChunkKey> _removalScratch = new Lyst<LodChunkKey>();
        private readonly Dictionary<LodChunkKey, Entry> _entries = new Dictionary<LodChunkKey, Entry>(LodChunkKeyComparer.Instance);
        private readonly Queue<LodChunkKey> _sendQueue = new Queue<LodChunkKey>();
        private readonly Queue<LodChunkKey> _deleteQueue = new Queue<LodChunkKey>();
        private readonly Queue<LodChunkKey>[] _requests = new Queue<LodChunkKey>[LodServer.MaxLod + 1];
        private readonly HashSet<LodChunkKey> _requested = new HashSet<LodChunkKey>(LodChunkKeyComparer.Instance);
        private bool _hasCarry;
        private LodChunkKey _carry;

        private bool _enabled;
        private bool _disposed;
        private int _packetsInFlight;
        private int _generation;

        private Timestep _now;
        private bool _positionSet;
        private Timestep _lastPositionSet;
        private Vector3D _position;
        private Vector3I _viewCell;
        private bool _viewDirty;
        private Timestep _lastRetryScan;
        private Timestep _lastRemovalScan;

        public LodViewController(ClientServerConnection connection, LodServer lodServer)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            _connection = connection;
            _lodServer = lodServer;
            for (var level = 0; level < _requests.Length; level++)
                _requests[level] = new Queue<LodChunkKey>();

            if (_lodServer != null)
                _lodServer.RegisterView(this);
        }

        public void Dispose()
        {
            if (_disposed) return;

            // Unregistering takes the server's view lock, so it happens outside ours; once it
            // returns the worker no longer calls in.
            if (_lodServer != null)
                _lodServer.UnregisterView(this);

            lock (_lock)
            {
                _disposed = true;
                ClearView();
            }
        }

        /// <summary>
        /// Keys the LodServer stored anew or dropped. Wanted ones are looked up again: a stored
        /// one is sent, a dropped one is deleted on the client and asked for again.
        /// </summary>
        public void Notify(Lyst<LodChunkKey> changes)
        {
            lock (_lock)
            {
                if (_disposed || !_enabled) return;

                for (var i = 0; i < changes.Count; i++)
                {
                    var key = changes[i];
                    if (!_entries.TryGetValue(key, out var entry)) continue;

                    entry.Requested = false;
                    entry.Retry = false;
                    if (entry.Wanted || entry.Sent) Enqueue(key, entry);
                }
            }
        }

        /// <summary>
        /// Hands the worker the next key this view asked for at the given level.
        /// </summary>
        public bool PopPendingLodRequest(int level, out ChunkKey key)
        {
            lock (_lock)
            {
                if (!_disposed && _enabled && level >= 0 && level < _requests.Length)
                {
                    var queue = _requests[level];
                    while (queue.Count > 0)
                    {
                        var lodKey = queue.Dequeue();
                        // Keys given up since they were queued are no longer in the set.
                        if (!_requested.Remove(lodKey)) continue;

                        key = lodKey.Key;
                        return true;
                    }
                }
            }

            key = ChunkKey.Invalid;
            return false;
        }

        /// <summary>
        /// Takes the viewer's position at most once per LodViewControllerSetPositionCooldown; the
        /// wanted set is rebuilt when it moves into another level-0 cell.
        /// </summary>
        public void SetPosition(Vector3D position)
        {
            if (_positionSet && _now - _lastPositionSet < Constants.LodViewControllerSetPositionCooldown * (long)Timestep.UnitsPerMillisecond)
                return;

            lock (_lock)
            {
                _positionSet = true;
                _lastPositionSet = _now;
                _position = position;

                var cell = LodServer.SamplePosition(position, 0);
                if (cell != _viewCell || _generation == 0)
                {
                    _viewCell = cell;
                    _viewDirty = true;
                }
            }
        }

        public void Update(Timestep timestep)
        {
            _now = timestep;
            if (_lodServer == null) return;

            lock (_lock)
            {
                if (_disposed || !_enabled) return;

                var rebuilt = false;
                if (_viewDirty && _positionSet)
                {
                    _viewDirty = false;
                    RebuildView();
                    rebuilt = true;
                }

                if (_now - _lastRetryScan >= RequestRetryDelayMillis * Timestep.UnitsPerMillisecond)
                {
                    _lastRetryScan = _now;
                    RetryStaleRequests();
                }

                // Expiry is checked after each rebuild and otherwise once per cooldown, not on
                // every update.
                if (rebuilt || _now - _lastRemovalScan >= Constants.LodViewControllerSetPositionCooldown * (long)Timestep.UnitsPerMillisecond)
                {
                    _lastRemovalScan = _now;
                    RemoveExpired();
                }

                SendQueued();
            }
        }

        public void ReceiveLodAck(DataPacket packet)
        {
            lock (_lock)
            {
                if (_packetsInFlight > 0) _packetsInFlight--;
            }
        }

        /// <summary>
        /// The client turns distant terrain on or off; turning it off drops its copies, so the view
        /// starts from nothing when it is turned on again.
        /// </summary>
        public void ReceiveLodSettings(DataPacket packet)
        {
            var enabled = packet.Blob.GetBool("enabled", false);

            lock (_lock)
            {
                if (_enabled == enabled) return;

                _enabled = enabled;
                ClearView();
                _viewDirty = enabled;
            }
        }

        /// <summary>
        /// The client lost its copies: everything wanted is sent again.
        /// </summary>
        public void ReceiveLodReset(DataPacket packet)
        {
            lock (_lock)
            {
                _deleteQueue.Clear();
                _removalScratch.Clear();
                foreach (var pair in _entries)
                {
                    var entry = pair.Value;
                    entry.Sent = false;
                    entry.ActiveFaceFilter = 0;
                    if (entry.Wanted) Enqueue(pair.Key, entry);
                    else _removalScratch.Add(pair.Key);
                }

                for (var i = 0; i < _removalScratch.Count; i++)
                {
                    _entries.Remove(_removalScratch[i]);
                    _requested.Remove(_removalScratch[i]);
                }
                _removalScratch.Clear();
            }
        }

        private void ClearView()
        {
            _entries.Clear();
            _sendQueue.Clear();
            _deleteQueue.Clear();
            _requested.Clear();
            for (var level = 0; level < _requests.Length; level++)
                _requests[level].Clear();
            _hasCarry = false;
            _generation = 0;
        }

        private void Enqueue(LodChunkKey key, Entry entry)
        {
            if (entry.Queued) return;

            entry.Queued = true;
            _sendQueue.Enqueue(key);
        }

        private void Request(LodChunkKey key)
        {
            if (_requested.Add(key))
                _requests[key.Depth].Enqueue(key);
        }

        /// <summary>
        /// The server builds a level-N chunk only from its eight children, and fills in missing
        /// children by itself only at level 1; for higher levels the missing ones below are asked
        /// for too.
        /// </summary>
        private void RequestMissingChildren(LodChunkKey key)
        {
            if (key.Depth < 2) return;

            var children = new LodChunkKey[8];
            key.KeysOneLevelDown(children);
            for (var i = 0; i < children.Length; i++)
            {
                if (_lodServer.TryGetDontRequest(children[i], out var chunk))
                {
                    LodChunk.Release(ref chunk);
                    continue;
                }

                Request(children[i]);
                RequestMissingChildren(children[i]);
            }
        }

        /// <summary>
        /// Faces that can face the viewer, with a margin of half the chunk side so faces anywhere
        /// in the chunk are kept.
        /// </summary>
        private int FaceFilter(LodChunkKey key)
        {
            var delta = _position - key.Center;
            return VertexDrawableFaceFilter.BuildFilter(delta, key.SideLength() / 2 + Constants.ChunkFaceFilterGraceMargin);
        }

        private void RebuildView()
        {
            _generation++;
            _keysScratch.Clear();
            _keyBuilder.BuildKeys(Vector3I.QhFloor(_position), _keysScratch);

            // The builder yields the keys nearest first, so they are queued in that order.
            for (var i = 0; i < _keysScratch.Count; i++)
            {
                var v = _keysScratch[i];
                var key = new LodChunkKey(new ChunkKey(v.X, v.Y, v.Z), v.W);
                if (!_entries.TryGetValue(key, out var entry))
                {
                    entry = new Entry();
                    _entries.Add(key, entry);
                }

                entry.Generation = _generation;
                entry.Wanted = true;

                if (entry.Sent)
                {
                    // A copy filtered for another viewpoint lacks faces now turned to the viewer.
                    if ((FaceFilter(key) & ~entry.ActiveFaceFilter) != 0) Enqueue(key, entry);
                }
                else if (!entry.Requested)
                {
                    Enqueue(key, entry);
                }
            }
            _keysScratch.Clear();

            foreach (var pair in _entries)
            {
                var entry = pair.Value;
                if (entry.Generation == _generation || !entry.Wanted) continue;

                entry.Wanted = false;
                entry.UnwantedSince = _now;
            }
        }

        private void RetryStaleRequests()
        {
            foreach (var pair in _entries)
            {
                var entry = pair.Value;
                if (!entry.Wanted || entry.Sent || !entry.Requested || entry.Queued) continue;
                if (_now - entry.RequestedAt < RequestRetryDelayMillis * Timestep.UnitsPerMillisecond) continue;

                entry.Requested = false;
                entry.Retry = true;
                Enqueue(pair.Key, entry);
            }
        }

        /// <summary>
        /// Keys that left the view are forgotten at once if the client never got them, else
        /// deleted on the client after LodViewRemovalDelayMillis, so moving back and forth does
        /// not resend them.
        /// </summary>
        private void RemoveExpired()
        {
            var delay = (long)(Constants.LodViewRemovalDelayMillis * Timestep.UnitsPerMillisecond);
            foreach (var pair in _entries)
            {
                var entry = pair.Value;
                if (entry.Wanted) continue;
                if (entry.Sent && _now - entry.UnwantedSince < delay) continue;

                _removalScratch.Add(pair.Key);
                if (entry.Sent) _deleteQueue.Enqueue(pair.Key);
            }

            for (var i = 0; i < _removalScratch.Count; i++)
            {
                _entries.Remove(_removalScratch[i]);
                _requested.Remove(_removalScratch[i]);
            }
            _removalScratch.Clear();
        }

        private static void WriteDelete(MemoryStream stream, LodChunkKey key)
        {
            stream.WriteVlq((int)LodCommand.Delete);
            stream.WriteULong(key.Key.ToPacked());
            stream.WriteVlq(key.Depth);
        }

        private void SendQueued()
        {
            var lookups = 0;
            while (_packetsInFlight < MaxPacketsInFlight && lookups < MaxLookupsPerUpdate
                && (_hasCarry || _deleteQueue.Count > 0 || _sendQueue.Count > 0))
            {
                // Pooled streams do not grow: room for the largest stored chunk plus its header.
                var stream = Allocator.MemoryStreamAllocator.Allocate(Constants.SafeLargeStreamSize + RecordHeaderSize);
                var records = 0;

                while (_deleteQueue.Count > 0 && stream.Length < PacketTargetSize)
                {
                    WriteDelete(stream, _deleteQueue.Dequeue());
                    records++;
                }

                while (stream.Length < PacketTargetSize && lookups < MaxLookupsPerUpdate)
                {
                    LodChunkKey key;
                    if (_hasCarry)
                    {
                        key = _carry;
                        _hasCarry = false;
                    }
                    else if (_sendQueue.Count > 0)
                        key = _sendQueue.Dequeue();
                    else
                        break;

                    if (!_entries.TryGetValue(key, out var entry)) continue;
                    entry.Queued = false;
                    if (!entry.Wanted) continue;

                    lookups++;
                    if (_lodServer.TryGetDontRequest(key, out var chunk))
                    {
                        if (records > 0 && stream.Length + chunk.StreamLength() + RecordHeaderSize > stream.Capacity)
                        {
                            // Does not fit: it opens the next packet.
                            LodChunk.Release(ref chunk);
                            _carry = key;
                            _hasCarry = true;
                            entry.Queued = true;
                            break;
                        }

                        chunk.WriteFilteredStream(stream, FaceFilter(key), out var activeFaceFilter);
                        LodChunk.Release(ref chunk);
                        entry.Sent = true;
                        entry.ActiveFaceFilter = activeFaceFilter;
                        entry.Requested = false;
                        entry.Retry = false;
                        records++;
                    }
                    else
                    {
                        // Dropped from storage: the client's copy is stale.
                        if (entry.Sent)
                        {
                            WriteDelete(stream, key);
                            entry.Sent = false;
                            records++;
                        }

                        if (!entry.Requested)
                        {
                            entry.Requested = true;
                            entry.RequestedAt = _now;
                            Request(key);
                            if (entry.Retry) RequestMissingChildren(key);
                        }
                    }
                }

                if (records == 0)
                {
                    Allocator.MemoryStreamAllocator.Release(ref stream);
                    continue;
                }

                stream.WriteVlq((int)LodCommand.Done);
                stream.Seek(0L, SeekOrigin.Begin);
                _connection.SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.LodChunk, stream, true));
                _packetsInFlight++;
            }
        }
    }
}
