/*
 * Turns world chunks into vertex meshes on worker threads and draws them. Each frame, BeforeRender
 * unlocks and drops work still queued and refreshes the render-chunk set. It tests the set against
 * the normal, inside and shadow frustums, then locks chunks that need building, binds their 27
 * neighbour chunks, queues them and runs some preparation. Workers in Process take queued chunks,
 * priority queue first, while the budget BeforeRender publishes lasts; they build the vertices and
 * unlock each chunk. Render collects chunks in view for one mode, prepares more in Normal mode and
 * draws them. One SpinLock guards both queues and the budget, and _workerEvent wakes the workers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.Trace;

namespace Dornenor.Rendering {
    /// <summary>
    /// Every chunk in either build queue was locked by the thread that queued it. Whoever removes
    /// it calls Unlock: a worker after building, or the main thread when dropping queued work.
    /// </summary>
    public sealed class ChunkRenderer : IDisposable {
        /// <summary>
        /// Rebuilt by StartThreads and set to null once stopped, so StopThreadsAndCancelWork can
        /// run again without touching old threads.
        /// </summary>
        private Wrapper<Thread>[] _workers;

        /// <summary>
        /// Workers check this between builds; setting it together with _workerEvent.Set lets a
        /// waiting worker wake and leave Process.
        /// </summary>
        private bool _stop;

        /// <summary>
        /// Counts from the last BeforeRender, read by ActiveChunks and ReadyPercentage;
        /// _pendingChunks only grows while _countPendingChunks is set.
        /// </summary>
        private int _activeChunks;
        private int _pendingChunks;
        private bool _countPendingChunks;
        /// <summary>
        /// How many more dequeue attempts workers may make. It is set from BeforeRender's leftover
        /// prepare budget, and workers decrement it under _lock.
        /// </summary>
        private int _chunkUploadBudget;

        /// <summary>
        /// Scratch keys for the 3x3x3 block of chunks around the one being queued, handed with
        /// _neighbourChunksTemp to Universe.FetchChunks.
        /// </summary>
        private readonly ChunkKey[] _neighbourKeys = new ChunkKey[27];

        private readonly Queue<RenderChunk> _pendingBuildQueue = new Queue<RenderChunk>(Constants.MaxRenderChunkCountHint);
        /// <summary>
        /// Holds chunks near the render origin that are drawn at top level. Workers drain it before
        /// _pendingBuildQueue, and Render's Normal pass keeps preparing while it is non-empty.
        /// </summary>
        private readonly Queue<RenderChunk> _priorityPendingBuildQueue = new Queue<RenderChunk>(Constants.MaxRenderChunkCountHint);
        /// <summary>
        /// Prepare is called at the start of BeforeRender and of Render; its Check calls decide
        /// whether more RenderPrepare work runs in that pass.
        /// </summary>
        private readonly LoopLimiter _priorityWaitLimiter = new LoopLimiter(3, int.MaxValue);

        private readonly RenderChunksManager _renderChunksManager = new RenderChunksManager();

        /// <summary>
        /// Reused draw list for the current Render call, cleared at its start so its storage is
        /// kept across frames.
        /// </summary>
        private readonly Lyst<RenderChunkHolder> _renders = new Lyst<RenderChunkHolder>(Constants.MaxRenderChunkCountHint);

        private readonly Event _workerEvent = new Event();
        /// <summary>
        /// Guards both build queues and _chunkUploadBudget between the main thread and the workers.
        /// SpinLock is a mutable struct, so this field must stay non-readonly and never be copied.
        /// </summary>
        private System.Threading.SpinLock _lock = new System.Threading.SpinLock(false);

        /// <summary>
        /// Filled by FetchChunks and passed by ref to BindBuildData.
        /// </summary>
        private ChunkHolder[] _neighbourChunksTemp = new ChunkHolder[27];

        public ChunkRenderer() {
            StartThreads();
        }

        /// <summary>
        /// _stop is cleared before any worker starts; otherwise a new worker would still see it set
        /// from StopThreadsAndCancelWork and exit at once.
        /// </summary>
        private void StartThreads() {
            _stop = false;
            _workers = new Wrapper<Thread>[Constants.ChunkRendererThreads];
            for (int i = 0; i != _workers.Length; ++i) {
                Thread worker = new Thread(Process);
                worker.Start();
                _workers[i] = new Wrapper<Thread>(worker);
            }
        }

        /// <summary>
        /// Sets _stop and signals _workerEvent so blocked workers wake, see the flag and leave.
        /// Each thread is then disposed through ThreadHelper, chunks left in either queue are
        /// unlocked so they can be queued again, and the manager is reset.
        /// </summary>
        private void StopThreadsAndCancelWork() {
            _stop = true;
            _workerEvent.Set();
            if (_workers != null) {
                for (int i = 0; i != _workers.Length; ++i) {
                    ThreadHelper.Dispose(ref _workers[i].Value);
                }
                _workers = null;
            }
            while (_pendingBuildQueue.Count > 0) {
                RenderChunk chunk = _pendingBuildQueue.Dequeue();
                chunk.Unlock();
            }
            while (_priorityPendingBuildQueue.Count > 0) {
                RenderChunk chunk = _priorityPendingBuildQueue.Dequeue();
                chunk.Unlock();
            }
            _renderChunksManager.Reset();
        }

        public void Dispose() {
            StopThreadsAndCancelWork();
            _renders.Clear();
        }

        /// <summary>
        /// Runs once per frame on the render thread. Render reads the same RenderChunksInView
        /// arrays this method has the manager refresh, and workers depend on the budget it
        /// publishes at the end.
        /// </summary>
        public void BeforeRender(Timestep renderTimestep, Universe universe, Vector3D tripodPosition, Vector3D renderOrigin, BoundingFrustum normalFrustum, bool insideEnabled, BoundingFrustum insideFrustum, bool shadowEnabled, BoundingFrustum shadowFrustum, DeviceContext graphics) {

            using (TraceScope scope = new TraceScope(TraceKeys.ChunkRenderer_PendingBuildQueue)) {
                // Work queued last frame and not yet taken by a worker is dropped. Each such chunk
                // is unlocked so it can be chosen again below with fresh neighbour data.
                bool lockTaken = false;
                try {
                    _lock.Enter(ref lockTaken);
                    foreach (RenderChunk chunk in _priorityPendingBuildQueue) {
                        chunk.Unlock();
                    }
                    if (_priorityPendingBuildQueue.Count > 0) {
                        _priorityPendingBuildQueue.Clear();
                    }
                    foreach (RenderChunk chunk in _pendingBuildQueue) {
                        chunk.Unlock();
                    }
                    if (_pendingBuildQueue.Count > 0) {
                        _pendingBuildQueue.Clear();
                    }
                } finally {
                    if (lockTaken) {
                        _lock.Exit();
                    }
                }

                using (TraceScope scope2 = new TraceScope(TraceKeys.WorldRenderer_FetchRenderChunks)) {
                    // On a full rebuild, workers are stopped and both queues emptied before
                    // UpdateRenderChunks, then restarted after it. This keeps any worker from
                    // building while the chunk set is updated.
                    bool needsFullRebuild = _renderChunksManager.NeedsFullRebuild();
                    if (needsFullRebuild) {
                        StopThreadsAndCancelWork();
                    }
                    _renderChunksManager.UpdateRenderChunks(universe, tripodPosition);
                    if (needsFullRebuild) {
                        StartThreads();
                    }
                }

                _renderChunksManager.FrustumValidate(normalFrustum, renderOrigin, RenderMode.Normal);
                if (insideEnabled) {
                    _renderChunksManager.FrustumValidate(insideFrustum, renderOrigin, RenderMode.Inside);
                }
                if (shadowEnabled) {
                    _renderChunksManager.FrustumValidate(shadowFrustum, renderOrigin, RenderMode.Shadow);
                }

                // Caps how many chunks can be locked and queued for building this frame; the rest
                // wait for later frames.
                int buildLimit = Constants.ChunkRendererBuildLimit;

                _activeChunks = 0;
                _pendingChunks = 0;

                // Read once so the whole pass counts pending chunks consistently even if
                // SetMeasureReadyPercentage changes the field meanwhile.
                bool countPendingChunks = _countPendingChunks;
                // Drops by one for each chunk whose RenderPrepare reports no further preparation;
                // what is left becomes _chunkUploadBudget. For example, a start of 8 with 3 such
                // chunks leaves 5 dequeues for the workers, and a result of zero or below lets
                // none run.
                int chunkPrepareBudget = Constants.ChunkPendingUploadBudget;

                _priorityWaitLimiter.Prepare();

                using (TraceScope scope2 = new TraceScope(TraceKeys.WorldRenderer_RenderChunks)) {

                    int count = _renderChunksManager.RenderChunksCount;
                    RenderChunkHolder[] renderChunks = _renderChunksManager.RenderChunks;

                    bool[] rendered = _renderChunksManager.RenderChunksInView(RenderMode.Normal);
                    bool[] inside = _renderChunksManager.RenderChunksInView(RenderMode.Inside);
                    bool[] shadow = _renderChunksManager.RenderChunksInView(RenderMode.Shadow);

                    // A chunk is considered if it is in view for any of the three modes, so chunks
                    // seen only by the shadow or inside pass are still built.
                    for (int i = 0; i < count; ++i) {
                        bool currentlyRendered = rendered[i];
                        if (currentlyRendered || inside[i] || shadow[i]) {
                            RenderChunk chunk = renderChunks[i].V;

                            if (countPendingChunks) {
                                if (chunk.Pending()) {
                                    ++_pendingChunks;
                                }
                            }

                            if (buildLimit > 0) {
                                // On success this thread holds the chunk's lock. The chunk is then
                                // either queued, leaving the unlock to whoever dequeues it, or
                                // unlocked below if its neighbours cannot be fetched.
                                if (chunk.NeedsBuildingAndUnlockedAndTryLock()) {
                                    using (TraceScope scope3 = new TraceScope(TraceKeys.WorldRenderer_NeedsBuilding)) {
                                        --buildLimit;
                                        ChunkKey chunkKey = chunk.Key;
                                        // Keys run y outermost, then z, then x, each step being 8
                                        // units (x << 3), so index = (y+1)*9 + (z+1)*3 + (x+1) and
                                        // index 13 is the chunk itself. For a key at (16, 0, 8),
                                        // index 0 is (8, -8, 0).
                                        int index = 0;
                                        for (int y = -1; y <= 1; ++y) {
                                            for (int z = -1; z <= 1; ++z) {
                                                for (int x = -1; x <= 1; ++x) {
                                                    _neighbourKeys[index] = new ChunkKey(chunkKey.X + (x << 3), chunkKey.Y + (y << 3), chunkKey.Z + (z << 3));
                                                    ++index;
                                                }
                                            }
                                        }

                                        // Priority needs the chunk within NearRenderChunk + 4 of
                                        // the render origin and, checked below, drawn at top
                                        // level.
                                        bool chunkPriority = chunk.Key.DistanceFromCenter(renderOrigin) <= Constants.NearRenderChunk + 4;

                                        // All 27 chunks must be fetched before building; if they
                                        // are not, the chunk is unlocked and can be retried in a
                                        // later frame.
                                        if (universe.FetchChunks(_neighbourKeys, _neighbourChunksTemp, _neighbourKeys.Length, ChunkFetchKind.ChunkRenderer, EntityId.NullEntityId)) {
                                            chunk.BindBuildData(ref _neighbourChunksTemp, CT.UnknownChunkFetch);
                                            if (chunkPriority && chunk.IsBeingRenderedAtTopLevel(renderOrigin)) {
                                                lockTaken = false;
                                                try {
                                                    _lock.Enter(ref lockTaken);
                                                    _priorityPendingBuildQueue.Enqueue(chunk);
                                                } finally {
                                                    if (lockTaken) {
                                                        _lock.Exit();
                                                    }
                                                    // The event is set after the lock is released, so a
                                                    // woken worker can take the lock without spinning on
                                                    // it.
                                                    _workerEvent.Set();
                                                }
                                            } else {
                                                lockTaken = false;
                                                try {
                                                    _lock.Enter(ref lockTaken);
                                                    _pendingBuildQueue.Enqueue(chunk);
                                                } finally {
                                                    if (lockTaken) {
                                                        _lock.Exit();
                                                    }
                                                    _workerEvent.Set();
                                                }
                                            }
                                        } else {
                                            chunk.Unlock();
                                        }
                                    }
                                }
                            }

                            // Chunks that are empty and need no preparation are not counted; the
                            // rest count as active only once Active is set.
                            if (!chunk.Empty || chunk.NeedsPreparation) {
                                if (chunk.Active) {
                                    ++_activeChunks;
                                }
                            }

                            // Preparation here stops for the frame once the limiter's Check fails;
                            // what remains is left for Render or a later frame.
                            if (chunk.NeedsPreparation && _priorityWaitLimiter.Check()) {
                                bool needsPrepare;
                                chunk.RenderPrepare(graphics, renderTimestep, currentlyRendered, out needsPrepare);
                                if (!needsPrepare) {
                                    --chunkPrepareBudget;
                                }
                            }
                        }
                    }
                }

                // The budget is written under the lock because workers read and decrement it, and
                // the workers are woken so they can spend it.
                lockTaken = false;
                try {
                    _lock.Enter(ref lockTaken);
                    _chunkUploadBudget = chunkPrepareBudget;
                } finally {
                    if (lockTaken) {
                        _lock.Exit();
                    }
                    _workerEvent.Set();
                }
            }
        }

        /// <summary>
        /// Collects chunks in view for renderMode into _renders. In Normal mode it spends extra
        /// time preparing them while priority builds are queued, then draws each one.
        /// </summary>
        public void Render(Universe universe, Vector3D renderOrigin, BoundingFrustum frustum, DeviceContext graphics, ref Matrix4F matrix, RenderMode renderMode, Timestep renderTimestep) {

            using (TraceScope scope = new TraceScope(TraceKeys.ChunkRenderer_Render)) {

                _renders.Clear();

                using (TraceScope scope2 = new TraceScope(TraceKeys.WorldRenderer_RenderChunks)) {

                    int count = _renderChunksManager.RenderChunksCount;
                    RenderChunkHolder[] renderChunks = _renderChunksManager.RenderChunks;
                    bool[] rendered = _renderChunksManager.RenderChunksInView(renderMode);

                    for (int i = 0; i < count; ++i) {
                        if (rendered[i]) {
                            RenderChunk chunk = renderChunks[i].V;
                            // Empty chunks are skipped unless they still need preparation.
                            if (!chunk.Empty || chunk.NeedsPreparation) {
                                _renders.Add(new RenderChunkHolder(chunk));
                            }
                        }
                    }
                }

                // Re-arming the limiter gives the inline preparation below its own allowance,
                // separate from BeforeRender's.
                _priorityWaitLimiter.Prepare();

                if (renderMode == RenderMode.Normal) {
                    using (TraceScope scope2 = new TraceScope(TraceKeys.WorldRenderer_BuildInline)) {
                        // TryEnter does not wait: only a taken lock with an empty priority queue
                        // ends the loop at once. Otherwise each pass runs RenderPrepare on
                        // collected chunks that need it. Another pass follows only if some call
                        // returned true and the limiter still allows it.
                        bool retry = true;
                        while (true) {
                            bool lockTaken = false;
                            try {
                                _lock.TryEnter(ref lockTaken);
                                if (lockTaken && _priorityPendingBuildQueue.Count <= 0) {
                                    break;
                                }
                            } finally {
                                if (lockTaken) {
                                    _lock.Exit();
                                }
                            }
                            if (!retry) {
                                break;
                            }
                            retry = false;
                            if (!_priorityWaitLimiter.Check()) {
                                break;
                            }
                            bool outOfTime = false;
                            using (TraceScope scope3 = new TraceScope(TraceKeys.WorldRenderer_RenderChunks_Prepare)) {
                                foreach (RenderChunkHolder chunk in _renders) {
                                    if (chunk.V.NeedsPreparation) {
                                        bool needsMorePreparation;
                                        if (chunk.V.RenderPrepare(graphics, renderTimestep, true, out needsMorePreparation)) {
                                            retry = true;
                                        }
                                        if (!_priorityWaitLimiter.Check()) {
                                            outOfTime = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            // Running out of time mid-pass ends the loop even when a retry was
                            // requested.
                            if (outOfTime) {
                                break;
                            }
                        }
                    }
                }

                // Every collected chunk is drawn, whether or not its preparation finished in this
                // call.
                using (TraceScope scope2 = new TraceScope(TraceKeys.WorldRenderer_RenderChunks_Render)) {
                    foreach (RenderChunkHolder chunk in _renders) {
                        chunk.V.Render(graphics, ref matrix, renderOrigin, renderMode, renderTimestep);
                    }
                }
            }
        }

        /// <summary>
        /// Value counted by the last BeforeRender.
        /// </summary>
        public int ActiveChunks() {
            return _activeChunks;
        }

        /// <summary>
        /// HandleProcessCorruptedStateExceptions lets the outer catch also record corrupted-state
        /// exceptions before the worker ends.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private void Process() {
            // Invariant culture keeps number formatting and parsing on this thread independent of
            // user settings.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

            try {
                // Builder state is created once per worker and reused for every chunk it builds.
                RenderChunk.ChunkBuilderState state = new RenderChunk.ChunkBuilderState();
                while (!_stop) {
                    try {
                        while (!_stop) {
                            RenderChunk chunk = null;
                            bool lockTaken = false;
                            _lock.Enter(ref lockTaken);
                            // A chunk is taken only while budget remains, priority queue first.
                            // The budget drops by one on each check where it was positive, whether
                            // or not a chunk was found.
                            if (_chunkUploadBudget > 0) {
                                if (_priorityPendingBuildQueue.Count > 0) {
                                    chunk = _priorityPendingBuildQueue.Dequeue();
                                } else if (_pendingBuildQueue.Count > 0) {
                                    chunk = _pendingBuildQueue.Dequeue();
                                }
                                --_chunkUploadBudget;
                            }
                            // The event is reset while the lock is held. Producers enqueue under
                            // the lock and call Set after releasing it, so any enqueue this check
                            // missed is followed by a Set that this Reset cannot undo.
                            if (chunk == null && !_stop) {
                                _workerEvent.Reset();
                            }
                            _lock.Exit();
                            if (chunk == null) {
                                break;
                            }
                            try {
                                // NeedsBuilding is checked again since the chunk may have changed
                                // while queued; Unlock runs in finally so a failed build never
                                // leaves the chunk locked.
                                if (chunk.NeedsBuilding()) {
                                    chunk.BuildVertices(buildTopLevel: false, state: state);
                                }
                            } finally {
                                chunk.Unlock();
                            }
                        }
                    } catch (Exception e) {
                        Logger.LogException(e);
                        Thread.Sleep(1000);
                    }
                    if (!_stop) {
                        _workerEvent.Wait();
                    }
                }
            } catch (Exception e) {
                Logger.LogCriticalException("Dornenor.Rendering.ChunkRenderer.Process exited with exception", e);
                Logger.WriteLine("_priorityPendingBuildQueue:" + _priorityPendingBuildQueue.Count);
                Logger.WriteLine("_pendingBuildQueue:" + _pendingBuildQueue.Count);
                Logger.WriteLine("_renders:" + _renders.Count);
                Logger.WriteLine("_activeChunks:" + _activeChunks);
                Logger.WriteLine("_pendingChunks:" + _pendingChunks);
                Logger.WriteLine("ReducedViewRange:" + Constants.ReducedViewRange);
                Logger.WriteLine("IncreadedViewRange:" + Constants.IncreasedViewRange);
                Logger.WriteLine("ShadowMapping:" + Constants.ShadowMapping);
                Logger.WriteLine("WeatherParticles:" + Constants.WeatherParticles);
                Logger.WriteLine("LodEnabled:" + Constants.LodEnabled);
                Logger.WriteLine("LowQualityMode:" + Constants.LowQualityMode);
                Logger.WriteLine("LowQualityScaleOffset:" + Constants.LowQualityScaleOffset);
                Logger.WriteLine("VerticalViewRadius:" + Constants.VerticalViewRadius);
                Logger.WriteLine("HorizontalViewRadius:" + Constants.HorizontalViewRadius);
            }
        }


        /// <summary>
        /// Only critical cleanups act: queued chunks are unlocked and dropped under the lock, as
        /// BeforeRender does at the start of a frame.
        /// </summary>
        public void Cleanup(bool critical) {
            if (!critical) {
                return;
            }
            bool lockTaken = false;
            _lock.Enter(ref lockTaken);
            while (_pendingBuildQueue.Count > 0) {
                _pendingBuildQueue.Dequeue().Unlock();
            }
            while (_priorityPendingBuildQueue.Count > 0) {
                _priorityPendingBuildQueue.Dequeue().Unlock();
            }
            _lock.Exit();
        }

        /// <summary>
        /// Turns on counting of pending chunks from the next BeforeRender, which ReadyPercentage
        /// relies on.
        /// </summary>
        public void SetMeasureReadyPercentage(bool mode) {
            _countPendingChunks = mode;
        }

        /// <summary>
        /// Returns 1 when counting is on and nothing is pending, even with no active chunks. It
        /// returns 0 when counting is off or no chunk is active. Otherwise it is active over
        /// (active + pending), with that total clamped to 1..LoadingScreenChunksThreshold: 30
        /// active and 10 pending under a threshold above 40 give 0.75. A total above the threshold
        /// can push the ratio past 1, so it is capped.
        /// </summary>
        public double ReadyPercentage() {
            if (_countPendingChunks && _pendingChunks == 0) {
                return 1;
            } else if (!_countPendingChunks || _activeChunks == 0) {
                return 0;
            } else {
                int totalChunks = _activeChunks + _pendingChunks;
                totalChunks = Math.Min(Math.Max(totalChunks, 1), Constants.LoadingScreenChunksThreshold);
                double ready = ((double)_activeChunks / (double)totalChunks);
                return Math.Min(ready, 1);
            }
        }
    }
}
