/*
 * Holds the mesh for one chunk of tiles in two stages: a pending mesh from the latest build and a
 * rendering mesh that is drawn. BindCameraCenter picks a target detail scale and face filter from
 * the camera position, and BindBuildData supplies the 27 neighbour chunks. BuildVertices then
 * decides whether a rebuild is due and runs the cornered builder for scales 0 to 4 or the voxel
 * builder for scale 5. Both builders relight vertices from a 17×17×17 lighting sample and publish
 * the result as the pending mesh. RenderPrepare runs each frame: it promotes a ready pending mesh,
 * drives the fade-in and cross-fade states and releases queued drawables, and Render draws with
 * dither blends when bloom is on in deferred mode. The public SpinLock guards state shared by
 * these paths, and a lock counter blocks Dispose while a build is claimed.
 */
using System;
using System.Threading;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Tiles;
using Dornenor.Trace;

namespace Dornenor.Rendering
{
    /// <summary>
    /// At most one pending and one rendering mesh exist at a time; a pending mesh replaced before
    /// promotion goes to _mainThreadDrawableDisposes instead of being released on the spot.
    /// </summary>
    public sealed class RenderChunk
    {
        /// <summary>
        /// Its Tag and Bump are compared with _tag and _bump to decide rebuilds; held under
        /// CT.RenderChunk and released in Dispose or when GeneratePrimitiveVoxelLevel swaps in
        /// another chunk.
        /// </summary>
        internal Chunk Chunk;
        public ChunkKey Key = ChunkKey.Invalid;
        /// <summary>
        /// Stays true until a build produces vertices; set from the pending mesh's vertex count,
        /// and forced back to true by Dispose, Cleanup and the far-scale drop in RenderPrepare.
        /// </summary>
        public bool Empty;
        public Vector3I KeyPosition;

        /// <summary>
        /// Subtracted from the rewritten packed vertex positions in GeneratePrimitiveVoxelLevel.
        /// </summary>
        public uint PrimitiveTileOffsetMask = 0x030103;
        /// <summary>
        /// Set by builds and BindCameraCenter, and recomputed at the end of every RenderPrepare
        /// pass that gets the lock; while it is false, RenderPrepare returns at once.
        /// </summary>
        public bool NeedsPreparation;
        /// <summary>
        /// True only once the rendering mesh exists, is ready to draw and has finished its fade-in,
        /// as computed in RenderPrepare.
        /// </summary>
        public bool Active;

        /// <summary>
        /// _bump and _tag hold the chunk's Bump and Tag seen by the last build. A differing Tag
        /// forces a rebuild; a differing Bump starts the neighbour tag check in BuildVertices.
        /// </summary>
        private long _bump;
        /// <summary>
        /// Scale and face filter the pending mesh was built with; _renderingScale is the scale of
        /// the mesh currently being drawn.
        /// </summary>
        private int _pendingFaceFilter;
        private int _pendingScale;
        private int _renderingScale;

        private bool _exludeObjects;
        /// <summary>
        /// Dispose throws while this is nonzero; NeedsBuildingAndUnlockedAndTryLock and Lock
        /// increment it and Unlock decrements it, each under SpinLock.
        /// </summary>
        private int _locked; // number of calls that has locked chunk as of now.
        private bool _minimizeFaces;
        private long _tag;
        /// <summary>
        /// Targets set by BindCameraCenter; the build checks compare them with the pending scale
        /// and filter.
        /// </summary>
        private int _targetFaceFilter;
        private int _targetScale;

        /// <summary>
        /// Newest built mesh, not yet promoted; RenderPrepare moves it into _renderingVertices once
        /// it is ready to draw.
        /// </summary>
        private VertexDrawable _pendingVertices;
        private VertexDrawable _renderingVertices;

        /// <summary>
        /// Cached readiness flags read by Render; each is reset whenever its drawable is released
        /// or swapped.
        /// </summary>
        private bool _renderingVerticesReadyToRender;
        private bool _pendingVerticesReadyToRender;

        /// <summary>
        /// Guards the fields shared by the build paths and the render path. It is created without
        /// owner tracking, so a re-entry from the same thread goes undetected, and every Enter must
        /// be paired with exactly one Exit.
        /// </summary>
        internal SpinLock SpinLock = new SpinLock(false);
        /// <summary>
        /// Start time and state of the two dither fades: the fade-in of a newly shown mesh, and the
        /// cross-fade from the rendering mesh to the pending mesh.
        /// </summary>
        private Timestep _fadeInEpoch;
        private FadeInState _fadeInState;
        private Timestep _crossFadeEpoch;
        private CrossFadeState _crossFadeState;

        /// <summary>
        /// Pending meshes superseded by a newer build are queued here and released later by
        /// RenderPrepare or Dispose.
        /// </summary>
        private readonly Lyst<VertexDrawable> _mainThreadDrawableDisposes = new Lyst<VertexDrawable>();
        /// <summary>
        /// Tag of each of the 27 neighbours at the last build, compared in BuildVertices when the
        /// chunk's Bump has changed.
        /// </summary>
        private readonly long[] _neighbourTags = new long[27];
        /// <summary>
        /// Neighbour chunks for the next build. Index 13, the middle of the 27 entries, supplies
        /// the Key, Tag and Bump the builders use. The array is supplied by BindBuildData and its
        /// chunks are released by each build.
        /// </summary>
        private ChunkHolder[] _neighbourChunks = new ChunkHolder[27];

        private bool _disposed;

        /// <summary>
        /// Content offset in build space; divided by 16 it gives (4, 2, 4), the cell offset of the
        /// relight sample origin.
        /// </summary>
        private static Vector3I ContentOffsetI = new Vector3I(64, 32, 64);
        private static Vector3F _contentOffset = new Vector3F(64f, 32f, 64f);
        /// <summary>
        /// Evaluates to (-0.5) + (64, 32, 64)/16 = (3.5, 1.5, 3.5), which Render subtracts from the
        /// chunk translation.
        /// </summary>
        private static Vector3F RenderOffset = new Vector3F(-0.5f) + _contentOffset / 16f;

        /// <summary>
        /// Starts empty, with face minimisation on for voxel builds.
        /// </summary>
        public RenderChunk()
        {
            this.Empty = true;
            this._minimizeFaces = true;
        }

        /// <summary>
        /// Throws on a second call or while any lock count is held. Otherwise it releases the chunk
        /// and its neighbours under the CT tags they were acquired with, then releases both meshes
        /// and the queue.
        /// </summary>
        public void Dispose()
        {
            if (this._disposed)
            {
                throw new Exception("RenderChunk double dispose");
            }
            if (this._locked != 0)
            {
                throw new Exception("Render chunk is locked");
            }
            this._disposed = true;
            if (this.Chunk != null)
            {
                Chunk.Release(ref this.Chunk, CT.RenderChunk);
            }
            if (this._neighbourChunks != null)
            {
                for (var index = 0; index < this._neighbourChunks.Length; index++)
                {
                    if (this._neighbourChunks[index].V != null)
                    {
                        Chunk.Release(ref this._neighbourChunks[index].V, CT.RenderChunkNeighbour);
                    }
                }
            }
            this.Empty = true;
            if (this._pendingVertices != null)
            {
                VertexDrawable.Release(ref this._pendingVertices);
                this._pendingVerticesReadyToRender = false;
            }
            if (this._renderingVertices != null)
            {
                VertexDrawable.Release(ref this._renderingVertices);
                this._renderingVerticesReadyToRender = false;
            }
            // Drains the queue of superseded meshes as well, so none of them outlives the chunk.
            while (this._mainThreadDrawableDisposes.Count > 0)
            {
                var drawableDispose = this._mainThreadDrawableDisposes.TakeLast();
                VertexDrawable.Release(ref drawableDispose);
            }
        }

        /// <summary>
        /// Maps the distance from the chunk to the render origin to a detail scale from 0 to 5,
        /// where 5 selects the voxel builder. Each threshold test overrides the one before it when
        /// the distance exceeds it, so the last threshold exceeded decides the scale.
        /// </summary>
        private int DetermineScale(Vector3D renderOrigin)
        {
            var distance = this.Key.DistanceFromCenter(renderOrigin);
            // The view range settings scale the measured distance before it is compared with the
            // thresholds.
            if (Constants.ReducedViewRange)
            {
                distance *= Constants.DecreasedViewRangeRatio;
            }

            if (Constants.IncreasedViewRange)
            {
                distance *= Constants.IncreasedViewRangeRatio;
            }

            var scale = 0;
            if (distance > Constants.RenderQualityDistanceB)
            {
                scale = 1;
            }
            if (distance > Constants.RenderQualityDistanceC)
            {
                scale = 2;
            }
            if (distance > Constants.RenderQualityDistanceD)
            {
                scale = 3;
            }
            if (distance > Constants.RenderQualityDistanceE)
            {
                scale = 4;
            }
            if (distance > Constants.RenderQualityDistanceF)
            {
                scale = 5;
            }
            // For example, with LowQualityScaleOffset set to 2, a distance scale of 4 becomes 6
            // and the clamp below brings it back to 5.
            if (Constants.LowQualityMode)
            {
                scale += Constants.LowQualityScaleOffset;
            }
            if (scale > 5)
            {
                scale = 5;
            }

            return scale;
        }

        /// <summary>
        /// Only records the target scale and face filter for the next build; it does not start a
        /// build.
        /// </summary>
        public void BindCameraCenter(Vector3D renderOrigin)
        {
            var scale = this.DetermineScale(renderOrigin);
            var faceFilter = this.DetermineFaceFilter(renderOrigin);
            this._targetScale = scale;
            this._targetFaceFilter = faceFilter;
            // When the target is 3 or more scales above the scale being drawn (for example
            // rendering 0 and target 3), preparation is flagged so RenderPrepare can drop the
            // current mesh if no replacement is pending.
            if (this._targetScale - this._renderingScale >= 3)
            {
                this.NeedsPreparation = true;
            }
        }

        /// <summary>
        /// Measures from a point 4 units along each axis from the chunk key (half of the 8 cells
        /// the build loops step through) to the render origin. BuildFilter turns that vector into a
        /// face bitmask, using the grace margin.
        /// </summary>
        private int DetermineFaceFilter(Vector3D renderOrigin)
        {
            Vector3D distance;
            distance.X = renderOrigin.X - (this.Key.X + 4);
            distance.Y = renderOrigin.Y - (this.Key.Y + 4);
            distance.Z = renderOrigin.Z - (this.Key.Z + 4);
            return VertexDrawableFaceFilter.BuildFilter(distance, Constants.ChunkFaceFilterGraceMargin);
        }

        /// <summary>
        /// Each incoming chunk is acquired again under CT.RenderChunkNeighbour and released under
        /// the caller's releaseCt, which moves the reference to this chunk's tag. The arrays are
        /// then swapped, and the previous array comes back through the ref parameter after its
        /// non-null chunks are released. Passing null leaves this chunk with no neighbour array.
        /// </summary>
        public void BindBuildData(ref ChunkHolder[] neighbourChunks, CT releaseCt)
        {
            if (neighbourChunks != null)
            {
                for (var i = 0; i < neighbourChunks.Length; i++)
                {
                    var c = neighbourChunks[i].V;
                    c.Acquire(CT.RenderChunkNeighbour);
                    Chunk.Release(ref c, releaseCt);
                }
            }
            // The swap happens under the lock because the builders read _neighbourChunks while
            // holding it.
            var taken = false;
            this.SpinLock.Enter(ref taken);
            var temp = neighbourChunks;
            neighbourChunks = this._neighbourChunks;
            this._neighbourChunks = temp;
            this.SpinLock.Exit();
            if (neighbourChunks != null)
            {
                for (var i = 0; i < neighbourChunks.Length; i++)
                {
                    if (neighbourChunks[i].V != null)
                    {
                        Chunk.Release(ref neighbourChunks[i].V, CT.RenderChunkNeighbour);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a world matrix from the chunk key relative to renderOrigin. In deferred mode with
        /// bloom on and a fade running, it draws the rendering and pending meshes together with
        /// complementary dither shaders. Otherwise it draws one mesh and prefers the pending one.
        /// </summary>
        public void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, RenderMode renderMode, Timestep renderTimestep)
        {
            var absolute = matrix;
            // The subtraction happens in double before the cast to float, so large key and origin
            // values lose precision only after the difference is taken. For example, key X 1000
            // and origin X 998.25 give 1.75 - 3.5 = -1.75.
            var moveX = (float)(this.Key.X - renderOrigin.X) - RenderOffset.X;
            var moveY = (float)(this.Key.Y - renderOrigin.Y) - RenderOffset.Y;
            var moveZ = (float)(this.Key.Z - renderOrigin.Z) - RenderOffset.Z;
            // Same as multiplying a translation by (moveX, moveY, moveZ) in front of matrix: each
            // row-4 element gains the move vector dotted with the matching column of the top three
            // rows.
            absolute.M41 += moveX * matrix.M11 + moveY * matrix.M21 + moveZ * matrix.M31;
            absolute.M42 += moveX * matrix.M12 + moveY * matrix.M22 + moveZ * matrix.M32;
            absolute.M43 += moveX * matrix.M13 + moveY * matrix.M23 + moveZ * matrix.M33;
            absolute.M44 += moveX * matrix.M14 + moveY * matrix.M24 + moveZ * matrix.M34;
            if (renderMode == RenderMode.Deferred && Constants.Bloom)
            {
                // This path runs only while a fade is running; once both states are Before or
                // Done, the plain path below draws a single mesh.
                if (this._fadeInState == FadeInState.FadeIn || this._crossFadeState == CrossFadeState.CrossFade)
                {
                    float renderFade;
                    switch (this._fadeInState)
                    {
                        case FadeInState.Before:
                            {
                                renderFade = 0f;
                                break;
                            }
                        case FadeInState.FadeIn:
                            {
                                // Progress is elapsed time over duration, clamped to [0, 1]; for
                                // example, 30% of ChunkFadeInDuration elapsed gives 0.3.
                                renderFade = (float)((double)(renderTimestep - this._fadeInEpoch) / Constants.ChunkFadeInDuration).Clamp(0, 1);
                                break;
                            }
                        case FadeInState.Done:
                            {
                                renderFade = 1f;
                                break;
                            }
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    float pendingFade;
                    switch (this._crossFadeState)
                    {
                        case CrossFadeState.Before:
                            {
                                pendingFade = 0f;
                                break;
                            }
                        case CrossFadeState.CrossFade:
                            {
                                pendingFade = (float)((double)(renderTimestep - this._crossFadeEpoch) / Constants.ChunkCrossFadeDuration).Clamp(0, 1);
                                break;
                            }
                        case CrossFadeState.Done:
                            {
                                pendingFade = 1f;
                                break;
                            }
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    // Readiness is asked of the drawable here rather than taken from the cached
                    // flag; without a ready pending mesh, the cross-fade contributes nothing.
                    var hasPendingVertices = this._pendingVertices != null && this._pendingVertices.ReadyToRender();
                    if (!hasPendingVertices)
                    {
                        pendingFade = 0f;
                    }

                    graphics.PushShader();

                    if (this._renderingVerticesReadyToRender)
                    {
                        // The rendering mesh dithers out by the larger of its unfinished fade-in
                        // and the pending mesh's progress. For example, with the fade-in done
                        // (renderFade 1) and the cross-fade halfway (0.5), max(0, 0.5) = 0.5 is
                        // used here, and the pending mesh gets 0.5 with the inverted shader below.
                        graphics.SetShaderValue("xDitherFade", Math.Max(1f - renderFade, pendingFade));
                        graphics.SetShader(graphics.GetShader(Constants.ShadowMapping ? "FatQuadMeshAABBDitherFadeShadowMapping" : "FatQuadMeshAABBDitherFade"));
                        this._renderingVertices.Render(graphics, ref absolute);
                    }

                    if (hasPendingVertices)
                    {
                        graphics.SetShaderValue("xDitherFade", pendingFade);
                        graphics.SetShader(graphics.GetShader(Constants.ShadowMapping ? "FatQuadMeshAABBDitherInvtShadowMapping" : "FatQuadMeshAABBDitherInvt"));
                        this._pendingVertices.Render(graphics, ref absolute);
                    }

                    graphics.PopShader();
                    return;
                }
            }

            // A ready pending mesh is drawn in preference, which covers the time between a build
            // and its promotion.
            if (this._pendingVerticesReadyToRender)
            {
                this._pendingVertices.Render(graphics, ref absolute);
            }
            else if (this._renderingVerticesReadyToRender)
            {
                this._renderingVertices.Render(graphics, ref absolute);
            }
        }

        /// <summary>
        /// Returns false when nothing needs preparing (fullyReadyToRender stays true) or when the
        /// lock is busy (fullyReadyToRender is false), and returns true after a full pass. TryEnter
        /// with timeout 0 keeps the caller from ever waiting on a builder that holds the lock.
        /// </summary>
        public bool RenderPrepare(DeviceContext graphics, Timestep renderTimestep, bool visible, out bool fullyReadyToRender)
        {
            fullyReadyToRender = true;

            if (!this.NeedsPreparation)
            {
                return false;
            }

            using (new TraceScope(TraceKeys.ChunkRendererHelper_Prepare))
            {
                fullyReadyToRender = false;

                var taken = false;
                this.SpinLock.TryEnter(0, ref taken);
                if (!taken)
                {
                    return false;
                }

                // Releases the meshes that builds have superseded since the last pass.
                while (this._mainThreadDrawableDisposes.Count > 0)
                {
                    var drawable = this._mainThreadDrawableDisposes.TakeLast();
                    VertexDrawable.Release(ref drawable);
                }

                // A fade that has run its full duration becomes Done.
                if (this._fadeInState == FadeInState.FadeIn)
                {
                    if (renderTimestep - this._fadeInEpoch >= Constants.ChunkFadeInDuration)
                    {
                        this._fadeInState = FadeInState.Done;
                    }
                }
                if (this._crossFadeState == CrossFadeState.CrossFade)
                {
                    if (renderTimestep - this._crossFadeEpoch >= Constants.ChunkFadeInDuration)
                    {
                        this._crossFadeState = CrossFadeState.Done;
                    }
                }
                if (this._renderingVertices != null)
                {
                    if (!this._renderingVerticesReadyToRender)
                    {
                        this._renderingVerticesReadyToRender = this._renderingVertices.ReadyToRender();
                    }
                    // With the target 3 or more scales above the drawn mesh and nothing pending,
                    // the mesh is dropped and the build and fade state is reset, so the chunk
                    // draws nothing until a new build arrives. The zeroed tag and bump make
                    // NeedsBuilding report true unless the chunk's own Tag and Bump are also zero.
                    if (this._targetScale - this._renderingScale >= 3)
                    {
                        if (this._pendingVertices == null)
                        {
                            if (this._renderingVertices != null)
                            {
                                VertexDrawable.Release(ref this._renderingVertices);
                            }
                            this._renderingVerticesReadyToRender = false;
                            this.NeedsPreparation = true;
                            this.Empty = true;
                            this._pendingScale = 0;
                            this._pendingFaceFilter = 0;
                            this._fadeInEpoch = Timestep.Null;
                            this._fadeInState = FadeInState.Before;
                            this._crossFadeEpoch = Timestep.Null;
                            this._crossFadeState = CrossFadeState.Before;
                            this._tag = 0;
                            this._bump = 0;
                        }
                    }
                }
                else
                {
                    this._renderingVerticesReadyToRender = false;
                }
                // Pending readiness is recomputed from the drawable on every pass.
                this._pendingVerticesReadyToRender = false;
                if (this._pendingVertices != null)
                {
                    this._pendingVerticesReadyToRender = this._pendingVertices.RenderPrepare(graphics);
                    if (this._renderingVertices != null)
                    {
                        if (this._renderingVerticesReadyToRender)
                        {
                            // When both meshes are ready, the swap happens at once if their scales
                            // match; otherwise it waits until the cross-fade is Done, so a change
                            // of scale is first shown through the dither blend.
                            if (this._pendingVerticesReadyToRender)
                            {
                                if (this._renderingScale == this._pendingScale || this._crossFadeState == CrossFadeState.Done)
                                {
                                    VertexDrawable.Release(ref this._renderingVertices);
                                    this._renderingVertices = this._pendingVertices;
                                    this._renderingVerticesReadyToRender = this._pendingVerticesReadyToRender;
                                    this._pendingVertices = null;
                                    this._pendingVerticesReadyToRender = false;
                                    this._renderingScale = this._pendingScale;
                                    this._crossFadeEpoch = Timestep.Null;
                                    this._crossFadeState = CrossFadeState.Before;
                                }
                            }
                        }
                        else
                        {
                            // The rendering mesh is not ready to draw, so the pending mesh
                            // replaces it without a cross-fade.
                            VertexDrawable.Release(ref this._renderingVertices);
                            this._renderingVertices = this._pendingVertices;
                            this._renderingVerticesReadyToRender = this._pendingVerticesReadyToRender;
                            this._pendingVertices = null;
                            this._pendingVerticesReadyToRender = false;
                            this._renderingScale = this._pendingScale;
                            this._crossFadeEpoch = Timestep.Null;
                            this._crossFadeState = CrossFadeState.Before;
                        }
                    }
                    else
                    {
                        // With no rendering mesh, the pending mesh becomes the rendering mesh and
                        // its fade-in restarts from Before.
                        this._renderingVertices = this._pendingVertices;
                        this._renderingVerticesReadyToRender = this._pendingVerticesReadyToRender;
                        this._pendingVertices = null;
                        this._pendingVerticesReadyToRender = false;
                        this._renderingScale = this._pendingScale;
                        this._fadeInEpoch = Timestep.Null;
                        this._fadeInState = FadeInState.Before;
                        this._crossFadeEpoch = Timestep.Null;
                        this._crossFadeState = CrossFadeState.Before;
                    }
                }
                // A freshly promoted or still unready rendering mesh gets its preparation here.
                if (this._renderingVertices != null)
                {
                    if (!this._renderingVerticesReadyToRender)
                    {
                        if (this._renderingVertices.RenderPrepare(graphics))
                        {
                            this._renderingVerticesReadyToRender = true;
                        }
                    }
                }
                this.Active = this._renderingVertices != null && this._renderingVerticesReadyToRender && this._fadeInState == FadeInState.Done;
                // Preparation continues while a mesh is pending, the drawn mesh is not ready, or
                // the target is still 3 or more scales away; the fade checks below can set it back
                // to true.
                this.NeedsPreparation = (this._pendingVertices != null || this._renderingVertices != null && !this._renderingVerticesReadyToRender) || this._targetScale - this._renderingScale >= 3;
                if (this._renderingVertices == null)
                {
                    this._fadeInEpoch = Timestep.Null;
                    this._fadeInState = FadeInState.Before;
                }
                else
                {
                    if (this._fadeInState == FadeInState.Before)
                    {
                        this.NeedsPreparation = true;
                        if (this._renderingVerticesReadyToRender)
                        {
                            // Scale-0 meshes appear at once; coarser ones start a fade-in stamped
                            // with this frame's timestep.
                            if (this._renderingScale == 0)
                            {
                                this._fadeInState = FadeInState.Done;
                            }
                            else
                            {
                                this._fadeInEpoch = renderTimestep;
                                this._fadeInState = FadeInState.FadeIn;
                            }
                        }
                    }
                }
                // A cross-fade starts only once both meshes are ready; until then its state stays
                // Before and preparation keeps running.
                if (this._pendingVertices != null && this._renderingVertices != null)
                {
                    if (this._crossFadeState == CrossFadeState.Before)
                    {
                        this.NeedsPreparation = true;
                        if (this._renderingVerticesReadyToRender && this._pendingVerticesReadyToRender)
                        {
                            this._crossFadeEpoch = renderTimestep;
                            this._crossFadeState = CrossFadeState.CrossFade;
                        }
                    }
                }
                else
                {
                    this._crossFadeEpoch = Timestep.Null;
                    this._crossFadeState = CrossFadeState.Before;
                }
                // When the chunk is not visible or bloom is off, no blend is drawn, so any running
                // fade finishes at once.
                if (!visible || !Constants.Bloom)
                {
                    if (this._fadeInState == FadeInState.FadeIn)
                    {
                        this._fadeInState = FadeInState.Done;
                    }
                    if (this._crossFadeState == CrossFadeState.CrossFade)
                    {
                        this._crossFadeState = CrossFadeState.Done;
                    }
                }
                if (this._fadeInState == FadeInState.FadeIn)
                {
                    this.NeedsPreparation = true;
                }
                if (this._crossFadeState == CrossFadeState.CrossFade)
                {
                    this.NeedsPreparation = true;
                }
                // Fully ready means every mesh that exists is ready to draw; having no meshes at
                // all also counts as ready.
                fullyReadyToRender = ((this._renderingVertices == null || this._renderingVerticesReadyToRender) && (this._pendingVertices == null || this._pendingVerticesReadyToRender));

                this.SpinLock.Exit();

                return true;
            }
        }

        /// <summary>
        /// Reads the targets under the lock, decides whether a rebuild is needed and builds outside
        /// the lock. The face filter test requires every target bit to be present in the pending
        /// filter: target 0b101 with pending 0b111 needs no rebuild, while pending 0b011 does.
        /// </summary>
        public void BuildVertices(bool buildTopLevel, ChunkBuilderState state)
        {
            var rebuild = false;

            var taken = false;
            this.SpinLock.Enter(ref taken);

            if (this._disposed)
            {
                throw new ObjectDisposedException("RenderChunk");
            }

            // These are snapshots, so the build uses one consistent pair even if BindCameraCenter
            // changes the targets during the build.
            var scale = this._targetScale;
            var faceFilter = this._targetFaceFilter;

            rebuild = ((buildTopLevel || this.Chunk.Tag != this._tag || this._pendingScale != this._targetScale) || (this._targetFaceFilter & this._pendingFaceFilter) != this._targetFaceFilter);

            // A Bump change on its own causes a rebuild only if some neighbour's Tag differs from
            // the one recorded at the last build; otherwise the new Bump is adopted and no build
            // runs.
            if (!rebuild && this._bump != this.Chunk.Bump)
            {
                for (var i = 0; i < this._neighbourChunks.Length; i++)
                {
                    if (this._neighbourTags[i] != this._neighbourChunks[i].V.Tag)
                    {
                        rebuild = true;
                        break;
                    }
                }
                if (!rebuild) { this._bump = this.Chunk.Bump; }
            }

            this.SpinLock.Exit();

            if (rebuild)
            {
                this.BuildLevel(scale, faceFilter, state);
            }
        }

        /// <summary>
        /// Scales 0 to 4 use the cornered builder; 5 and above use the voxel builder, which records
        /// scale 5.
        /// </summary>
        private void BuildLevel(int scale, int faceFilter, ChunkBuilderState state)
        {
            if (scale < 0)
            {
                throw new Exception("Scale must not be negative " + scale);
            }

            if (scale < 5)
            {
                this.BuildCorneredLevel(scale, faceFilter, state);
            }
            else
            {
                this.BuildVoxelLevel(faceFilter, state);
            }
        }

        /// <summary>
        /// Reads 9×2×2 tile strips from the neighbourhood and emits corner geometry for up to 8×8×8
        /// cells, plus each tile's own drawable. The result is then relit and published as the
        /// pending mesh. SpinLock is taken twice: briefly to set up the facade and record tag and
        /// bump, and again to publish.
        /// </summary>
        private void BuildCorneredLevel(int scale, int faceFilter, ChunkBuilderState state)
        {
            var strip = state.CornerTilesStrip;
            var cornerTiles = state.CornerTiles;
            var emCol = state.EmisiveTileColors;
            var emEmis = state.EmissiveTileEmissives;
            var cornerBuilder = state.CornerBuilder;
            var builder = state.Builder;
            var facade = state.Facade;
            var taken = false;
            this.SpinLock.Enter(ref taken);
            facade.Setup(this._neighbourChunks);
            try
            {
                // Entry 13 supplies the position and the Tag and Bump recorded for this build.
                var position = this._neighbourChunks[13].V.Key;
                this._tag = this._neighbourChunks[13].V.Tag;
                this._bump = this._neighbourChunks[13].V.Bump;
                // The lock is released before the long loop so that render-path calls can take it
                // in the meantime.
                this.SpinLock.Exit();

                // The strip layout is x + 9·z + 18·y, giving 9 × 2 × 2 = 36 tiles to match
                // CornerTilesStrip; an offset of 9 steps one cell in z and 18 steps one in y.
                var readDimensions = new Vector3I(9, 2, 2);
                Matrix4F transform = Matrix4F.CreateTranslation(Vector3F.Zero);
                // Rows run from the top down. Each cell spans 16 build units shifted by the
                // content offset, so y = 7 gives 7·16 + 32 = 144.
                for (var y = 7; y >= 0; y--)
                {
                    transform.M42 = (y * 16) + _contentOffset.Y;
                    for (var z = 0; z < 8; z++)
                    {
                        facade.ReadRegion(position.Vector3I() + new Vector3I(0, y, z), readDimensions, strip);

                        // A strip that is entirely open or entirely solid yields no geometry and
                        // is skipped.
                        var open = true;
                        foreach (var t in strip)
                        {
                            if (t.Configuration.Open) continue;
                            open = false;
                            break;
                        }

                        if (open)
                        {
                            continue;
                        }

                        var solid = true;
                        foreach (var t in strip)
                        {
                            if (t.Configuration.Solid) continue;
                            solid = false;
                            break;
                        }

                        if (solid)
                        {
                            continue;
                        }

                        transform.M43 = (z * 16) + _contentOffset.Z;

                        //now inside the strip
                        for (var x = 0; x < 8; x++)
                        {
                            transform.M41 = (x * 16) + _contentOffset.X;
                            // The eight corners of the cell at x are entries x and x+1 in the four
                            // rows (y, z), (y, z+1), (y+1, z) and (y+1, z+1).
                            cornerTiles[0] = strip[x + 0];
                            cornerTiles[1] = strip[x + 1];
                            cornerTiles[2] = strip[x + 0 + 9];
                            cornerTiles[3] = strip[x + 1 + 9];
                            cornerTiles[4] = strip[x + 18 + 0];
                            cornerTiles[5] = strip[x + 18 + 1];
                            cornerTiles[6] = strip[x + 27 + 0];
                            cornerTiles[7] = strip[x + 27 + 1];

                            cornerBuilder.BuildCorner(cornerTiles, null, null, builder, ref transform, 0xFF, scale);
                            // Entry 4 is the tile at (x, y+1, z), the same cell used for the
                            // lighting read and the tile offset below.
                            var tile = cornerTiles[4];

                            if (!tile.Configuration.HasDrawable || tile.Configuration.UseCustomRendering)
                            {
                                continue;
                            }

                            uint? emis = null;

                            // A light emitter gets the emissive colour of its own cell, read from
                            // the lighting data.
                            if (tile.Configuration.LightEmitter)
                            {
                                facade.ReadRegionLighting(position.Vector3I() + new Vector3I(x, y + 1, z), new Vector3I(1, 1, 1), emCol, emEmis);
                                emis = emEmis[0].PackedValue;
                            }
                            Vector3F offset;
                            facade.TileOffset(position.Vector3I() + new Vector3I(x, y + 1, z), out offset, 0);
                            tile.Configuration.FetchDrawable(scale, tile.Variant(), builder, ref transform, offset, null, null, position.Vector3I() + new Vector3I(x, y + 1, z), emis);
                        }
                    }
                }

                var result = builder.ToDrawable(true);

                // A filter of 63 skips the filter pass. Any other value filters the faces, and
                // faceFilter then receives the filter actually applied, which is what gets
                // recorded as _pendingFaceFilter.
                if (faceFilter != 63)
                {
                    VertexDrawableFaceFilter.Filter(faceFilter, result, out faceFilter);
                }

                RelightChunkVertexDrawable(result, facade, position);

                result.MoveToGpu = true;
                // Scales above 1 always skip the dynamic part; scale 1 skips it only while GPU
                // resources report busy.
                result.SkipDynamic = scale > 1 || (scale > 0 && ClientContext.GpuResources.Busy());

                taken = false;
                this.SpinLock.Enter(ref taken);

                // A previous pending mesh that was never promoted is queued, to be released in
                // RenderPrepare or Dispose rather than here.
                if (this._pendingVertices != null)
                {
                    this._mainThreadDrawableDisposes.Add(this._pendingVertices);
                }

                this._pendingVertices = result;
                this._pendingVerticesReadyToRender = false;
                // A finished cross-fade is reset so that the new pending mesh gets a blend of its
                // own.
                if (this._crossFadeState == CrossFadeState.Done)
                {
                    this._crossFadeState = CrossFadeState.Before;
                }
                this.NeedsPreparation = true;
                if (this._disposed)
                {
                    throw new Exception("RenderChunk disposed");
                }
                if (this._pendingVertices == null)
                {
                    throw new Exception("_pendingVertices null");
                }
                if (this._neighbourChunks == null)
                {
                    throw new Exception("_neighbourChunks null");
                }
                this.Empty = this._pendingVertices.VerticesCount == 0;
                this._pendingScale = scale;
                this._pendingFaceFilter = faceFilter;
                // The recorded neighbour tags drive the Bump check in BuildVertices. The neighbour
                // references are released, so each BindBuildData feeds exactly one build.
                for (var i = 0; i < this._neighbourChunks.Length; i++)
                {
                    this._neighbourTags[i] = this._neighbourChunks[i].V.Tag;
                    Chunk.Release(ref this._neighbourChunks[i].V, CT.RenderChunkNeighbour);
                }
                this.SpinLock.Exit();
            }
            finally
            {
                // Runs even when the build throws, so the facade never keeps the neighbours
                // afterwards.
                facade.Clear();
            }
        }

        /// <summary>
        /// Replaces each vertex's lighting, and its emissive where it has none, by bilinear
        /// interpolation in a 17×17×17 grid of lighting read around the chunk. The grid index is x
        /// + 17·z + 289·y, 4913 cells in all. Each position byte of a vertex splits into a cell
        /// (the high four bits) and a fraction in sixteenths (the low four bits).
        /// </summary>
        private static unsafe void RelightChunkVertexDrawable(VertexDrawable result, ChunkFacade facade, ChunkKey key)
        {
            var count = result.VerticesCount;
            if (count == 0)
            {
                return;
            }

            Vector3I relightDimension = new Vector3I(17, 17, 17);

            var emit = Allocator.RootedColor4913Allocator.AllocateDirty();
            var emis = Allocator.RootedColor4913Allocator.AllocateDirty();

            var contentOffsetI = ContentOffsetI;
            contentOffsetI.X /= 16;
            contentOffsetI.Y /= 16;
            contentOffsetI.Z /= 16;
            // The sample origin is the chunk key minus (64, 32, 64)/16 = (4, 2, 4).
            facade.ReadRegionLighting(key.Vector3I() - contentOffsetI, relightDimension, emit, emis);
            facade.Clear();

            // The emissive arrays are converted and read only when some cell holds a nonzero
            // emissive.
            var hasEmissives = false;
            for (var i = 0; i < emis.Length; i++)
            {
                if (emis[i].PackedValue != 0)
                {
                    hasEmissives = true;
                    break;
                }
            }

            var cols = relightDimension.X;
            var colBy = relightDimension.X * relightDimension.Z;

            var arr = Allocator.Vector3F_4913Allocator.AllocateDirty();
            var earr = hasEmissives ? Allocator.Vector3F_4913Allocator.AllocateDirty() : null;
            fixed (RootedColor* emitPtr = emit)
            {
                fixed (RootedColor* emisPtr = emis)
                {
                    fixed (Vector3F* arrPtr = arr)
                    {
                        fixed (Vector3F* earrPtr = earr)
                        {
                            fixed (VoxelVertex* verticesPtr = &result.Vertices[result.VerticesOffset])
                            {
                                fixed (byte* colByte = ColorMath.PreLinearFloatToRootedColorByte)
                                {
                                    // All samples are converted to linear once up front, not once
                                    // per vertex.
                                    for (var i = 0; i < 4913; i++)
                                    {
                                        arrPtr[i] = ColorMath.FromRootedColorToLinearVec3(emitPtr[i]);
                                    }
                                    if (hasEmissives)
                                    {
                                        for (var i = 0; i < 4913; i++)
                                        {
                                            earrPtr[i] = ColorMath.FromRootedColorToLinearVec3(emisPtr[i]);
                                        }
                                    }
                                    for (var i = 0; i < count; i++)
                                    {
                                        var vertex = verticesPtr[i];
                                        uint packedPosition = vertex.Position.PackedValue;
                                        var px = (int)(packedPosition & 0xFF);
                                        // The Y byte is lowered by one and clamped at 0 before it
                                        // is split: byte 16 gives 15 (cell 0, fraction 15), and
                                        // byte 0 gives 0.
                                        var py = ((int)((packedPosition >> 8) & 0xFF)) - 1;
                                        if (py < 0)
                                        {
                                            py = 0;
                                        }
                                        var pz = (int)((packedPosition >> 16) & 0xFF);
                                        // For example, an X byte of 37 (0x25) gives cell 2 and
                                        // fraction 5, which becomes 5·0.0625 = 0.3125 after the
                                        // scaling below.
                                        var b0 = px & 0xF;
                                        var b1 = py & 0xF;
                                        var b2 = pz & 0xF;
                                        px = px >> 4;
                                        py = py >> 4;
                                        pz = pz >> 4;
                                        // The face axis is stored in the top byte of the vertex
                                        // colour and selects which four grid samples surround the
                                        // vertex.
                                        var axis = (Axis)(vertex.Color.PackedValue >> 24);
                                        var index = px + (pz * cols) + (py * colBy);

                                        Vector3F topLeft;
                                        Vector3F topRight;
                                        Vector3F bottomLeft;
                                        Vector3F bottomRight;
                                        float f1;
                                        float f2;

                                        switch (axis)
                                        {
                                            // This axis samples the next cell in x and
                                            // interpolates over z (f1) and y (f2); the next case
                                            // does the same from the cell itself.
                                            case Axis.WestIsLessX:
                                                {
                                                    topLeft = arrPtr[index + 1 + (0 * cols) + (0 * colBy)];
                                                    topRight = arrPtr[index + 1 + (1 * cols) + (0 * colBy)];
                                                    bottomLeft = arrPtr[index + 1 + (0 * cols) + (1 * colBy)];
                                                    bottomRight = arrPtr[index + 1 + (1 * cols) + (1 * colBy)];
                                                    f1 = b2;
                                                    f2 = b1;
                                                }
                                                break;
                                            case Axis.EastIsMoreX:
                                                {
                                                    topLeft = arrPtr[index + (0 * cols) + (0 * colBy)];
                                                    topRight = arrPtr[index + (1 * cols) + (0 * colBy)];
                                                    bottomLeft = arrPtr[index + (0 * cols) + (1 * colBy)];
                                                    bottomRight = arrPtr[index + (1 * cols) + (1 * colBy)];
                                                    f1 = b2;
                                                    f2 = b1;
                                                }
                                                break;
                                            // These two cases sample the y+1 or y layer and
                                            // interpolate over x (f1) and z (f2); the last two
                                            // sample the z+1 or z row and interpolate over x and
                                            // y.
                                            case Axis.NorthIsLessY:
                                                {
                                                    topLeft = arrPtr[index + (1 * colBy)];
                                                    topRight = arrPtr[index + 1 + (1 * colBy)];
                                                    bottomLeft = arrPtr[index + (1 * colBy) + (1 * cols)];
                                                    bottomRight = arrPtr[index + 1 + (1 * colBy) + (1 * cols)];
                                                    f1 = b0;
                                                    f2 = b2;
                                                }
                                                break;
                                            case Axis.SouthIsMoreY:
                                                {
                                                    topLeft = arrPtr[index + (0 * colBy)];
                                                    topRight = arrPtr[index + 1 + (0 * colBy)];
                                                    bottomLeft = arrPtr[index + (0 * colBy) + (1 * cols)];
                                                    bottomRight = arrPtr[index + 1 + (0 * colBy) + (1 * cols)];
                                                    f1 = b0;
                                                    f2 = b2;
                                                }
                                                break;
                                            case Axis.DownIsLessZ:
                                                {
                                                    topLeft = arrPtr[index + (1 * cols)];
                                                    topRight = arrPtr[index + 1 + (1 * cols)];
                                                    bottomLeft = arrPtr[index + (1 * cols) + (1 * colBy)];
                                                    bottomRight = arrPtr[index + 1 + (1 * cols) + (1 * colBy)];
                                                    f1 = b0;
                                                    f2 = b1;
                                                }
                                                break;
                                            case Axis.UpIsMoreZ:
                                                {
                                                    topLeft = arrPtr[index + (0 * cols)];
                                                    topRight = arrPtr[index + 1 + (0 * cols)];
                                                    bottomLeft = arrPtr[index + (0 * cols) + (1 * colBy)];
                                                    bottomRight = arrPtr[index + 1 + (0 * cols) + (1 * colBy)];
                                                    f1 = b0;
                                                    f2 = b1;
                                                }
                                                break;
                                            default:
                                                throw new Exception("Invalid axis " + axis);
                                        }
                                        {
                                            // Fractions in sixteenths become 0 to 0.9375. The
                                            // first lerp runs along f1 within each pair of
                                            // samples, and the second runs between the pairs along
                                            // f2.
                                            f1 *= 0.0625f;
                                            f2 *= 0.0625f;
                                            var step1l = (topRight.X - topLeft.X) * f1 + topLeft.X;
                                            var step1m = (topRight.Y - topLeft.Y) * f1 + topLeft.Y;
                                            var step1n = (topRight.Z - topLeft.Z) * f1 + topLeft.Z;
                                            var step1r = (bottomRight.X - bottomLeft.X) * f1 + bottomLeft.X;
                                            var step1s = (bottomRight.Y - bottomLeft.Y) * f1 + bottomLeft.Y;
                                            var step1t = (bottomRight.Z - bottomLeft.Z) * f1 + bottomLeft.Z;

                                            var step2l = ((step1r - step1l) * f2) + step1l;
                                            var step2m = ((step1s - step1m) * f2) + step1m;
                                            var step2n = ((step1t - step1n) * f2) + step1n;

                                            // Each channel is scaled by 4095 and truncated to an
                                            // index into
                                            // ColorMath.PreLinearFloatToRootedColorByte; the top
                                            // byte of the old lighting value is kept.
                                            var toXAxis = step2l * 4095;
                                            var toYAxis = step2m * 4095;
                                            var toZAxis = step2n * 4095;

                                            var xAxis = (int)toXAxis;
                                            var yAxis = (int)toYAxis;
                                            var zAxis = (int)toZAxis;

                                            RootedColor lightColor;
                                            lightColor.PackedValue = colByte[xAxis] | ((uint)colByte[yAxis] << 8) | ((uint)colByte[zAxis] << 16) | (vertex.Lighting.PackedValue & 0xFF000000);

                                            verticesPtr[i].Lighting = lightColor;
                                        }

                                        // Only vertices with no emissive colour (low 24 bits zero)
                                        // get an interpolated emissive. The original top byte is
                                        // kept in packedPosition, which is reused here as a
                                        // temporary.
                                        var emissive = vertex.Emissive;
                                        if (hasEmissives && (emissive.PackedValue & 0x00FFFFFF) == 0)
                                        {
                                            packedPosition = emissive.PackedValue & 0xFF000000;
                                            switch (axis)
                                            {
                                                case Axis.WestIsLessX:
                                                    {
                                                        topLeft = earrPtr[index + 1 + (0 * cols) + (0 * colBy)];
                                                        topRight = earrPtr[index + 1 + (1 * cols) + (0 * colBy)];
                                                        bottomLeft = earrPtr[index + 1 + (0 * cols) + (1 * colBy)];
                                                        bottomRight = earrPtr[index + 1 + (1 * cols) + (1 * colBy)];
                                                    }
                                                    break;
                                                case Axis.EastIsMoreX:
                                                    {
                                                        topLeft = earrPtr[index + (0 * cols) + (0 * colBy)];
                                                        topRight = earrPtr[index + (1 * cols) + (0 * colBy)];
                                                        bottomLeft = earrPtr[index + (0 * cols) + (1 * colBy)];
                                                        bottomRight = earrPtr[index + (1 * cols) + (1 * colBy)];
                                                    }
                                                    break;
                                                case Axis.NorthIsLessY:
                                                    {
                                                        topLeft = earrPtr[index + (1 * colBy)];
                                                        topRight = earrPtr[index + 1 + (1 * colBy)];
                                                        bottomLeft = earrPtr[index + (1 * colBy) + (1 * cols)];
                                                        bottomRight = earrPtr[index + 1 + (1 * colBy) + (1 * cols)];
                                                    }
                                                    break;
                                                case Axis.SouthIsMoreY:
                                                    {
                                                        topLeft = earrPtr[index + (0 * colBy)];
                                                        topRight = earrPtr[index + 1 + (0 * colBy)];
                                                        bottomLeft = earrPtr[index + (0 * colBy) + (1 * cols)];
                                                        bottomRight = earrPtr[index + 1 + (0 * colBy) + (1 * cols)];
                                                    }
                                                    break;
                                                case Axis.DownIsLessZ:
                                                    {
                                                        topLeft = earrPtr[index + (1 * cols)];
                                                        topRight = earrPtr[index + 1 + (1 * cols)];
                                                        bottomLeft = earrPtr[index + (1 * cols) + (1 * colBy)];
                                                        bottomRight = earrPtr[index + 1 + (1 * cols) + (1 * colBy)];
                                                    }
                                                    break;
                                                case Axis.UpIsMoreZ:
                                                    {
                                                        topLeft = earrPtr[index + (0 * cols)];
                                                        topRight = earrPtr[index + 1 + (0 * cols)];
                                                        bottomLeft = earrPtr[index + (0 * cols) + (1 * colBy)];
                                                        bottomRight = earrPtr[index + 1 + (0 * cols) + (1 * colBy)];
                                                    }
                                                    break;
                                                default:
                                                    throw new Exception("Invalid axis :" + axis);
                                            }
                                            // Uses the same f1 and f2 as the lighting pass,
                                            // already scaled to sixteenths.
                                            var step1l = (topRight.X - topLeft.X) * f1 + topLeft.X;
                                            var step1m = (topRight.Y - topLeft.Y) * f1 + topLeft.Y;
                                            var step1n = (topRight.Z - topLeft.Z) * f1 + topLeft.Z;
                                            var step1r = (bottomRight.X - bottomLeft.X) * f1 + bottomLeft.X;
                                            var step1s = (bottomRight.Y - bottomLeft.Y) * f1 + bottomLeft.Y;
                                            var step1t = (bottomRight.Z - bottomLeft.Z) * f1 + bottomLeft.Z;

                                            var step2l = ((step1r - step1l) * f2) + step1l;
                                            var step2m = ((step1s - step1m) * f2) + step1m;
                                            var step2n = ((step1t - step1n) * f2) + step1n;

                                            var toXAxis = step2l * 4095;
                                            var toYAxis = step2m * 4095;
                                            var toZAxis = step2n * 4095;

                                            var xAxis = (int)toXAxis;
                                            var yAxis = (int)toYAxis;
                                            var zAxis = (int)toZAxis;

                                            RootedColor lightColor;
                                            lightColor.PackedValue = colByte[xAxis] | ((uint)colByte[yAxis] << 8) | ((uint)colByte[zAxis] << 16) | packedPosition;

                                            verticesPtr[i].Emissive = lightColor;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Buffers go back to their allocators; earr exists only when emissives were found.
            Allocator.Vector3F_4913Allocator.Release(ref arr);
            if (hasEmissives)
            {
                Allocator.Vector3F_4913Allocator.Release(ref earr);
            }
            Allocator.RootedColor4913Allocator.Release(ref emis);
            Allocator.RootedColor4913Allocator.Release(ref emit);
        }

        /// <summary>
        /// Voxel build for scale 5. Instead of corners it emits faces between neighbouring tiles,
        /// substitutes compound tile cores, optionally minimises faces, and publishes a scale-5
        /// pending mesh. Neighbour chunks are released right after the facade setup, so no lock is
        /// held during the build.
        /// </summary>
        private void BuildVoxelLevel(int faceFilter, ChunkBuilderState state)
        {
            var facade = state.Facade;
            var taken = false;
            this.SpinLock.Enter(ref taken);
            facade.Setup(this._neighbourChunks);

            var position = this._neighbourChunks[13].V.Key;
            this._tag = this._neighbourChunks[13].V.Tag;
            this._bump = this._neighbourChunks[13].V.Bump;
            // Tags are recorded before release so that BuildVertices can detect later neighbour
            // changes.
            for (var i = 0; i < this._neighbourChunks.Length; i++)
            {
                this._neighbourTags[i] = this._neighbourChunks[i].V.Tag;
                Chunk.Release(ref this._neighbourChunks[i].V, CT.RenderChunkNeighbour);
            }

            this.SpinLock.Exit();

            var strip = Allocator.TileStripAllocator.AllocateDirty();
            var readDimensions = new Vector3I(9, 2, 2);
            var builder = state.Builder;
            var transform = Matrix4F.CreateTranslation(Vector3F.Zero);
            var c0 = position.Vector3I();

            for (var y = 7; y >= 0; y--)
            {
                // Voxel geometry sits 8 units lower on each axis than the cornered grid; for
                // example, y = 7 gives 144 - 8 = 136.
                transform.M42 = ((y * 16) + _contentOffset.Y) - 8;
                for (var z = 0; z < 8; z++)
                {
                    var ppos = c0;
                    ppos.Y += y;
                    ppos.Z += z;
                    facade.ReadRegion(ppos, readDimensions, strip);

                    // One pass over the strip finds whether it is all open, all solid, and whether
                    // any tile is a compound filler.
                    bool open = true, solid = true, cfill = false;
                    foreach (var t in strip)
                    {
                        if (open && !t.Configuration.Open)
                        {
                            open = false;
                        }

                        if (solid && !t.Configuration.Solid)
                        {
                            solid = false;
                        }

                        if (!cfill && t.Configuration.CompoundFiller)
                        {
                            cfill = true;
                        }
                    }

                    if (open || solid)
                    {
                        continue;
                    }

                    // Each filler tile is replaced by the tile read at its compound core, so faces
                    // are built from the core tile. The index uses the same x + 9·z + 18·y layout
                    // as the strip.
                    if (cfill)
                    {
                        for (var sy = 0; sy < readDimensions.Y; sy++)
                        {
                            for (var sz = 0; sz < readDimensions.Z; sz++)
                            {
                                for (var sx = 0; sx < readDimensions.X; sx++)
                                {
                                    var i = sx + (sz * readDimensions.X) + (sy * readDimensions.X * readDimensions.Z);
                                    if (!strip[i].Configuration.CompoundFiller)
                                    {
                                        continue;
                                    }
                                    Vector3I compoundCore = c0;
                                    compoundCore.X += sx;
                                    compoundCore.Y += sy + y;
                                    compoundCore.Z += sz + z;
                                    // A filler whose core is not found, or whose core tile cannot
                                    // be read, stays as it is.
                                    if (!facade.FindCompoundTileCore(compoundCore, out compoundCore))
                                    {
                                        continue;
                                    }
                                    Tile placeHolder;
                                    if (facade.ReadTile(compoundCore, out placeHolder))
                                    {
                                        strip[i] = placeHolder;
                                    }
                                }
                            }
                        }
                    }

                    transform.M43 = ((z * 16) + _contentOffset.Z) - 8;

                    //now inside the strip
                    for (var x = 0; x < 8; x++)
                    {
                        transform.M41 = ((x * 16) + _contentOffset.X) - 8;

                        // With _exludeObjects set (as GeneratePrimitiveVoxelLevel does), only
                        // solid faces are built. Each call gets the tile and its +x, +z and +y
                        // neighbours.
                        if (this._exludeObjects)
                        {
                            FaceBuilder.BuildSolidFace(strip[x + 0], strip[x + 1], strip[x + 0 + 9], strip[x + 18 + 0], builder, ref transform, 0.0f, null);
                        }
                        else
                        {
                            FaceBuilder.BuildFace(strip[x + 0], strip[x + 1], strip[x + 0 + 9], strip[x + 18 + 0], builder, ref transform, 0.0f, null);
                        }
                    }
                }
            }

            Allocator.TileStripAllocator.Release(ref strip);

            var result = builder.ToDrawable(true);

            RelightChunkVertexDrawable(result, facade, position);

            // Minimising returns a new drawable, and the unminimised one is released.
            if (this._minimizeFaces)
            {
                var r2 = VertexDrawableMinifier.MinimizeFaces(result, Constants.MinifierSearchHorizon, 0.008f);
                VertexDrawable.Release(ref result);
                result = r2;
            }

            // Unlike cornered meshes, voxel meshes always skip the dynamic part.
            result.SkipDynamic = true;
            result.MoveToGpu = true;
            taken = false;
            this.SpinLock.Enter(ref taken);

            if (this._pendingVertices != null)
            {
                this._mainThreadDrawableDisposes.Add(this._pendingVertices);
            }

            this._pendingVertices = result;
            this._pendingVerticesReadyToRender = false;
            if (this._crossFadeState == CrossFadeState.Done)
            {
                this._crossFadeState = CrossFadeState.Before;
            }
            this.NeedsPreparation = true;
            this.Empty = this._pendingVertices.VerticesCount == 0;
            // Records scale 5, matching the clamp in DetermineScale, so a target of 5 counts as
            // met.
            this._pendingScale = 5;
            this._pendingFaceFilter = faceFilter;

            this.SpinLock.Exit();

            facade.Clear();
        }

        /// <summary>
        /// Locked, Lock and Unlock each read or adjust _locked under SpinLock.
        /// </summary>
        public bool Locked()
        {
            var taken = false;
            this.SpinLock.Enter(ref taken);
            var locked = this._locked > 0;
            this.SpinLock.Exit();
            return locked;
        }

        public void Lock()
        {
            var taken = false;
            this.SpinLock.Enter(ref taken);
            this._locked += 1;
            this.SpinLock.Exit();
        }

        /// <summary>
        /// Each Lock call, and each true result from NeedsBuildingAndUnlockedAndTryLock, needs one
        /// matching Unlock.
        /// </summary>
        public void Unlock()
        {
            var taken = false;
            this.SpinLock.Enter(ref taken);
            this._locked -= 1;
            this.SpinLock.Exit();
        }

        /// <summary>
        /// Recomputes the scale from renderOrigin instead of using _targetScale. Returns true only
        /// when that scale and the pending scale are both 0 and the rendering mesh is ready to
        /// draw.
        /// </summary>
        public bool IsBeingRenderedAtTopLevel(Vector3D renderOrigin)
        {
            var taken = false;
            this.SpinLock.Enter(ref taken);
            var scale = this.DetermineScale(renderOrigin);
            var result = scale == 0 && this._pendingScale == 0 && this._renderingVertices != null && this._renderingVerticesReadyToRender;
            this.SpinLock.Exit();
            return result;
        }

        /// <summary>
        /// Releases both meshes immediately rather than through the queue, then resets the build
        /// and fade state. The zeroed tag and bump make NeedsBuilding true unless the chunk's Tag
        /// and Bump are also zero.
        /// </summary>
        public void Cleanup()
        {
            var taken = false;
            this.SpinLock.Enter(ref taken);
            if (this._pendingVertices != null)
            {
                VertexDrawable.Release(ref this._pendingVertices);
            }
            if (this._renderingVertices != null)
            {
                VertexDrawable.Release(ref this._renderingVertices);
            }
            this._pendingVerticesReadyToRender = false;
            this._renderingVerticesReadyToRender = false;
            this.NeedsPreparation = true;
            this.Empty = true;
            this._pendingScale = 0;
            this._pendingFaceFilter = 0;
            this._fadeInEpoch = Timestep.Null;
            this._fadeInState = FadeInState.Before;
            this._crossFadeEpoch = Timestep.Null;
            this._crossFadeState = CrossFadeState.Before;
            this._tag = 0;
            this._bump = 0;
            this.SpinLock.Exit();
        }

        /// <summary>
        /// Cleanup runs first, so the old key's meshes are gone before the chunk takes the new key.
        /// </summary>
        public void Reset(ChunkKey key)
        {
            this.Cleanup();
            this.Key = key;
            this.KeyPosition = this.Key.Vector3I();
        }

        /// <summary>
        /// Reads its fields without SpinLock. Returns true when the chunk is locked, has no Chunk,
        /// has an unmet scale, face filter or tag target, or when the chunk's Bump has moved since
        /// the last build.
        /// </summary>
        public bool Pending()
        {
            return !(this._locked == 0 && this.Chunk != null && (this._targetScale == this._pendingScale && (this._targetFaceFilter & this._pendingFaceFilter) == this._targetFaceFilter && this._tag == this.Chunk.Tag)) || this._bump != this.Chunk.Bump;
        }

        /// <summary>
        /// Uses the same test as BuildVertices but without the neighbour-tag check, so a Bump
        /// change alone counts as needing a build here.
        /// </summary>
        public bool NeedsBuilding()
        {
            var taken = false;
            this.SpinLock.Enter(ref taken);
            var needsBuilding = (this._tag != this.Chunk.Tag || this._bump != this.Chunk.Bump || this._targetScale != this._pendingScale) || (this._targetFaceFilter & this._pendingFaceFilter) != this._targetFaceFilter;
            this.SpinLock.Exit();
            return needsBuilding;
        }

        /// <summary>
        /// Makes a cheap unlocked check first, then tries the lock with timeout 0 and repeats the
        /// check under it. On a true result the caller holds one lock count and must call Unlock.
        /// Returns false if the lock is busy.
        /// </summary>
        public bool NeedsBuildingAndUnlockedAndTryLock()
        {
            if (this._locked == 0 && this.Chunk != null && (!(this._targetScale == this._pendingScale && (this._targetFaceFilter & this._pendingFaceFilter) == this._targetFaceFilter && this._tag == this.Chunk.Tag) || this._bump != this.Chunk.Bump))
            {
                var taken = false;
                this.SpinLock.TryEnter(0, ref taken);
                if (!taken)
                {
                    return false;
                }
                if (this._locked == 0 && this.Chunk != null && ((this._tag != this.Chunk.Tag || this._bump != this.Chunk.Bump || this._targetScale != this._pendingScale) || (this._targetFaceFilter & this._pendingFaceFilter) != this._targetFaceFilter))
                {
                    this._locked += 1;
                    this.SpinLock.Exit();
                    return true;
                }
                this.SpinLock.Exit();
            }
            return false;
        }

        /// <summary>
        /// Takes the neighbour array without SpinLock and leaves null behind, which
        /// GeneratePrimitiveVoxelLevel requires.
        /// </summary>
        public ChunkHolder[] GrabNeighbourChunksArray()
        {
            var holders = this._neighbourChunks;
            this._neighbourChunks = null;
            return holders;
        }

        /// <summary>
        /// Builds a scale-5 mesh of solid faces for chunk with every face kept (filter 63) and
        /// hands it to the caller instead of leaving it pending. The held chunk is swapped for the
        /// new one, acquired under CT.RenderChunk. The method takes ownership of neighbourChunks,
        /// whose chunks the build releases.
        /// </summary>
        public VertexDrawable GeneratePrimitiveVoxelLevel(Chunk chunk, ChunkHolder[] neighbourChunks, ChunkBuilderState state)
        {
            if (Chunk != null)
            {
                Chunk.Release(ref this.Chunk, CT.RenderChunk);
            }
            this.Chunk = chunk;
            Chunk.Acquire(CT.RenderChunk);
            this._minimizeFaces = true;
            if (this._neighbourChunks != null)
            {
                throw new Exception("_neighbourChunks is not null");
            }
            this._neighbourChunks = neighbourChunks;
            // The flag stays set, so any later voxel build of this instance also excludes objects.
            this._exludeObjects = true;
            this.BuildVoxelLevel(63, state);
            var count = this._pendingVertices.VerticesCount;
            if (count != 0)
            {
                unsafe
                {
                    fixed (VoxelVertex* verticesPtr = &this._pendingVertices.Vertices[this._pendingVertices.VerticesOffset])
                    {

                        for (var i = 0; i < count; i++)
                        {
                            var packedPosition = verticesPtr[i].Position.PackedValue;

                            // Keeps the top byte, keeps only the cell nibble of each lower byte,
                            // shifts the nibbles down, and subtracts PrimitiveTileOffsetMask as
                            // one 32-bit value. For example, 0x00504080 masks to 0x00504080,
                            // shifts to 0x00050408, and minus 0x030103 gives 0x00020305.
                            verticesPtr[i].Position.PackedValue = (packedPosition & 0xFF000000) | (((packedPosition & 0x00F0F0F0) >> 4) - this.PrimitiveTileOffsetMask);
                        }
                    }
                }
            }
            // Pending is cleared, so RenderPrepare neither promotes nor releases the returned
            // drawable.
            var rendered = this._pendingVertices;
            this._pendingVertices = null;
            this._pendingVerticesReadyToRender = false;
            return rendered;
        }

        /// <summary>
        /// Scratch buffers and builders reused across builds. The build methods write into these
        /// arrays, so one instance serves one build at a time.
        /// </summary>
        public class ChunkBuilderState
        {
            /// <summary>
            /// 36 holds the 9×2×2 strip, 8 holds one cell's corners, and the single-entry arrays
            /// take one cell's lighting read.
            /// </summary>
            public readonly Tile[] CornerTilesStrip = new Tile[36];
            public readonly Tile[] CornerTiles = new Tile[8];
            public readonly RootedColor[] EmisiveTileColors = new RootedColor[1];
            public readonly RootedColor[] EmissiveTileEmissives = new RootedColor[1];
            public readonly CornerBuilder CornerBuilder = GameContext.TileDatabase.CreateCornerBuilder();
            public readonly VertexDrawableBuilder Builder = new VertexDrawableBuilder();
            public readonly ChunkFacade Facade = new ChunkFacade();

            public ChunkBuilderState()
            {
                // Reserves space in the builder up front.
                this.Builder.PreAllocate(16384);
            }

            public void Clear()
            {
                this.Builder.Clear();
            }
        }

        /// <summary>
        /// Both fades move from Before to their running state, with the epoch stamped in
        /// RenderPrepare, and then to Done. A new build sends a Done cross-fade back to Before, and
        /// promotions reset it as well.
        /// </summary>
        private enum CrossFadeState
        {
            Before,
            CrossFade,
            Done
        }

        private enum FadeInState
        {
            Before,
            FadeIn,
            Done
        }
    }
}
