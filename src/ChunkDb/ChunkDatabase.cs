/*
 * Stores serialized chunks in per-region blob databases, one BinBlobDb for each 1024-wide cube of
 * chunk-key space, opened lazily and kept in a map guarded by a reader/writer lock. Every public
 * operation sends the chunk key through FetchRegionDb. That method maps the key to a region hash
 * and opens and initializes the region's database on first use. The chunk is then addressed inside
 * that database by its UniqueHash. Get deserializes through a pooled memory stream and locks the
 * chunk it returns. Store deletes chunks whose generation level is None and writes the rest; Flush
 * and Dispose walk every open region.
 */
using System;
using System.IO;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Tiles;
using Dornenor.Trace;
using Dornenor.WorldGen;

namespace Dornenor.ChunkDb
{
    using static Dornenor.Allocator;
    public sealed class ChunkDatabase : IDisposable
    {
        private readonly RwLock _chunksLock = new RwLock();
        private readonly Int64Map<BinBlobDb> _chunks = new Int64Map<BinBlobDb>();

        /// <summary>
        /// Disposes every region database under the write lock, empties the map, then disposes the
        /// lock itself, so no other method may be called afterwards.
        /// </summary>
        public void Dispose()
        {
            _chunksLock.EnterWriteLock();
            try
            {
                foreach (var kv in _chunks)
                {
                    kv.Value.Dispose();
                }

                _chunks.Clear();
            }
            finally
            {
                _chunksLock.ExitWriteLock();
            }

            _chunksLock.Dispose();
        }

        /// <summary>
        /// Shifting each coordinate right by 10 groups 1024 consecutive values into one region. The
        /// 14-bit masks pack x into bits 0-13, z into bits 16-29 and y from bit 32 into one map
        /// key. The outputs mx, my and mz are then overwritten with the region origin, the
        /// coordinate rounded down to a multiple of 1024, which names the file. Example: X=2500
        /// gives 2500&gt;&gt;10 = 2 in the hash and mx = 2048.
        /// </summary>
        private static void GetRegionHash(ChunkKey key, out long mx, out long my, out long mz, out long dbhash)
        {
            mx = (key.X >> 10) & 16383;
            my = (key.Y >> 10) & 16383;
            mz = (key.Z >> 10) & 16383;

            dbhash = (my << 32) | (mz << 16) | (mx << 0);

            mx = (key.X >> 10) << 10;
            my = (key.Y >> 10) << 10;
            mz = (key.Z >> 10) << 10;
        }

        private BinBlobDb FetchRegionDb(ChunkKey chunk)
        {
            long mx;
            long my;
            long mz;
            long dbhash;

            GetRegionHash(chunk, out mx, out my, out mz, out dbhash);

            BinBlobDb db;
            // The common case only reads the map, so a shared read lock is enough; a miss falls
            // through to the write-locked path below.
            _chunksLock.EnterReadLock();
            try
            {
                _chunks.TryGetValue(dbhash, out db);
            }
            finally
            {
                _chunksLock.ExitReadLock();
            }
            if (db == null)
            {
                using (new TraceScope(TraceKeys.ChunkDatabaseInitialize))
                {
                    var shouldInit = false;
                    _chunksLock.EnterWriteLock();
                    try
                    {
                        // This re-check is needed because another thread may have added the same
                        // region between releasing the read lock and taking the write lock;
                        // without it two databases would be opened for one file.
                        if (!_chunks.TryGetValue(dbhash, out db))
                        {
                            var filename = "chunks_y" + my + "_z" + mz + "_x" + mx;
                            var path = PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, filename);
                            db = new BinBlobDb(path, false);
                            _chunks.Add(dbhash, db);
                            shouldInit = true;
                        }
                    }
                    finally
                    {
                        _chunksLock.ExitWriteLock();
                    }
                    // Initialize runs outside the write lock so opening one region does not block
                    // lookups of the others; only the thread that created the entry runs it.
                    if (shouldInit)
                    {
                        db.Initialize(false);
                    }
                }
            }
            // Threads that found an entry which another thread has inserted but not yet
            // initialized also pass through here before using it.
            db.EnsureInitialized();
            return db;
        }

        /// <summary>
        /// Any exception from opening or querying the region is logged and reported as absent.
        /// </summary>
        public bool Contains(ChunkKey key)
        {
            try
            {
                if (FetchRegionDb(key).Contains((ulong)key.UniqueHash))
                {
                    return true;
                }

            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            return false;
        }

        public Chunk Get(ChunkKey key)
        {
            using (new TraceScope(TraceKeys.ChunkDatabaseGet))
            {
                var stream = default(MemoryStream);
                try
                {
                    // The pooled stream is released on every path: after deserializing, on a miss,
                    // and in the catch block if allocation had already succeeded.
                    stream = MemoryStreamAllocator.Allocate(Constants.SafeLargeStreamSize);
                    if (FetchRegionDb(key).TryGetStream((ulong)key.UniqueHash, stream))
                    {
                        var chunk = Chunk.Deserialize(key, stream);
                        MemoryStreamAllocator.Release(ref stream);
                        chunk.Lock();
                        return chunk;
                    }
                    MemoryStreamAllocator.Release(ref stream);
                }
                catch (Exception e)
                {
                    if (stream != null) MemoryStreamAllocator.Release(ref stream);
                    Logger.LogException(e);
                }
                // A missing chunk and a failed read both return null.
                return null;
            }
        }

        public void Store(Chunk value)
        {
            using (new TraceScope(TraceKeys.ChunkDatabaseStore))
            {

                // A chunk at generation level None is removed from its region instead of being
                // written.
                if (value.GenerationLevel == ChunkGenerationLevel.None)
                {
                    FetchRegionDb(value.Key).Remove((ulong)value.Key.UniqueHash);
                    return;
                }

                var ms = value.Serialize();

                // An empty serialization throws rather than storing an empty blob.
                if (ms.Length == 0)
                {
                    throw new Exception("Serialized chunk of length 0 found, unexpected.");
                }

                FetchRegionDb(value.Key).Set((ulong)value.Key.UniqueHash, ms);
                MemoryStreamAllocator.Release(ref ms);
            }
        }

        /// <summary>
        /// A read lock is enough because the map itself is only iterated; each region database
        /// flushes its own data.
        /// </summary>
        public void Flush()
        {
            _chunksLock.EnterReadLock();
            try
            {
                foreach (var kv in _chunks)
                {
                    kv.Value.Flush();
                }
            }
            finally
            {
                _chunksLock.ExitReadLock();
            }
        }
    }
}
