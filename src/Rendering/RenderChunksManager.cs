/*
 * Keeps a ring of render chunk slots around the camera's chunk and works out which slots each
 * frustum can see. UpdateRenderChunks works out the view radius. It rebuilds the ordered offset
 * list through BuildSortedViewRadiusOptions when that radius changes. It then calls RebuildCache,
 * which moves existing holders to their new slots when the center chunk moves and resets the rest
 * to new keys. After that it fetches the world chunks for every slot and binds them to their
 * render chunks. Options, OptionsChunkKey, OptionsKeyCoordinate, the three active arrays and
 * _sortedViewRadius all share one slot index. FrustumValidate fills the active arrays, and
 * RenderChunksInView hands them out.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.Trace;

namespace Dornenor.Rendering {
    public sealed class RenderChunksManager {
        /// <summary>
        /// Reused fetch request whose keys and active flags are refilled from OptionsChunkKey by
        /// InnerRebuildChunkFetchList, so its slot i always matches Options slot i.
        /// </summary>
        private readonly ChunkFetch _fetchCache = new ChunkFetch();
        /// <summary>
        /// Matrix of the last normal-mode frustum tested; together with _gameRenderOrigin it lets
        /// FrustumValidate skip work when neither changed.
        /// </summary>
        private BoundingFrustum _gameFrustumCache = new BoundingFrustum(Matrix.Identity);

        /// <summary>
        /// Render origin used in the last normal-mode validation, compared alongside the frustum
        /// matrix.
        /// </summary>
        private readonly Holder<Vector3D> _gameRenderOrigin = new Holder<Vector3D>();
        /// <summary>
        /// Per-slot visibility for normal mode, parallel to Options; reallocated only when the slot
        /// count changes.
        /// </summary>
        private bool[] _gameActive;

        /// <summary>
        /// Shadow-mode counterpart of _gameFrustumCache.
        /// </summary>
        private BoundingFrustum _shadowFrustumCache = new BoundingFrustum(Matrix.Identity);
        private readonly Holder<Vector3D> _shadowRenderOrigin = new Holder<Vector3D>();
        private bool[] _shadowActive;

        /// <summary>
        /// Inside-mode counterpart of _gameFrustumCache.
        /// </summary>
        private BoundingFrustum _insideFrustumCache = new BoundingFrustum(Matrix.Identity);
        private readonly Holder<Vector3D> _insideRenderOrigin = new Holder<Vector3D>();
        private bool[] _insideActive;

        /// <summary>
        /// Holders in slot order: slot i holds the render chunk for the offset _sortedViewRadius[i]
        /// from the current center key.
        /// </summary>
        internal Lyst<RenderChunkHolder> Options = new Lyst<RenderChunkHolder>();
        /// <summary>
        /// Chunk key of each slot, copied from the holders at the end of RebuildCache.
        /// </summary>
        internal Lyst<ChunkKey> OptionsChunkKey = new Lyst<ChunkKey>();
        /// <summary>
        /// Integer coordinate of each slot's key, the positions FrustumValidate tests against the
        /// planes.
        /// </summary>
        internal Lyst<Vector3I> OptionsKeyCoordinate = new Lyst<Vector3I>();

        /// <summary>
        /// Internal array of Options published by UpdateRenderChunks; loops use RenderChunksCount
        /// as their bound.
        /// </summary>
        public RenderChunkHolder[] RenderChunks;
        public int RenderChunksCount;

        /// <summary>
        /// Center key the current slot layout was built around; Invalid before the first rebuild
        /// and after Reset.
        /// </summary>
        private ChunkKey _cacheKey = ChunkKey.Invalid;
        /// <summary>
        /// Radii _sortedViewRadius was last built for, compared each update to detect a change.
        /// </summary>
        private int _currentHorizontalViewRadius;
        private int _currentVerticalViewRadius;

        /// <summary>
        /// Offsets from the center, in steps of 8 per axis, in the order slots are laid out.
        /// </summary>
        private Vector3I[] _sortedViewRadius;
        /// <summary>
        /// All -1 mapping shared by every rebuild that cannot keep any holder in place.
        /// </summary>
        private int[] _noMapping;
        /// <summary>
        /// Scratch map from shifted offset to slot index, cleared after each mapping is built.
        /// </summary>
        private Dictionary<Vector3I, int> _newIndexScrap;

        /// <summary>
        /// Second buffer of holders; RebuildCache fills it and then swaps it with Options, so after
        /// the swap it holds the emptied old slots.
        /// </summary>
        private Lyst<RenderChunkHolder> _spareOptions = new Lyst<RenderChunkHolder>();
        /// <summary>
        /// Holders evicted during reuse; must be empty before and after every RebuildCache.
        /// </summary>
        private readonly Lyst<RenderChunkHolder> _spareRenderChunkHolder = new Lyst<RenderChunkHolder>();

        /// <summary>
        /// Old-to-new slot mappings cached per center delta, since the offset list is fixed between
        /// full rebuilds; cleared whenever the slots are recreated.
        /// </summary>
        private readonly Dictionary<Vector3I, int[]> _sortedViewRadiusOffsetMappingDict = new Dictionary<Vector3I, int[]>(27);

        /// <summary>
        /// True only when a layout exists and is centered on the given key.
        /// </summary>
        private bool CacheMatch(ChunkKey center) {
            return Options.Count != 0 && _cacheKey == center;
        }


        /// <summary>
        /// Copies each slot key into the fetch request and marks every slot visible in all three
        /// modes. It resets each frustum cache to identity so the next FrustumValidate does not
        /// take its early return for a real frustum.
        /// </summary>
        private void InnerRebuildChunkFetchList() {
            _fetchCache.Clear();
            _fetchCache.PrepareScratch(Options.Count);
            _fetchCache.Count = Options.Count;

            if(_gameActive == null || !(_gameActive.Length == Options.Count)) {
                _gameActive = new bool[Options.Count];
            }

            _gameFrustumCache.Matrix = Matrix.Identity;

            if(_shadowActive == null || !(_shadowActive.Length == Options.Count)) {
                _shadowActive = new bool[Options.Count];
            }

            _shadowFrustumCache.Matrix = Matrix.Identity;

            if(_insideActive == null || !(_insideActive.Length == Options.Count)) {
                _insideActive = new bool[Options.Count];
            }

            _insideFrustumCache.Matrix = Matrix.Identity;

            var optionsCount = Options.Count;
            var optionsChunkKey = OptionsChunkKey.Internal;
            for(var i = 0; i < optionsCount; i++) {
                var key = optionsChunkKey[i];
                _fetchCache.Keys[i] = key;
                _fetchCache.Actives[i] = true;
                _gameActive[i] = true;
                _shadowActive[i] = true;
                _insideActive[i] = true;
            }
        }

        /// <summary>
        /// Sets active[i] for every slot, using the arrays of the chosen render mode. A slot stays
        /// visible only if its test point passes the near, bottom, top, left and right planes; the
        /// far plane takes no part. Repeated calls with the same matrix and origin return at once.
        /// </summary>
        public unsafe void FrustumValidate(BoundingFrustum frustum, Vector3D renderOrigin, RenderMode renderMode) {
            BoundingFrustum frustumCache;
            bool[] active;
            Holder<Vector3D> originHolder;

            if(renderMode == RenderMode.Shadow) {
                frustumCache = _shadowFrustumCache;
                active = _shadowActive;
                originHolder = _shadowRenderOrigin;
            } else if(renderMode == RenderMode.Inside) {
                frustumCache = _insideFrustumCache;
                active = _insideActive;
                originHolder = _insideRenderOrigin;
            } else {
                frustumCache = _gameFrustumCache;
                active = _gameActive;
                originHolder = _gameRenderOrigin;
            }

            // The cached matrix was set to identity by InnerRebuildChunkFetchList, so the first
            // call after a rebuild does not match here unless the frustum itself is identity with
            // the same origin.
            if(frustumCache.Matrix == frustum.Matrix && originHolder.Value == renderOrigin) {
                return;
            }

            // Cache is updated before the work, so a second call with the same inputs returns
            // early.
            frustumCache.Matrix = frustum.Matrix;
            originHolder.Value = renderOrigin;

            using(new TraceScope(TraceKeys.RenderChunksManager_FrustumValidate)) {
                var halfChunkWidth = 4d;

                // Test point for slot i is its key coordinate plus halfChunkWidth minus the render
                // origin on each axis.
                var originX = halfChunkWidth - renderOrigin.X;
                var originY = halfChunkWidth - renderOrigin.Y;
                var originZ = halfChunkWidth - renderOrigin.Z;

                // The offset is split into a truncated integer and a fraction. The large parts
                // then add up exactly in int before the fraction joins in float. Negative values
                // truncate toward zero: -3.25 gives -3 and -0.25, still summing right.
                var originXInt = (int) originX;
                var originYInt = (int) originY;
                var originZInt = (int) originZ;

                var originXFloat = (float) (originX - originXInt);
                var originYFloat = (float) (originY - originYInt);
                var originZFloat = (float) (originZ - originZInt);

                var renderChunksCount = Options.Count;
                var optionsCoordinate = OptionsKeyCoordinate.Internal;

                var n0 = frustum.Near.Normal.X;
                var n1 = frustum.Near.Normal.Y;
                var n2 = frustum.Near.Normal.Z;
                var n3 = frustum.Near.D;
                // Each threshold is 13.86 minus the plane's D, so the later test dot(normal,
                // point) <= threshold is the same as dot + D <= 13.86. For example, with D = 2 the
                // threshold is 11.86.
                var nd = 13.860000f - n3;

                var bo0 = frustum.Bottom.Normal.X;
                var bo1 = frustum.Bottom.Normal.Y;
                var bo2 = frustum.Bottom.Normal.Z;
                var bo3 = frustum.Bottom.D;
                var bod = 13.860000f - bo3;

                var to0 = frustum.Top.Normal.X;
                var to1 = frustum.Top.Normal.Y;
                var to2 = frustum.Top.Normal.Z;
                var to3 = frustum.Top.D;
                var tod = 13.860000f - to3;

                var le0 = frustum.Left.Normal.X;
                var le1 = frustum.Left.Normal.Y;
                var le2 = frustum.Left.Normal.Z;
                var le3 = frustum.Left.D;
                var led = 13.860000f - le3;

                var ri0 = frustum.Right.Normal.X;
                var ri1 = frustum.Right.Normal.Y;
                var ri2 = frustum.Right.Normal.Z;
                var ri3 = frustum.Right.D;
                var rid = 13.860000f - ri3;

                // When every threshold is non-negative, the normals are divided by their threshold
                // once, so each plane test compares against 1. A negative divisor would flip the
                // inequality, so that case keeps the direct comparison in the else branch.
                if(!(nd < 0) && !(bod < 0) && !(tod < 0) && !(led < 0) && !(rid < 0)) {
                    n0 = n0 / nd;
                    n1 = n1 / nd;
                    n2 = n2 / nd;
                    bo0 = bo0 / bod;
                    bo1 = bo1 / bod;
                    bo2 = bo2 / bod;
                    to0 = to0 / tod;
                    to1 = to1 / tod;
                    to2 = to2 / tod;
                    le0 = le0 / led;
                    le1 = le1 / led;
                    le2 = le2 / led;
                    ri0 = ri0 / rid;
                    ri1 = ri1 / rid;
                    ri2 = ri2 / rid;

                    fixed(bool* activeP = active) {
                        fixed(Vector3I* optionsCoordinateP = optionsCoordinate) {
                            for(var i = 0; i < renderChunksCount; i++) {
                                var xF = optionsCoordinateP[i].X + originXInt + originXFloat;
                                var yF = optionsCoordinateP[i].Y + originYInt + originYFloat;
                                var zF = optionsCoordinateP[i].Z + originZInt + originZFloat;

                                // Example: normal (0,0,-1) with threshold 11.86 becomes
                                // (0,0,-0.0843). A point with z = -5 gives 0.42, which is at most
                                // 1, so that plane passes; all five must pass for the slot to be
                                // active.
                                activeP[i] =
                                    (((((((n0 * xF) + (n1 * yF)) + (n2 * zF)) <= 1.0f) && (((bo0 * xF) + (bo1 * yF)) + (bo2 * zF)) <= 1.0f) && ((((to0 * xF) + (to1 * yF)) + (to2 * zF)) <= 1.0f)) &&
                                     ((((le0 * xF) + (le1 * yF)) + (le2 * zF)) <= 1.0f)) && ((((ri0 * xF) + (ri1 * yF)) + (ri2 * zF)) <= 1.0f);
                            }
                        }
                    }
                } else {
                    fixed(bool* activeP = active) {
                        fixed(Vector3I* optionsCoordinateP = optionsCoordinate) {
                            for(var i = 0; i < renderChunksCount; i++) {
                                var xF = optionsCoordinateP[i].X + originXInt + originXFloat;
                                var yF = optionsCoordinateP[i].Y + originYInt + originYFloat;
                                var zF = optionsCoordinateP[i].Z + originZInt + originZFloat;

                                activeP[i] =
                                    (((((((n0 * xF) + (n1 * yF)) + (n2 * zF)) <= nd) && (((bo0 * xF) + (bo1 * yF)) + (bo2 * zF)) <= bod) && ((((to0 * xF) + (to1 * yF)) + (to2 * zF)) <= tod)) &&
                                     ((((le0 * xF) + (le1 * yF)) + (le2 * zF)) <= led)) && ((((ri0 * xF) + (ri1 * yF)) + (ri2 * zF)) <= rid);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lays Options out around a new center, reusing holders whose chunk is still in range, and
        /// refreshes the key arrays and fetch list. Every holder is disposed and recreated when the
        /// slot count no longer matches the offset list.
        /// </summary>
        private void RebuildCache(ChunkKey center, Vector3D renderOrigin) {
            using(new TraceScope(TraceKeys.RenderChunksManager_RebuildCache)) {
                // Empty Options, or a count that differs from the offset list, means the slots
                // cannot be remapped and must be recreated.
                var rebuildCache = Options.Count == 0 || !(Options.Count == _sortedViewRadius.Length);
                int[] oldOrNewIndexMapping;


                var newCenterPosition = center.Vector3I();
                // Delta from the old center; on the first build _cacheKey is Invalid, but the
                // rebuildCache path ignores this delta.
                var offsetDelta = newCenterPosition - _cacheKey.Vector3I();

                var rebuildMapping = false;

                if(!rebuildCache && offsetDelta == Vector3I.Zero)
                    return;

                if(rebuildCache) {
                    // A dispose failure is logged and skipped so the remaining holders are still
                    // disposed.
                    foreach(var rc in Options) {
                        try {
                            rc.V.Dispose();
                        } catch(Exception e) {
                            Logger.LogException("Exception while disposing RenderChunk when rebuilding chunks cache", e);
                        }
                    }

                    Options.Clear();
                    Options.Prepare_internal(_sortedViewRadius.Length);

                    _spareOptions.Clear();
                    _spareOptions.Prepare_internal(_sortedViewRadius.Length);

                    // Fresh holders take the new slots; RebuildCache's reuse pass then moves each
                    // into the spare buffer, and the fill pass resets every one to its key.
                    for(var i = 0; i < _sortedViewRadius.Length; i++) {
                        Options[i] = new RenderChunkHolder(new RenderChunk());
                    }

                    rebuildMapping = true;

                    _noMapping = null;
                    _sortedViewRadiusOffsetMappingDict.Clear();
                }


                // Full rebuilds, and deltas caught by AbsAnyFactorGreaterEqualThan against 9, use
                // the all -1 mapping, which sends every old holder to the fill pass.
                if(offsetDelta.AbsAnyFactorGreaterEqualThan(new Vector3I(9)) || rebuildMapping) {
                    // can't find a mapping:
                    if(_noMapping == null) {
                        _noMapping = new int[Options.Count];
                        for(var i = 0; i < _noMapping.Length; i++) {
                            _noMapping[i] = -1;
                        }
                    }
                    oldOrNewIndexMapping = _noMapping;
                } else {
                    if(!_sortedViewRadiusOffsetMappingDict.TryGetValue(offsetDelta,out oldOrNewIndexMapping)) {
                        oldOrNewIndexMapping = new int[Options.Count];
                        _sortedViewRadiusOffsetMappingDict.Add(offsetDelta, oldOrNewIndexMapping);

                        var tempDictionary = _newIndexScrap;

                        // Indexes each new slot by offsetDelta plus its offset. Looking up old
                        // offset o then finds the new slot j whose offset is o minus delta.
                        // Example: with delta (8,0,0), old offset (8,0,0) maps to the new slot for
                        // (0,0,0). Old offsets with no match get -1.
                        for(var i = 0; i < _sortedViewRadius.Length; i++) {
                            var position = offsetDelta + _sortedViewRadius[i];
                            tempDictionary[position] = i;
                        }

                        for(var i = 0; i < _sortedViewRadius.Length; i++) {
                            var position = _sortedViewRadius[i];
                            int newIndex;
                            if(tempDictionary.TryGetValue(position, out newIndex)) {
                                oldOrNewIndexMapping[i] = newIndex;
                            } else {
                                oldOrNewIndexMapping[i] = -1;
                            }
                        }
                        tempDictionary.Clear();
                    }
                }

                // Center is committed before the move, so the key arrays built below belong to it.
                _cacheKey = center;
                var optionsCount = Options.Count;

                var options = Options.Internal;
                var newOptions = _spareOptions;
                var newOptionsInternal = newOptions.Internal;

                // Checks that the spare buffer, the mapping and the eviction list are sized and
                // emptied as the move below requires.
                if(!(newOptions.Count == optionsCount))
                    throw new Exception("newOptions count mismatch " + newOptions.Count + " " + optionsCount);

                if(!(oldOrNewIndexMapping.Length == optionsCount))
                    throw new Exception("oldToNewOffsetMapping length mismatch " + oldOrNewIndexMapping.Length + " " + optionsCount);

                if(_spareRenderChunkHolder.Count != 0)
                    throw new Exception("_spareRenderChunkHolder not empty :" + _spareRenderChunkHolder.Count);

                var reusedCount = 0;
                #region Chunk reuse

                // Each old holder either moves to its mapped slot and is rebound to the render
                // origin, or is evicted to the spare list. Its old slot is then cleared, so this
                // buffer is empty when it becomes _spareOptions.
                for(var i = 0; i < optionsCount; i++) {
                    if(options[i].V == null)
                        throw new Exception("No original entry found");

                    var oldOrNewIndex = oldOrNewIndexMapping[i];
                    if(oldOrNewIndex != -1) {
                        // Two old slots mapping to one new slot would lose a holder, so this is
                        // rejected.
                        if(newOptionsInternal[oldOrNewIndex].V != null)
                            throw new Exception("New entry not empty");

                        newOptionsInternal[oldOrNewIndex] = options[i];
                        newOptionsInternal[oldOrNewIndex].V.BindCameraCenter(renderOrigin);
                        reusedCount++;
                    } else
                        _spareRenderChunkHolder.Add(options[i]);

                    options[i].V = null;
                }

                // Every old holder must be accounted for exactly once, reused or evicted.
                if(!(_spareRenderChunkHolder.Count + reusedCount == optionsCount))
                    throw new Exception("Unbalanced counts " +  _spareRenderChunkHolder.Count + " " + reusedCount + " " + optionsCount);

                #endregion
                #region Fill gaps

                var spareCount = 0;
                // Each still-empty new slot takes an evicted holder and resets it to the key at
                // the new center plus that slot's offset. The number of empty slots equals the
                // number evicted, which the check below enforces.
                for(var i = 0; i < optionsCount; i++) {
                    if(newOptionsInternal[i].V == null) {
                        var position = newCenterPosition + _sortedViewRadius[i];
                        var key = new ChunkKey(position);

                        var renderChunk = _spareRenderChunkHolder.Pop().V;

                        renderChunk.Reset(key);
                        renderChunk.BindCameraCenter(renderOrigin);
                        newOptionsInternal[i].V = renderChunk;
                        spareCount++;
                    }
                }

                if(_spareRenderChunkHolder.Count != 0)
                    throw new Exception("Unbalanced _spareRenderChunkHolder count :" + _spareRenderChunkHolder.Count + " " + reusedCount + " " + optionsCount + " " + spareCount);
                #endregion

                // The two buffers swap, so the old slots, all now empty, become the spare buffer
                // for the next rebuild.
                _spareOptions = Options;
                Options = newOptions;

                OptionsKeyCoordinate.ClearDontZero();
                OptionsChunkKey.ClearDontZero();

                var internalOptions = Options.Internal;
                // Calculate render chunk positions since they are constant in this context
                OptionsKeyCoordinate.Prepare_internal(optionsCount);
                OptionsChunkKey.Prepare_internal(optionsCount);
                var paNeis = OptionsKeyCoordinate.Internal;
                var paRenderChunkPos = OptionsChunkKey.Internal;
                // Key and coordinate arrays are rebuilt in slot order for the fetch list and for
                // FrustumValidate.
                for(var i = 0; i < optionsCount; i++) {
                    var key = internalOptions[i].V.Key;
                    paRenderChunkPos[i] = key;
                    paNeis[i] = key.Vector3I();
                }


                // Also resets every active flag to true, so all slots count as visible until
                // FrustumValidate runs.
                InnerRebuildChunkFetchList();
            }
        }

        /// <summary>
        /// Per-frame entry: recenters or rebuilds the slots for the tripod's chunk, fetches every
        /// slot's world chunk, and binds changed chunks into their render chunks.
        /// </summary>
        public void UpdateRenderChunks(Universe universe, Vector3D tripodPosition) {
            var key = new ChunkKey(tripodPosition);

            // ReducedViewRange divides the base radii and IncreasedViewRange then divides the
            // result, each rounded up by Math.Ceiling. BuildSortedViewRadiusOptions and
            // NeedsFullRebuild repeat the same calculation and must stay in step with it.
            var verticalViewRadius = Constants.VerticalViewRadius;
            var horizontalViewRadius = Constants.HorizontalViewRadius;

            if(Constants.ReducedViewRange) {
                verticalViewRadius = (int)Math.Ceiling((Constants.VerticalViewRadius / Constants.DecreasedViewRangeRatio));
                horizontalViewRadius = (int)Math.Ceiling((Constants.HorizontalViewRadius / Constants.DecreasedViewRangeRatio));
            }

            if(Constants.IncreasedViewRange) {
                verticalViewRadius = (int)Math.Ceiling((verticalViewRadius / Constants.IncreasedViewRangeRatio));
                horizontalViewRadius = (int)Math.Ceiling((horizontalViewRadius / Constants.IncreasedViewRangeRatio));
            }

            {
                // A null offset list also counts as a change, so the first call and the first call
                // after Reset build the offsets before the cache.
                var vertRadiusChange = _sortedViewRadius == null || _currentVerticalViewRadius != verticalViewRadius;
                var horizRadiusChange = _currentHorizontalViewRadius != horizontalViewRadius;


                if(vertRadiusChange || horizRadiusChange) {
                    BuildSortedViewRadiusOptions();
                    RebuildCache(key, tripodPosition);
                } else if(!CacheMatch(key)) {
                    RebuildCache(key, tripodPosition);
                }
            }


            using(new TraceScope(TraceKeys.WorldRenderer_FetchRenderChunks_FetchChunks)) {
                _fetchCache.RequestWithKnownLifetime = true;
                // Fills _fetchCache.Chunks in the same slot order as the keys written by
                // InnerRebuildChunkFetchList.
                universe.World.FetchChunks(_fetchCache, TileAccessFlags.None, ChunkFetchKind.ChunkRenderer, EntityId.NullEntityId);
            }

            RenderChunksCount = Options.Count;
            RenderChunks = Options.Internal;

            using(new TraceScope(TraceKeys.WorldRenderer_FetchRenderChunks_FetchChunks_Bind)) {

                var localChunks = _fetchCache.Chunks;

                // A slot whose fetch returned null keeps its current chunk.
                for(var i = 0; i < RenderChunksCount; i++) {
                    var chunk = localChunks[i].V;
                    if(chunk != null) {
                        var renderChunk = RenderChunks[i].V;
                        if(renderChunk.Chunk != chunk) {
                            var locked = false;
                            // Zero timeout: if the render chunk is busy, this frame skips it. The
                            // chunk still differs next update, so binding is retried then.
                            renderChunk.SpinLock.TryEnter(0, ref locked);

                            if(locked) {
                                // The new chunk is acquired before the old one is released and
                                // before ReleaseChunks below drops the fetch's own hold.
                                chunk.Acquire(CT.RenderChunk);
                                if(renderChunk.Chunk != null)
                                    Chunk.Release(ref renderChunk.Chunk, CT.RenderChunk);

                                renderChunk.Chunk = chunk;

                                renderChunk.SpinLock.Exit();
                            }
                        }
                    }
                }

                _fetchCache.ReleaseChunks();

            }
        }

        /// <summary>
        /// Packs the sign of each axis into bits 1 for X, 2 for Y and 4 for Z, giving a sector from
        /// 0 to 7. Example: (-8,0,8) gives 1 and (-8,-8,-8) gives 7.
        /// </summary>
        private static int DirectionalSector(Vector3I v) {
            var sector = 0;
            if(v.X < 0) {
                sector |= 1;
            }
            if(v.Y < 0) {
                sector |= 2;
            }
            if(v.Z < 0) {
                sector |= 4;
            }
            return sector;
        }

        /// <summary>
        /// Builds the offset list for the current radii. It keeps every grid cell inside the
        /// ellipsoid of those radii and orders the cells by distance while alternating direction.
        /// It then records the radii and sizes the scratch map.
        /// </summary>
        private void BuildSortedViewRadiusOptions() {
            using(new TraceScope(TraceKeys.RenderChunksManager_BuildSortedViewRadiusOptions)) {
                var radius = new List<Vector3I>();

                var verticalViewRadius = Constants.VerticalViewRadius;
                var horizontalViewRadius = Constants.HorizontalViewRadius;

                if(Constants.ReducedViewRange) {
                    verticalViewRadius = (int)Math.Ceiling((Constants.VerticalViewRadius / Constants.DecreasedViewRangeRatio));
                    horizontalViewRadius = (int)Math.Ceiling((Constants.HorizontalViewRadius / Constants.DecreasedViewRangeRatio));
                }

                if(Constants.IncreasedViewRange) {
                    verticalViewRadius = (int)Math.Ceiling((verticalViewRadius / Constants.IncreasedViewRangeRatio));
                    horizontalViewRadius = (int)Math.Ceiling((horizontalViewRadius / Constants.IncreasedViewRangeRatio));
                }

                for(var y = -verticalViewRadius; y <= verticalViewRadius; ++y) {
                    for(var z = -horizontalViewRadius; z <= horizontalViewRadius; ++z) {
                        for(var x = -horizontalViewRadius; x <= horizontalViewRadius; ++x) {
                            // Each axis is normalized by its own radius, so a cell is kept when it
                            // lies inside the ellipsoid; cells on the boundary, at a distance of
                            // exactly 1, are kept.
                            var nx = (float)x / (float)horizontalViewRadius;
                            var ny = (float)y / (float)verticalViewRadius;
                            var nz = (float)z / (float)horizontalViewRadius;
                            var dist = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                            if(dist > 1.0) {
                                continue;
                            }
                            
                            radius.Add(new Vector3I(x * 8, y * 8, z * 8));
                        }
                    }
                }

                // Sorts nearest first; cells of equal length may come out in any order.
                radius.Sort((a, b) => a.LengthSquared().CompareTo(b.LengthSquared()));

                var indexed = new List<Vector3I>[8];
                for(var i = 0; i < indexed.Length; i++) {
                    indexed[i] = new List<Vector3I>();
                }
                // Each sector list keeps the distance order, and sector 0 receives the zero
                // offset.
                foreach(var v in radius) {
                    indexed[DirectionalSector(v)].Add(v);
                }
                radius.Clear();

                // Round-robin over the sectors: each pass takes the nearest remaining cell from
                // each sector in this order. Nearer cells therefore come first while directions
                // alternate. The loop ends once every sector is empty.
                var sectorOrder = new[] { 0, 3, 5, 6, 1, 2, 4, 7 };
                while(true) {
                    var added = false;
                    for(var i = 0; i < 8; i++) {
                        var index = sectorOrder[i];
                        if(indexed[index].Count > 0) {
                            added = true;
                            radius.Add(indexed[index][0]);
                            indexed[index].RemoveAt(0);
                        }
                    }

                    if(!added) {
                        break;
                    }
                }

                _sortedViewRadius = radius.ToArray(); 

                _currentVerticalViewRadius = verticalViewRadius;
                _currentHorizontalViewRadius = horizontalViewRadius;
                // Capacity matches the slot count, which is the most entries one mapping build
                // writes.
                _newIndexScrap = new Dictionary<Vector3I, int>(_sortedViewRadius.Length);
            }
        }

        /// <summary>
        /// Disposes every render chunk and clears the slots, the center and the offset list. The
        /// next UpdateRenderChunks therefore rebuilds everything from scratch; until then
        /// RenderChunksInView returns null.
        /// </summary>
        public void Reset() {
            _gameActive = null;
            _shadowActive = null;
            _insideActive = null;

            if(Options == null) {
                throw new NullReferenceException("Options");
            }

            // A dispose failure is logged so the remaining chunks are still disposed.
            foreach(var rc in Options) {
                try {
                    if(rc.V != null)
                        rc.V.Dispose();
                } catch(Exception ex) {
                    Logger.LogException(ex);
                }
            }

            Options.Clear();
            OptionsKeyCoordinate.Clear();
            
            RenderChunks = null;
            RenderChunksCount = 0;
            _cacheKey = ChunkKey.Invalid;
            _sortedViewRadius = null;
     
            // Reset frustum
            _gameFrustumCache = new BoundingFrustum(Matrix.Identity);
            // New frustum caches start at identity, so the first FrustumValidate after a rebuild
            // runs its tests.
            _shadowFrustumCache = new BoundingFrustum(Matrix.Identity);
            _insideFrustumCache = new BoundingFrustum(Matrix.Identity);

            _spareOptions.Clear();
        }

        /// <summary>
        /// Returns the live active array for the mode, indexed by slot. Any mode other than Shadow,
        /// Inside or Normal throws.
        /// </summary>
        public bool[] RenderChunksInView(RenderMode renderMode) {
            if(renderMode == RenderMode.Shadow) return _shadowActive;
            if(renderMode == RenderMode.Inside) return _insideActive;
            if(renderMode == RenderMode.Normal) return _gameActive;

            throw new Exception("Invalid render mode: " + renderMode);
        }
        
        /// <summary>
        /// True when the next UpdateRenderChunks would rebuild the offset list, or would have
        /// RebuildCache recreate every holder. That happens when the offsets are missing, either
        /// radius differs, or the slot count no longer matches the offset list.
        /// </summary>
        public bool NeedsFullRebuild() {
            var verticalViewRadius = Constants.VerticalViewRadius;
            var horizontalViewRadius = Constants.HorizontalViewRadius;

            if(Constants.ReducedViewRange) {
                verticalViewRadius = (int)Math.Ceiling((Constants.VerticalViewRadius / Constants.DecreasedViewRangeRatio));
                horizontalViewRadius = (int)Math.Ceiling((Constants.HorizontalViewRadius / Constants.DecreasedViewRangeRatio));
            }

            if(Constants.IncreasedViewRange) {
                verticalViewRadius = (int)Math.Ceiling((verticalViewRadius / Constants.IncreasedViewRangeRatio));
                horizontalViewRadius = (int)Math.Ceiling((horizontalViewRadius / Constants.IncreasedViewRangeRatio));
            }

            var vertRadiusChange = _sortedViewRadius == null || _currentVerticalViewRadius != verticalViewRadius;
            var horizRadiusChange = _currentHorizontalViewRadius != horizontalViewRadius;

            if(vertRadiusChange || horizRadiusChange) {
                return true;
            }

            return !(Options.Count == _sortedViewRadius.Length);
        }
    }
}
