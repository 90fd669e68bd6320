/*
 * Batches chunk-lighting work between one calling thread and a pool of worker threads. The caller
 * builds a single pending batch through Notify and fills its chunk table in FlushBatch once the
 * batch's fetch has nothing pending. RunBatch then queues the batch and signals the shared event.
 * Workers wait on that event, drain the pending queue, process each batch with their own
 * LightingManager and compute state, and push it onto the finished queue. The caller reads results
 * one chunk at a time with PeekUpdate and ConsumeUpdate, releasing each finished batch once its
 * changed-chunk queue is empty.
 */
using System;
using System.Globalization;
using System.Threading;
using Plukit.Base;
using static Dornenor.Allocator;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Tiles;

namespace Dornenor.Lighting
{
    public sealed class LightingWorker : IDisposable
    {
        private LockedQueue<LightingBatch> _finishedBatches = new LockedQueue<LightingBatch>();
        /// <summary>
        /// Counts the workers currently draining the pending queue; it is changed only with
        /// Interlocked.
        /// </summary>
        private int _busy;

        private Event _event;
        private LightingBatch _finishedBatch;
        /// <summary>
        /// Used only by the caller's thread; workers see a batch only after RunBatch queues it.
        /// </summary>
        private LightingBatch _pendingBatch;
        private LockedQueue<LightingBatch> _pendingBatches = new LockedQueue<LightingBatch>();
        private bool _stop;
        private Thread[] _workers;

        /// <summary>
        /// The first notification allocates and acquires a new batch; later ones add keys to it.
        /// </summary>
        public void Notify(ChunkKey key)
        {
            if (_pendingBatch == null)
            {
                _pendingBatch = LightingBatchAllocator.Allocate();

                _pendingBatch.Acquire();
            }

            _pendingBatch.RegisterNotifiedChunk(key);
        }

        /// <summary>
        /// With no pending batch, any key may start one.
        /// </summary>
        public bool InBatchRegion(ChunkKey key)
        {
            if (_pendingBatch == null)
            {
                return true;
            }
            return _pendingBatch.InBatchRegion(key);
        }

        public bool PeekWishList(out ChunkFetch fetches)
        {
            fetches = null;

            if (_pendingBatch != null)
            {
                fetches = _pendingBatch.RequiredChunksFetch;
                return true;
            }

            return false;
        }

        public void FlushBatch()
        {
            // Waits while an earlier batch is still queued for the workers, or while there is no
            // batch to flush.
            if (_pendingBatches.Count > 0 || _pendingBatch == null)
            {
                return;
            }

            var fetch = _pendingBatch.RequiredChunksFetch;

            if (_pendingBatch != null && fetch.PendingCount() == 0)
            {
                for (var i = 0; i < fetch.Count; i++)
                {
                    var chunk = fetch.Chunks[i].V;
                    // Each fetched chunk gets its own LightingBatch reference. Replacing an
                    // existing entry releases the old reference, so each key holds exactly one.
                    chunk.Acquire(CT.LightingBatch);
                    Chunk existing;
                    _pendingBatch.Chunks.TryGetValue(chunk.Key, out existing);
                    _pendingBatch.Chunks[chunk.Key] = chunk;
                    if (existing != null)
                    {
                        Chunk.Release(ref existing, CT.LightingBatch);
                    }
                }

                RunBatch();
            }
        }

        /// <summary>
        /// A drained finished batch is released before the next one is dequeued. The recursive call
        /// repeats the checks, so a batch that arrives with no changed chunks is released the same
        /// way. The key is returned without removing it.
        /// </summary>
        public bool PeekUpdate(out ChunkKey key)
        {
            if (_finishedBatch != null && _finishedBatch.ChangedChunks.Count == 0)
            {
                _finishedBatch.Release();
                LightingBatchAllocator.Release(ref _finishedBatch);
            }

            if (_finishedBatch == null)
            {
                _finishedBatches.TryDequeue(out _finishedBatch);
                if (_finishedBatch != null)
                {
                    return PeekUpdate(out key);
                }
            }

            if (_finishedBatch == null || !_finishedBatch.ChangedChunks.Peek(out key))
            {
                //we do not hold any batches with waiting changes.
                key = ChunkKey.Invalid;
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Must follow a successful PeekUpdate, otherwise it throws. The chunk stays in the batch's
        /// table and no reference is acquired for the caller.
        /// </summary>
        public Chunk ConsumeUpdate()
        {
            if (_finishedBatch == null || _finishedBatch.ChangedChunks.Count == 0)
            {
                throw new Exception();
            }

            var key = _finishedBatch.ChangedChunks.Dequeue();
            Chunk chunk;
            if (!_finishedBatch.Chunks.TryGetValue(key, out chunk))
            {
                throw new Exception();
            }
            return chunk;
        }

        private void RunBatch()
        {
            // Clearing the field makes the next Notify start a fresh batch.
            _pendingBatches.Enqueue(_pendingBatch);
            _pendingBatch = null;
            _event.Set();
        }

        /// <summary>
        /// Must run before any batch is flushed, because RunBatch signals the event created here.
        /// </summary>
        public void Initialize()
        {
            _event = new Event();
            _stop = false;
            _workers = new Thread[Constants.LightingWorkers];

            for (var i = 0; i < Constants.LightingWorkers; i++)
            {
                var t = new Thread(Worker);
                t.Start();
                _workers[i] = t;
            }
        }

        private void Worker()
        {
            // Workers use invariant culture so formatting and parsing on these threads do not
            // depend on system settings.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

            try
            {
                var workerLighting = new LightingManager();
                var workerComputeState = new LightingManager.ComputeState();

                while (!_stop)
                {
                    _event.Wait();
                    // Resetting before draining is enough: a batch queued before a Set that lands
                    // here is drained in this pass, and a later Set leaves the event signalled for
                    // the next wait.
                    _event.Reset();

                    Interlocked.Increment(ref _busy);

                    while (!_stop)
                    {
                        LightingBatch batch;
                        if (!_pendingBatches.TryDequeue(out batch))
                        {
                            break;
                        }
                        batch.Process(workerLighting, workerComputeState);
                        _finishedBatches.Enqueue(batch);
                    }

                    Interlocked.Decrement(ref _busy);
                }
            }
            catch (Exception e)
            {
                Logger.LogCriticalException("Dornenor.Lighting.LightingWorker.Worker exited with exception", e);
            }
        }

        public void Dispose()
        {
            // Setting the stop flag and the event first lets waiting workers wake and leave their
            // loops before their threads are disposed.
            _stop = true;
            if (_event != null)
            {
                _event.Set();
            }

            if (_workers != null)
            {
                for (var i = 0; i < _workers.Length; i++)
                {
                    ThreadHelper.Dispose(ref _workers[i]);
                }
                _workers = null;
            }

            if (_event != null)
            {
                _event.Dispose();
                _event = null;
            }

            if (_finishedBatches != null)
            {
                _finishedBatches.Dispose();
                _finishedBatches = null;
            }

            if (_pendingBatches != null)
            {
                _pendingBatches.Dispose();
                _pendingBatches = null;
            }
        }

        /// <summary>
        /// With no pending batch there is no limit to reach.
        /// </summary>
        public bool IsAtLimit()
        {
            if (_pendingBatch == null)
            {
                return false;
            }

            return _pendingBatch.IsAtLimit();
        }
    }
}
