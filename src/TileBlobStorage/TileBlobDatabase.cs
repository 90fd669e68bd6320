/*
 * Keeps one serialized blob per tile position, spread over many BinBlobDb files that are opened on
 * first use and kept until disposal. Each call hashes the location into a file selector and a key
 * within that file. FetchDb pairs the selector with the store name to find or create the file.
 * Get, TryGet, Set and Remove then move the blob through a pooled memory stream. A spin lock
 * guards every access to the map of open files, and a second lock ensures only one thread creates
 * the file for a given key.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;

namespace Dornenor.TileBlobStorage {
    public sealed class TileBlobDatabase : IDisposable {
        /// <summary>
        /// Not readonly because SpinLock is a struct, so a readonly field would make each Enter and
        /// Exit act on a copy. Ownership tracking is off, so entering twice on one thread would
        /// block rather than throw.
        /// </summary>
        private SpinLock _lock = new SpinLock(false);

        /// <summary>
        /// Serializes creating and registering a new file so that two threads missing the same key
        /// do not both build one; Dispose takes it to wait out any registration in progress.
        /// </summary>
        private readonly object _constuctionLock = new object();
        /// <summary>
        /// Keyed by store name plus the high bits from Hash; entries are only removed by Dispose.
        /// </summary>
        private readonly StringUlongMap<BinBlobDb> _storages = new StringUlongMap<BinBlobDb>();

        private bool _disposed;

        /// <summary>
        /// A second call throws instead of being ignored. Setting the flag and then passing through
        /// both locks means a registration already under way lands in _storages before the loop
        /// below. Any later registration sees the flag under the spin lock and disposes its own
        /// file.
        /// </summary>
        public void Dispose() {
            if (_disposed) {
                throw new ObjectDisposedException("TileBlobDatabase");
            }

            _disposed = true;
            lock (_constuctionLock) {
                bool lockTaken = false;
                _lock.Enter(ref lockTaken);
                _lock.Exit();
            }

            foreach (var entry in _storages) {
                entry.Value.Dispose();
            }

            _storages.Clear();
        }

        /// <summary>
        /// Shifts each coordinate by 2^23 so negative values become non-negative. The bits of x
        /// above its low 21 pick the file through highbits; y and z are shifted by 24, which
        /// leaves 0 for every coordinate in range, and saved worlds name their files by this value.
        /// The low 21 bits are interleaved into the returned key within that file. For the origin,
        /// x = 2^23, so x &gt;&gt; 21 = 4 and highbits = 4, while all three low parts are 0.
        /// </summary>
        private static ulong Hash(Vector3I location, out ulong highbits) {
            ulong x = (ulong)(location.X + 8388608);
            ulong y = (ulong)(location.Y + 8388608);
            ulong z = (ulong)(location.Z + 8388608);

            ulong xyzHigh = x >> 21
                    | z >> 24 << 3
                    | y >> 24 << 6;
            highbits = xyzHigh;

            x &= (1 << 21) - 1;
            y &= (1 << 21) - 1;
            z &= (1 << 21) - 1;

            if (x > (1 << 21) - 1 || y > (1 << 21) - 1 || z > (1 << 21) - 1) {
                throw new ArgumentOutOfRangeException("location " + location);
            }

            // Interleaves the low 12 bits of x and z and the low 8 of y into bits 0 to 31: x goes
            // to 0, 3, 6-8, 15-17 and 24-27, z to 1, 4, 9-11, 18-20 and 28-31, and y to 2, 5,
            // 12-14 and 21-23. One step from the origin gives key 1 in x, 2 in z and 4 in y.
            ulong xySho = x & 1
                | (x & 2) << 2
                | (x & 28) << 4
                | (x & 224) << (10)
                | (x & 3840) << (16);
            ulong zzzStr = (z & 1) << 1
                | (z & 2) << 3
                | (z & 28) << 7
                | (z & 224) << (11 + 2)
                | (z & 3840) << (17 + 3);
            ulong yyyrr = (y & 1) << 2
                | (y & 2) << 4
                | (y & 28) << 10
                | (y & 224) << (12 + 2 + 2);
            ulong lowbits = xySho
                | zzzStr
                  | yyyrr;
            // The remaining bits sit above without overlap: y bits 8-20 at 32-44, x bits 12-20 at
            // 45-53 and z bits 12-20 at 54-62. As a result, every position within one file gets
            // its own key.
            ulong xyzLow = (y & 2096896) << 24
                | (x & 2093056) << 33
                  | (z & 2093056) << 42
                  | (0xFFFFFFFF & lowbits);
            return xyzLow;
        }

        /// <summary>
        /// A missing key and a record that fails to parse both yield a new empty blob, so callers
        /// cannot tell them from a stored empty one. The pooled stream is released on every path.
        /// </summary>
        public Blob Get(string store, Vector3I location) {
            if (_disposed) {
                throw new ObjectDisposedException("TileBlobDatabase");
            }

            BinBlobDb db;
            ulong hash = FetchDb(store, location, out db);

            var temp = Allocator.MemoryStreamAllocator.Allocate(Constants.SafeLargeStreamSize);
            if (!db.TryGetStream(hash, temp)) {
                Allocator.MemoryStreamAllocator.Release(ref temp);
                return BlobAllocator.Blob(false);
            }

            var blob = BlobAllocator.Blob(false);

            try {
                blob.Read(temp);
            } catch (Exception e) {
                Logger.LogException("Failed to read back tile blob", e);
                Allocator.MemoryStreamAllocator.Release(ref temp);
                Blob.Deallocate(ref blob);
                return BlobAllocator.Blob(false);
            }

            Allocator.MemoryStreamAllocator.Release(ref temp);
            return blob;
        }

        public void Set(string store, Vector3I location, Blob value) {
            if (_disposed) {
                throw new ObjectDisposedException("TileBlobDatabase");
            }

            BinBlobDb db;
            ulong hash = FetchDb(store, location, out db);

            var temp = Allocator.MemoryStreamAllocator.Allocate(Constants.SafeLargeStreamSize);
            value.WriteFull(temp);
            // WriteFull leaves the position at the end of the data, so the stream is rewound
            // before the store reads it.
            temp.Seek(0L, SeekOrigin.Begin);

            db.Set(hash, temp);
            Allocator.MemoryStreamAllocator.Release(ref temp);
        }

        /// <summary>
        /// The common path is a single spin-locked probe. On a miss, the construction lock is taken
        /// and the map probed again in case another thread registered the file meanwhile. Only the
        /// thread that added the file calls Initialize, outside both locks; every caller then
        /// passes EnsureInitialized.
        /// </summary>
        private ulong FetchDb(string store, Vector3I location, out BinBlobDb db) {
            ulong high;
            ulong hash = Hash(location, out high);

            bool lockTaken = false;
            _lock.Enter(ref lockTaken);

            var k = new Pair<string, ulong>(store, high);
            if (_storages.TryGetValue(k, out db)) {
                _lock.Exit();
                db.EnsureInitialized();
                return hash;
            }
            _lock.Exit();

            bool initialize = false;
            lock (_constuctionLock) {
                lockTaken = false;
                _lock.Enter(ref lockTaken);
                if (_storages.TryGetValue(k, out db)) {
                    _lock.Exit();
                } else {
                    _lock.Exit();
                    initialize = true;

                    // For store "main" at the origin (high bits 4) the name is "tb-main-4"; the
                    // invariant culture keeps the digits locale-independent.
                    string path = "tb-" + store + "-" + high.ToString(CultureInfo.InvariantCulture);
                    path = PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, path);
                    db = new BinBlobDb(path, false);
                    lockTaken = false;
                    _lock.Enter(ref lockTaken);
                    // Checked under the spin lock to pair with Dispose: once Dispose has drained
                    // the map, a file built here is disposed at once instead of being added.
                    if (_disposed) {
                        _lock.Exit();
                        db.Dispose();
                        throw new ObjectDisposedException("TileBlobDatabase");
                    }

                    _storages.Add(k, db);
                    _lock.Exit();
                }
            }

            if (initialize) {
                db.Initialize(false);
            }

            db.EnsureInitialized();
            return hash;
        }

        /// <summary>
        /// Sets value to null and returns false both when nothing is stored and when the bytes fail
        /// to parse.
        /// </summary>
        public bool TryGet(string store, Vector3I location, out Blob value) {
            if (_disposed) {
                throw new ObjectDisposedException("TileBlobDatabase");
            }
            value = null;

            BinBlobDb db;
            ulong hash = FetchDb(store, location, out db);

            var temp = Allocator.MemoryStreamAllocator.Allocate(Constants.SafeLargeStreamSize);
            if (!db.TryGetStream(hash, temp)) {
                Allocator.MemoryStreamAllocator.Release(ref temp);
                return false;
            }

            var blob = BlobAllocator.Blob(false);
            try {
                blob.Read(temp);
            } catch (Exception e) {
                Logger.LogException("Failed to read back tile blob", e);
                Allocator.MemoryStreamAllocator.Release(ref temp);
                Blob.Deallocate(ref blob);
                return false;
            }

            Allocator.MemoryStreamAllocator.Release(ref temp);
            value = blob;
            return true;
        }

        [SuppressMessage("ReSharper", "UnusedVariable")]
        public void Remove(string store, Vector3I location) {
            if (_disposed) {
                throw new ObjectDisposedException("TileBlobDatabase");
            }

            BinBlobDb db;
            // FetchDb creates and initializes the BinBlobDb for this region even if it never held
            // anything.
            ulong hash = FetchDb(store, location, out db);
            db.Remove(hash);
        }
    }
}
