/*
 * Builds and keeps a hierarchy of level-of-detail meshes for the world on a dedicated worker
 * thread. Level-0 chunks are meshed from 32-block cells of voxel chunks, and each level above
 * merges eight children from the level below. The worker takes its work from named queues in the
 * shared chunk activity database, fed by changed and removed chunk keys and by pending requests
 * popped from registered views. It favours lower levels, and each stored chunk queues its parent
 * through Store. Stored keys are collected under a lock and handed to the views by Update, which
 * runs outside the worker; SetPaused, Suspend and Resume gate or restart the worker, and Dispose
 * stops it and releases the storage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Server;
using Dornenor.Storage;
using Dornenor.Tiles;
using Dornenor.Trace;

namespace Dornenor.Lod
{
    /// <summary>
    /// _views is guarded by lock(_views) and _updated by lock(this), because both are used by the
    /// worker and by callers on other threads.
    /// </summary>
    public sealed class LodServer
    {
        /// <summary>
        /// Queue names in the chunk activity database. Lod0ViewQueries and Lod0Changes hold LOD-0
        /// cells to build, and Lod0LowPriority holds level-0 children that were missing when a
        /// level-1 build was tried. LodStorage0Changes holds keys that are mapped onto the LOD-0
        /// cells around them, and LodRemovedChunks holds keys whose LOD chunks must be dropped.
        /// </summary>
        private const string Lod0ViewQueries = "lod0ViewQueries";
        private const string Lod0Changes = "lod0changes";
        private const string Lod0LowPriority = "lodStorage0LowPriority";
        private const string LodStorage0Changes = "lodStorage0Changes";
        private const string LodRemovedChunks = "lodRemovedChunks";
        /// <summary>
        /// Highest level built. Store queues a parent only for depths below this, so level-3 chunks
        /// are the top of the hierarchy.
        /// </summary>
        public const int MaxLod = 3;
        public const int LevelOffset = 2;

        /// <summary>
        /// Queue name per level, indexed by level. Entry 0 is never read, because level 0 uses the
        /// Lod0 queues above.
        /// </summary>
        private static readonly string[] _activityKey = { "<unused>", "lodStorage1", "lodStorage2", "lodStorage3" };
        /// <summary>
        /// Written by SetPaused from another thread and read by the worker before each LOD-0 step.
        /// </summary>
        private bool _paused;
        /// <summary>
        /// Filled with the 6x6x6 block of chunks around a dequeued LOD-0 cell and cleared after
        /// each build. _chunksTemp is only passed to the hint call and is cleared straight after
        /// it.
        /// </summary>
        private readonly ChunkFetch _neighbourChunks = new(128);
        private readonly ChunkFetch _chunksTemp = new(128);
        private readonly LodStorage _storage;
        private readonly World _world;
        private readonly HashSet<LodViewController> _views = new();
        /// <summary>
        /// Keys stored by the worker that views have not yet been told about; guarded by lock(this)
        /// and drained by Update. Being a unique queue, it holds a key enqueued twice before the
        /// next Update only once.
        /// </summary>
        private readonly UniqueQueue<LodChunkKey> _updated = new(LodChunkKeyComparer.Instance);
        private readonly Lyst<LodChunkKey> _notifyScratch = new();
        private readonly Lyst<LodChunkKey> _droppedScratch = new();
        /// <summary>
        /// LOD keys to remove, gathered per pass. Enqueue returns false for a key already present,
        /// which ends the walk up the ancestors.
        /// </summary>
        private readonly UniqueQueue<LodChunkKey> _droppedLodChunks = new(LodChunkKeyComparer.Instance);
        /// <summary>
        /// Wakes the worker out of its idle wait; set by Update, SetPaused, Suspend, Resume and
        /// Dispose.
        /// </summary>
        private Event _flag;
        private bool _stop;

        private Thread _worker;

        /// <summary>
        /// The worker thread is started here, so it can already be draining queues when the
        /// constructor returns.
        /// </summary>
        public LodServer(World world)
        {
            _storage = new LodStorage();
            _world = world;
            _worker = new Thread(Worker);
            _flag = new Event();
            _stop = false;

            _worker.Start();
        }

        /// <summary>
        /// _stop and _flag make the worker leave its loop, waking it if it is idle, before
        /// ThreadHelper.Dispose is called. _flag and _storage are torn down only after that,
        /// because the loop waits on the one and writes through the other.
        /// </summary>
        public void Dispose()
        {
            _stop = true;
            _flag.Set();
            ThreadHelper.Dispose(ref _worker);
            _flag.Dispose();
            _flag = null;
            _storage.Dispose();
        }

        /// <summary>
        /// After a pass that did nothing, the worker flushes storage and sleeps until a signal
        /// arrives or one second passes. Each pass then handles removals, expands changed keys to
        /// LOD-0 cells and tops up empty queues from views and low-priority work. It then builds at
        /// most one higher-level chunk and up to two LOD-0 chunks. An exception escaping the loop
        /// is logged and ends the thread.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private void Worker()
        {
            // With the worker disabled, the thread ends at once and no queue is ever drained.
            if (Constants.LodWorkerDisabled) return;

            // Fixes the culture on this thread so string formatting done here, such as in the log
            // messages below, does not depend on the machine's locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

            try
            {
                // Reused for each level-N build: the 8 child keys and the children fetched for
                // them.
                var subkeys = new LodChunkKey[8];
                var subchunks = new LodChunk[8];

                var cad = ServerContext.ChunkActivityDatabase;

                // Starts true so the first pass runs straight away instead of waiting.
                var didSomething = true;
                var flushTimer = new Stopwatch();

                // flushSignal is registered with the database on the change queues and the
                // per-level queues, and initialSignal with the world's generation-idle event.
                // Either of these, or _flag, ends the idle wait below.
                var flushSignal = new Event();
                var initialSignal = new Event();

                _world.RegisterWorldGenIdleEvent(initialSignal);

                cad.RegisterEvent(LodStorage0Changes, flushSignal);
                cad.RegisterEvent(Lod0Changes, flushSignal);

                for (var level = 1; level <= MaxLod; level++)
                    cad.RegisterEvent(_activityKey[level], flushSignal);

                var waitGroup = new WaitHandleGroup();
                waitGroup.AddHandle(flushSignal.WaitHandle());
                waitGroup.AddHandle(_flag.WaitHandle());
                waitGroup.AddHandle(initialSignal.WaitHandle());

                while (!_stop)
                {
                    // The worker only idles after a pass that found no work, so a busy worker
                    // keeps looping without waiting.
                    if (didSomething == false)
                    {
                        // Storage is flushed before every idle wait, so writes are not left
                        // pending while nothing happens.
                        _storage.Flush();

                        // Waits at most 1000 ms, so the loop also wakes on its own every second.
                        waitGroup.WaitAny(1000);

                        // All three signals are reset together after waking, and the pass that
                        // follows checks every queue whichever signal fired.
                        _flag.Reset();
                        initialSignal.Reset();
                        flushSignal.Reset();
                        flushTimer.Restart();

                        // While paused the pass is skipped. didSomething is still false, so the
                        // next iteration flushes and waits again.
                        if (_paused)
                        {
                            continue;
                        }
                    }

                    didSomething = false;
                    var queryFrom = ChunkKey.Invalid;
                    // Periodic flush for busy stretches, when the idle branch above does not run.
                    if (flushTimer.ElapsedMilliseconds > Constants.DatabaseFlushIntervalMillis)
                    {
                        flushTimer.Restart();
                        _storage.Flush();
                    }

                    bool cascade;

                    // Every removed key is drained before anything is built. A failure on one key
                    // is logged and the rest go on.
                    while (cad.Pop(LodRemovedChunks, out queryFrom))
                    {
                        try
                        {
                            for (var z = -1; z <= 0; z++)
                            {
                                for (var y = -1; y <= 0; y++)
                                {
                                    for (var x = -1; x <= 0; x++)
                                    {
                                        // Each key maps to up to 8 LOD-0 cells: its own cell and
                                        // the cells 8 units lower on each axis. With the key at
                                        // x=64, x=56 snaps to 32 and x=64 stays 64. So the cell
                                        // 32..63, whose neighbour ring in Build0LodChunk reaches
                                        // 64..71, is dropped as well.
                                        var pos = queryFrom.Vector3I() + new Vector3I(x, y, z) * 8;
                                        var lower = new LodChunkKey(new ChunkKey(SamplePosition(pos, 0)), 0);
                                        // Each new LOD-0 key also queues its ancestors up to level
                                        // MaxLod - 1. The walk stops at the first ancestor already
                                        // queued.
                                        if (_droppedLodChunks.Enqueue(lower))
                                        {
                                            for (var level = 1; level < MaxLod; level++)
                                            {
                                                lower = lower.KeyOneLevelUp();
                                                if (_droppedLodChunks.Enqueue(lower) == false) break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.LogException("Failed to find regional sampled for LodStorage0Changes key:" + queryFrom, e);
                        }
                    }

                    // Dropped keys are removed from storage and then sent to every view in one
                    // batch, under the views lock.
                    if (_droppedLodChunks.Count > 0)
                    {
                        foreach (var dropped in _droppedLodChunks)
                        {
                            RemoveFromStore(dropped);
                            _droppedScratch.Add(dropped);
                        }

                        lock (_views)
                        {
                            foreach (var view in _views)
                            {
                                view.Notify(_droppedScratch);
                            }
                        }
                        // Both collections are cleared, so the next pass starts empty and later
                        // removals queue their ancestors again.
                        _droppedScratch.Clear();
                        _droppedLodChunks.Clear();
                    }

                    // Skipped while paused. Each changed key fans out to the same up-to-8 LOD-0
                    // cells as a removal, and those cells go on the Lod0Changes build queue.
                    while (_paused == false && cad.Pop(LodStorage0Changes, out queryFrom))
                    {
                        try
                        {
                            for (var z = -1; z <= 0; z++)
                            {
                                for (var y = -1; y <= 0; y++)
                                {
                                    for (var x = -1; x <= 0; x++)
                                    {
                                        var pos = queryFrom.Vector3I() + new Vector3I(x, y, z) * 8;
                                        var curr = new ChunkKey(SamplePosition(pos, 0));
                                        cad.Add(Lod0Changes, curr);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.LogException("Failed to find regional sampled for LodStorage0Changes key:" + queryFrom, e);
                        }
                    }

                    // Views are asked for LOD-0 requests only when the view-query queue is empty.
                    // cascade stays true only if that queue was empty and no view had a request,
                    // and it gates every lower-priority source below.
                    if (cad.Count(Lod0ViewQueries) == 0)
                    {
                        cascade = true;
                        lock (_views)
                        {
                            foreach (var view in _views)
                            {
                                if (view == null) throw new NullReferenceException("view");
                                // Each view gives at most one pending level-0 request per pass.
                                if (view.PopPendingLodRequest(0, out var key))
                                {
                                    cad.Add(Lod0ViewQueries, key);
                                    cascade = false;
                                    didSomething = true;
                                }
                            }
                        }
                    }
                    else
                        cascade = false;

                    // Low-priority LOD-0 work is promoted one key at a time, and only when nothing
                    // else at level 0 is queued.
                    if (cascade && cad.Count(Lod0Changes) == 0)
                    {
                        if (cad.Pop(Lod0LowPriority, out var lowPriorityKey))
                        {
                            cad.Add(Lod0Changes, lowPriorityKey);
                            cascade = false;
                            didSomething = true;
                        }
                    }

                    // Levels are tried from 1 upward, and the loop breaks after the first level
                    // that had a key. So at most one level-N chunk is built per pass, and lower
                    // levels win.
                    for (var level = 1; level <= MaxLod; level++)
                    {
                        // A level's queue is refilled from the views only while every lower source
                        // was idle. Otherwise cascade is cleared, so no higher level asks the
                        // views either.
                        if (cascade && cad.Count(_activityKey[level]) == 0)
                        {
                            lock (_views)
                            {
                                foreach (var view in _views)
                                    if (view.PopPendingLodRequest(level, out var key))
                                    {
                                        cad.Add(_activityKey[level], key);
                                        cascade = false;
                                    }
                            }
                        }
                        else
                            cascade = false;

                        if (cad.Pop(_activityKey[level], out queryFrom))
                        {
                            var lodKey = new LodChunkKey(queryFrom, level);
                            // The 8 child keys one level down; all of them must be in storage for
                            // the build.
                            lodKey.KeysOneLevelDown(subkeys);

                            try
                            {
                                // Retrieve fills subchunks for every key it finds even when it
                                // returns false, so the release loop below runs on both paths.
                                if (Retrieve(subkeys, subchunks))
                                {
                                    var lod = BuildNLodChunk(lodKey, subchunks);
                                    Store(lod);
                                    LodChunk.Release(ref lod);
                                }
                                else if (level == 1)
                                {
                                    // When level 1 is incomplete, each missing level-0 child goes
                                    // to the low-priority queue to be built later. For higher
                                    // levels nothing is queued here; storing a missing child later
                                    // re-queues this parent through Store.
                                    for (var sc = 0; sc < subchunks.Length; sc++)
                                    {
                                        if (subchunks[sc] != null) continue;
                                        cad.Add(Lod0LowPriority, subkeys[sc].Key);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.LogException("Failed to BuildNLodChunk", e);
                            }

                            // Children come from storage and are released after every attempt,
                            // whether the build happened or not.
                            for (var sc = 0; sc < subchunks.Length; sc++)
                                if (subchunks[sc] != null) LodChunk.Release(ref subchunks[sc]);

                            didSomething = true;
                            break;
                        }
                    }


                    // Up to two LOD-0 builds per pass: one from view queries, then one from the
                    // change queue.
                    if (_paused == false)
                    {
                        // A cell is dequeued only together with its 216 chunks, fetched into
                        // _neighbourChunks: the 4x4x4 cell plus a one-chunk ring (6x6x6).
                        if (cad.TryDequeueChunkWithNeighbours216TS(Lod0ViewQueries, _world, _neighbourChunks, ChunkFetchKind.LodServer, EntityId.NullEntityId, out queryFrom))
                        {
                            cad.HintNextTryDequeueChunkWithNeighbours216TS(Lod0ViewQueries, _world, _chunksTemp, ChunkFetchKind.LodServer, EntityId.NullEntityId);
                            _chunksTemp.Clear();

                            // The same cell is removed from the other LOD-0 queue, because this
                            // build covers both requests.
                            cad.Remove(Lod0Changes, queryFrom);
                            didSomething = true;

                            var lod = Build0LodChunk(_neighbourChunks.Chunks, queryFrom);
                            Store(lod);
                            LodChunk.Release(ref lod);
                        }

                        // Cleared after each attempt so the next dequeue starts from an empty
                        // fetch.
                        _neighbourChunks.Clear();

                        if (cad.TryDequeueChunkWithNeighbours216TS(Lod0Changes, _world, _neighbourChunks, ChunkFetchKind.LodServer, EntityId.NullEntityId, out queryFrom))
                        {
                            cad.HintNextTryDequeueChunkWithNeighbours216TS(Lod0Changes, _world, _chunksTemp, ChunkFetchKind.LodServer, EntityId.NullEntityId);
                            _chunksTemp.Clear();

                            cad.Remove(Lod0ViewQueries, queryFrom);
                            didSomething = true;

                            var lod = Build0LodChunk(_neighbourChunks.Chunks, queryFrom);
                            Store(lod);
                            LodChunk.Release(ref lod);
                        }

                        _neighbourChunks.Clear();
                    }
                }

                // The final flush and the unregistering of events happen only on a normal exit
                // from the loop, when _stop is set.
                _storage.Flush();

                cad.UnregisterEvent(LodStorage0Changes, flushSignal);
                cad.UnregisterEvent(Lod0Changes, flushSignal);

                for (var level = 1; level <= MaxLod; level++)
                    cad.UnregisterEvent(_activityKey[level], flushSignal);
            }
            catch (Exception e)
            {
                Logger.LogCriticalException("Dornenor.Lod.LodServer.Worker exited with exception", e);
            }
        }

        /// <summary>
        /// Merges 8 children of one level into their parent. Each non-empty child mesh is offset by
        /// 32 units per axis in a builder, then the merged mesh is resampled and its faces
        /// minimized. If no child had geometry, it returns an empty chunk with the parent key, so
        /// the parent can still be stored.
        /// </summary>
        private static LodChunk BuildNLodChunk(LodChunkKey lodKey, LodChunk[] children)
        {
            if (children == null) throw new ArgumentNullException("children");

            using (new TraceScope(TraceKeys.LodServerBuildNLodChunk))
            {
                VertexDrawableBuilder builder = null;
                var childCount = 0;

                var mat = Matrix4F.Identity;
                for (var y = 0; y < 2; y++)
                {
                    for (var z = 0; z < 2; z++)
                    {
                        for (var x = 0; x < 2; x++)
                        {
                            // children is read y-major, then z, then x: index 1 is x=1, index 2 is
                            // z=1, index 4 is y=1 and index 7 is all three. The keys passed in
                            // must follow the same order.
                            var lodChunk = children[childCount];

                            if (lodChunk != null && lodChunk.Empty == false)
                            {
                                // Empty is checked again after Uncompress, and the drawable is
                                // only read after that check.
                                lodChunk.Uncompress();

                                if (lodChunk.Empty == false)
                                {
                                    var drawable = lodChunk.Drawable;
                                    // The builder is created lazily, so a set of all-empty
                                    // children never allocates one.
                                    if (builder == null) builder = new VertexDrawableBuilder();
                                    // Only the translation of the identity matrix changes; child
                                    // (1,0,1) lands at (32,0,32).
                                    mat.M41 = x * 32;
                                    mat.M42 = y * 32;
                                    mat.M43 = z * 32;

                                    builder.Append(
                                        drawable,
                                        ref mat,
                                        null, null, null, null, null,
                                        0
                                    );
                                }

                            }

                            childCount++;
                        }
                    }
                }

                if (builder == null)
                    return new LodChunk(lodKey);

                // Each intermediate drawable is released right after the next stage has been
                // produced from it.
                VertexDrawable nLodChunk = builder.ToDrawable(true);
                var nLodChunkInner = VertexDrawableRevoxilizationResampler.Process(nLodChunk, 2, 1);
                VertexDrawable.Release(ref nLodChunk);

                var minimized = VertexDrawableMinifier.MinimizeFaces(nLodChunkInner, Constants.MinifierSearchHorizon, 0.008f);
                VertexDrawable.Release(ref nLodChunkInner);
                return new LodChunk(lodKey, minimized);
            }
        }

        /// <summary>
        /// Pooled scratch space for one LOD-0 build: one work item per 8-unit sub-chunk of the
        /// 4x4x4 cell, plus the builder that merges their results.
        /// </summary>
        public class Build0Context
        {
            public readonly VertexDrawableBuilder Builder = new();
            public readonly WorkItem[] WorkItems = new WorkItem[64];

            public Build0Context()
            {
                for (var i = 0; i < WorkItems.Length; i++)
                    WorkItems[i] = new WorkItem();
            }

            /// <summary>
            /// Resets every item and the builder so a pooled context can be reused. Build0LodChunk
            /// calls it before returning the context to the pool.
            /// </summary>
            public void Clear()
            {
                for (var i = 0; i < WorkItems.Length; i++)
                    WorkItems[i].Clear();

                Builder.Clear();
            }

            /// <summary>
            /// State for one sub-chunk job. Build0LodChunk sets the inputs, and the job sets Result
            /// before it signals CompletedEvent.
            /// </summary>
            public class WorkItem
            {
                public readonly RenderChunk RenderChunk = new();
                public readonly ManualResetEvent CompletedEvent = new(false);
                public ChunkHolder[] ChunkHolder;
                public Chunk Chunk;
                public Vector3F Position;
                public VertexDrawable Result;

                /// <summary>
                /// Releases the last result and the render chunk's state and drops the holder
                /// array, leaving the event unsignalled for the next job.
                /// </summary>
                public void Clear()
                {
                    CompletedEvent.Reset();
                    VertexDrawable.Release(ref Result);
                    RenderChunk.Cleanup();
                    ChunkHolder = null;
                }
            }
        }

        /// <summary>
        /// Wakes the worker when changed keys are waiting. It then moves stored keys out of
        /// _updated under lock(this) and notifies the views outside that lock, so Store is not held
        /// up while views run.
        /// </summary>
        public void Update()
        {
            using (new TraceScope(TraceKeys.LodServer_Update))
            {
                var cad = ServerContext.ChunkActivityDatabase;

                // Peek leaves the key queued; the worker is the one that pops it.
                if (_paused == false && cad.Peek(LodStorage0Changes, out _))
                    _flag.Set();

                lock (this)
                {
                    while (_updated.Count > 0)
                    {
                        _notifyScratch.Add(_updated.Dequeue());
                    }
                }

                if (_notifyScratch.Count > 0)
                {
                    lock (_views)
                    {
                        foreach (var view in _views)
                        {
                            view.Notify(_notifyScratch);
                        }
                    }
                    _notifyScratch.Clear();
                }
            }
        }

        /// <summary>
        /// A null subscriber throws instead of entering the set, because the worker dereferences
        /// every view.
        /// </summary>
        public void RegisterView(LodViewController subscriber)
        {
            if (subscriber == null) throw new NullReferenceException("subscriber");

            lock (_views)
                _views.Add(subscriber);
        }

        public void UnregisterView(LodViewController subscriber)
        {
            lock (_views)
                _views.Remove(subscriber);
        }

        /// <summary>
        /// Builds a LOD-0 chunk from a 6x6x6 array of chunk holders. It fans out one meshing job
        /// per inner chunk of the 4x4x4 cell on GameContext.Worker, waits for all 64, and merges
        /// their meshes at 8-unit offsets into one drawable.
        /// </summary>
        private static LodChunk Build0LodChunk(ChunkHolder[] chunks, ChunkKey key)
        {
            using (new TraceScope(TraceKeys.LodServerBuild0LodChunk))
            {
                var ctx = Allocator.Build0ContextAllocator.Allocate();

                var index = 0;
                for (var cy = 0; cy < 4; cy++)
                {
                    for (var cz = 0; cz < 4; cz++)
                    {
                        for (var cx = 0; cx < 4; cx++)
                        {
                            var workItem = ctx.WorkItems[index];
                            workItem.Position = new Vector3F(cx, cy, cz);

                            var renderChunk = workItem.RenderChunk;
                            var renderChunkHolders = renderChunk.GrabNeighbourChunksArray();

                            // The index into the 6x6x6 array is (y+1)*36 + (z+1)*6 + (x+1), which
                            // skips the ring: sub-chunk (0,0,0) is index 43 and (3,3,3) is index
                            // 172.
                            var chunk = chunks[(cy + 1) * 36 + (cz + 1) * 6 + cx + 1].V;
                            // The job releases this reference once meshing ends.
                            chunk.Acquire(CT.RenderChunk);

                            var nc = 0;
                            for (var ay = -1; ay <= 1; ay++)
                            {
                                for (var az = -1; az <= 1; az++)
                                {
                                    for (var ax = -1; ax <= 1; ax++)
                                    {
                                        // The 27 chunks around the sub-chunk, itself included,
                                        // each take a neighbour reference and go into the render
                                        // chunk's holder array in y, z, x order.
                                        var neighbour = chunks[(cy + ay + 1) * 36 + (cz + az + 1) * 6 + cx + ax + 1].V;
                                        neighbour.Acquire(CT.RenderChunkNeighbour);
                                        renderChunkHolders[nc++] = new ChunkHolder(neighbour);
                                    }
                                }
                            }

                            workItem.Chunk = chunk;
                            workItem.ChunkHolder = renderChunkHolders;

                            // The jobs run in parallel, and the cached delegate avoids allocating
                            // one per call.
                            GameContext.Worker.FireAndForget(
                                Build0LodSubWorkItemAction,
                                workItem
                            );
                            index++;
                        }
                    }
                }

                // Results are collected in dispatch order by waiting on each item in turn, so the
                // merged mesh does not depend on which job finishes first.
                index = 0;
                while (index < ctx.WorkItems.Length)
                {
                    var workItem = ctx.WorkItems[index];

                    workItem.CompletedEvent.WaitOne();
                    // Sub-chunk (cx,cy,cz) is placed at 8 times its position; for example, (3,1,0)
                    // goes to (24,8,0).
                    var mat = Matrix4F.CreateTranslation(workItem.Position * 8f);

                    ctx.Builder.Append(
                        workItem.Result, ref mat,
                        null, null, null,
                        null, null,
                        0
                    );

                    index++;
                }

                // The drawable is taken from the builder before Clear releases the per-item
                // results.
                var result = new LodChunk(new LodChunkKey(key, 0), ctx.Builder.ToDrawable());
                ctx.Clear();

                Allocator.Build0ContextAllocator.Release(ref ctx);
                return result;
            }
        }

        /// <summary>
        /// Created once in the static constructor and passed to every FireAndForget call.
        /// </summary>
        private static readonly Action<object> Build0LodSubWorkItemAction;

        [AllowArrayCovariance]
        static LodServer()
        {
            Build0LodSubWorkItemAction = Build0LodSubWorkItem;
        }

        /// <summary>
        /// Runs on a worker thread. It meshes one sub-chunk with a pooled builder state, returns
        /// that state, releases the chunk reference taken for this sub-chunk and publishes the
        /// result.
        /// </summary>
        private static void Build0LodSubWorkItem(object parameter)
        {
            using (new TraceScope(TraceKeys.LodServerBuild0LodChunk))
            {
                var workItem = (Build0Context.WorkItem)parameter;

                var builder = Allocator.ChunkBuilderStates.Allocate();
                var drawable = workItem.RenderChunk.GeneratePrimitiveVoxelLevel(workItem.Chunk, workItem.ChunkHolder, builder);
                builder.Clear();

                Chunk.Release(ref workItem.Chunk, CT.RenderChunk);

                Allocator.ChunkBuilderStates.Release(ref builder);

                // Result is assigned before the event is set, because the waiting thread reads it
                // as soon as WaitOne returns.
                workItem.Result = drawable;
                workItem.CompletedEvent.Set();
            }
        }

        /// <summary>
        /// Writes a chunk to storage. If Set reports a change, it queues the key for Update and the
        /// parent on the next level's queue; if Set returns false, neither happens. A depth-0 store
        /// therefore leads to a level-1 rebuild, and so on up to MaxLod.
        /// </summary>
        private void Store(LodChunk lodChunk)
        {
            // Keys must be aligned to their level's grid: SamplePosition must map the position
            // onto itself, or this throws.
            if (SamplePosition(lodChunk.Key.Key.Vector3I(), lodChunk.Key.Depth) != lodChunk.Key.Key.Vector3I()) throw new Exception();

            if (_storage.Set(lodChunk) == false) return;

            lock (this)
            {
                _updated.Enqueue(lodChunk.Key);
            }

            if (lodChunk.Key.Depth < MaxLod)
            {
                var cad = ServerContext.ChunkActivityDatabase;
                cad.Add(_activityKey[lodChunk.Key.Depth + 1], lodChunk.Key.KeyOneLevelUp().Key);
            }
        }

        private void RemoveFromStore(LodChunkKey lodChunkKey)
        {
            if (SamplePosition(lodChunkKey.Key.Vector3I(), lodChunkKey.Depth) != lodChunkKey.Key.Vector3I()) throw new Exception();
            _storage.Remove(lodChunkKey);
        }

        /// <summary>
        /// Validates every key first, then looks all of them up without stopping at a miss.
        /// children then holds whatever was found, and callers check each slot for null.
        /// </summary>
        private bool Retrieve(LodChunkKey[] childKeys, LodChunk[] children)
        {
            for (var i = 0; i < childKeys.Length; i++)
            {
                if (SamplePosition(childKeys[i].Key.Vector3I(), childKeys[i].Depth) != childKeys[i].Key.Vector3I()) throw new Exception("Invalid LodChunkKey" + childKeys[i]);
            }

            var ok = true;
            for (var i = 0; i < childKeys.Length; i++)
            {
                if (!_storage.TryGetValue(childKeys[i], out children[i])) ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Reads from storage only and queues no build for a missing key.
        /// </summary>
        public bool TryGetDontRequest(LodChunkKey lodChunkKey, out LodChunk chunk)
        {
            return _storage.TryGetValue(lodChunkKey, out chunk);
        }

        /// <summary>
        /// Rounds each coordinate down to a multiple of 2^(5+depth) by clearing its low bits. At
        /// depth 0, 70 becomes 64 and -1 becomes -32, because the arithmetic shift floors
        /// negatives. At depth 1, 70 becomes 64 and 130 becomes 128.
        /// </summary>
        public static Vector3I SamplePosition(Vector3I position, int depth)
        {
            var x = position.X;
            var y = position.Y;
            var z = position.Z;

            const int o = 5; // 32 block chunking
            var off = o + depth;

            x = x >> off << off;
            y = y >> off << off;
            z = z >> off << off;

            Vector3I result;
            result.X = x;
            result.Y = y;
            result.Z = z;
            return result;
        }

        /// <summary>
        /// Floors the position to integers first, then snaps it as above.
        /// </summary>
        public static Vector3I SamplePosition(Vector3D position, int depth)
        {
            return SamplePosition(Vector3I.QhFloor(position), depth);
        }

        /// <summary>
        /// Unpausing sets _flag so an idle worker resumes at once instead of after its one-second
        /// timeout.
        /// </summary>
        public void SetPaused(bool paused)
        {
            if (_paused == paused) return;

            _paused = paused;

            if (_paused == false)
                _flag.Set();
        }

        /// <summary>
        /// Stops the worker the way Dispose does but keeps _flag and _storage, so Resume can start
        /// a new thread over the same storage.
        /// </summary>
        public void Suspend()
        {
            _stop = true;
            _flag.Set();

            ThreadHelper.Dispose(ref _worker);
        }

        /// <summary>
        /// A new thread is created each time. Its first pass runs without waiting anyway, because
        /// didSomething starts true.
        /// </summary>
        public void Resume()
        {
            _stop = false;
            _flag.Set();
            _worker = new Thread(Worker);
            _worker.Start();
        }
    }
}
