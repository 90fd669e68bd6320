/*
 * Reduces the face count of vertex drawables by greedily merging neighbouring quads into larger
 * rectangles. The input is first converted to quads with neighbour links: Un and Vn point to the
 * next quad along U and V, or are -1. Quads count as neighbours only when their colors fall within
 * a margin. The merge pass marks consumed quads Done and writes merged quads to a second array.
 * That array is then sorted and converted back into a drawable, and the allocator scratch arrays
 * are released along the way. PartedQuadList gathers quads into pooled chunks and joins them into
 * one array on demand.
 */
using System;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Draw {

    public sealed partial class VertexDrawableMinifier {

        /// <summary>
        /// Uses the project-wide search horizon and a color margin of 0.005 for deciding which
        /// neighbouring faces may merge.
        /// </summary>
        public static VertexDrawable MinimizeFaces(VertexDrawable input) {
            return MinimizeFaces(input, Constants.MinifierSearchHorizon, 0.005f);
        }

        public static CompactVertexDrawable MinimizeFaces(CompactVertexDrawable input) {
            return MinimizeFaces(input, Constants.MinifierSearchHorizon, 0.005f);
        }

        /// <summary>
        /// Empty input returns the shared null drawable without allocating. Otherwise the steps
        /// are: link neighbours, merge, release the input quads, sort the merged faces, and build
        /// the output from them.
        /// </summary>
        public static VertexDrawable MinimizeFaces(VertexDrawable input, int horizon, float colorMargin) {

            if (input.VerticesCount == 0) {
                return DefaultDrawableAllocator.NullVertexDrawable;
            }

            // Four vertices make one face. The merged array gets the same size because merging can
            // only reduce the count.
            var facesCount = input.VerticesCount / 4;
            var quads = Allocator.QuadAllocator.AllocateDirty(facesCount);
            QuadConverter.ConvertToQuadsDeterminNeighbours(input, colorMargin, quads);

            var completed = Allocator.QuadAllocator.AllocateDirty(facesCount);
            int completedCount;
            MinimizeFaces(quads, facesCount, horizon, completed, out completedCount);

            Allocator.QuadAllocator.Release(ref quads);

            SortFaces(completed, completedCount);

            var result = QuadConverter.ConvertFromQuads(completed, completedCount);

            Allocator.QuadAllocator.Release(ref completed);
            return result;
        }

        public static CompactVertexDrawable MinimizeFaces(CompactVertexDrawable input, int horizon, float colorMargin) {

            if (input.VerticesCount == 0) {
                return DefaultDrawableAllocator.NullCompactVertexDrawable;
            }

            var facesCount = input.VerticesCount / 4;
            var quads = Allocator.QuadAllocator.AllocateDirty(facesCount);
            QuadConverter.ConvertToQuadsDeterminNeighbours(input, colorMargin, quads);

            var completed = Allocator.QuadAllocator.AllocateDirty(facesCount);
            int completedCount;
            MinimizeFaces(quads, facesCount, horizon, completed, out completedCount);

            Allocator.QuadAllocator.Release(ref quads);

            SortFaces(completed, completedCount);

            var result = QuadConverter.CompactConvertFromQuads(completed, completedCount);

            Allocator.QuadAllocator.Release(ref completed);
            return result;
        }

        /// <summary>
        /// Takes bestV rows starting at root. In each row it follows Un links, merging quads until
        /// the row is bestUSize wide, and marks every visited quad Done. Finished rows are merged
        /// on top of each other, and the next row starts from the root column's Vn neighbour.
        /// Exactly one quad is appended to the completed array.
        /// </summary>
        private static unsafe void ApplyMerge(int root, int bestUSize, int bestV, Quad* quadsInternalp, Quad* completedArray, ref int completedCount) {
            var rootPos = root;
            Quad quad = quadsInternalp[root];
            for (var v = 0; v < bestV; v++) {
                var pos = rootPos;
                var cur = quadsInternalp[pos];
                quadsInternalp[pos].Done = true;
                while (cur.USize < bestUSize) {
                    pos = quadsInternalp[pos].Un;
                    quadsInternalp[pos].Done = true;
                    cur = cur.Merge(quadsInternalp[pos]);
                }
                if (v == 0) {
                    quad = cur;
                } else {
                    quad = quad.Merge(cur);
                }
                rootPos = quadsInternalp[rootPos].Vn;
            }
            completedArray[completedCount++] = quad;
        }

        /// <summary>
        /// Runs repeated passes over all quads. Each pass looks at every quad that is not yet Done
        /// and has a neighbour, and finds the largest rectangle that can start there. Any rectangle
        /// bigger than the current threshold is merged at once. If no merge happened in the pass,
        /// the single best rectangle over area 1 is merged. The threshold then shrinks, and the
        /// passes stop after one pass at 1.
        /// </summary>
        private static unsafe void MinimizeFaces(Quad[] quadsInternal, int quadsCount, int horizon, Quad[] completedArray, out int completedCountOut) {
            var completedCount = 0;
            fixed (Quad* quadsInternalp = quadsInternal) {
                fixed (Quad* completedArrayp = completedArray) {
                    var uSizeArrayCount = horizon + 1;
                    var seenUSize = Allocator.BoolAllocator.AllocateDirty(uSizeArrayCount);

                    // Area threshold for an immediate merge. It starts at 4096 and is multiplied
                    // by 0.96 after each pass, so large merges are taken in early passes and
                    // smaller ones later.
                    var improveCost = 4096;
                    while (true) {

                        var bestStart = -1;
                        var bestArea = -1;
                        var bestUSize = -1;
                        var bestVSize = -1;
                        var retry = false;

                        for (var start = 0; start < quadsCount; start++) {

                            var quad = quadsInternalp + start;

                            if ((*quad).Done) {
                                continue;
                            }

                            // A quad with no neighbour in either direction cannot grow, so it is
                            // left for the final copy.
                            if ((*quad).Un == -1 && (*quad).Vn == -1) {
                                continue;
                            }

                            // seenUSize[w] is true while w is a width at which every row scanned
                            // so far has a quad boundary; such widths can close a rectangle
                            // cleanly.
                            Array.Clear(seenUSize, 0, uSizeArrayCount);

                            // Optimistic height: the summed VSize along the Vn chain, stopping at
                            // the horizon or at a quad that is already Done.
                            var cVSum = 0;
                            var cVCount = start;
                            while (cVCount != -1 && cVSum < horizon) {
                                if (quadsInternalp[cVCount].Done)
                                    break;
                                cVSum += quadsInternalp[cVCount].VSize;
                                cVCount = quadsInternalp[cVCount].Vn;
                            }

                            var uSum = 0;
                            var vCount = start;
                            var vRows = 0;
                            var vCurrentBestArea = 0;
                            var vCurrentBestUSize = 0;
                            var vCurrentBestVSize = 0;

                            // Walks rows down the Vn chain from start. uSum is the running height
                            // of the rows taken, despite its name, and vRows is the number of
                            // rows.
                            while (vCount != -1 && uSum < horizon) {

                                if (quadsInternalp[vCount].Done)
                                    break;

                                // track current size
                                uSum += quadsInternalp[vCount].VSize;
                                vRows++;

                                var w = vCount;
                                var uCount = 0;

                                // The first row marks every width where one of its quads ends, and
                                // its full width becomes the initial best.
                                if (vRows == 1) {
                                    while (w != -1 && uCount < horizon) {
                                        if (quadsInternalp[w].Done)
                                            break;
                                        uCount += quadsInternalp[w].USize;
                                        seenUSize[uCount] = true;
                                        w = quadsInternalp[w].Un;
                                    }
                                    // If even full width times full optimistic height is below
                                    // both the threshold and the best area found so far in this
                                    // pass, this start is abandoned.
                                    var vCurrentOptimisticArea = uCount * cVSum;
                                    if (vCurrentOptimisticArea < improveCost && vCurrentOptimisticArea < bestArea)
                                        break;
                                    vCurrentBestUSize = uCount;
                                    vCurrentBestVSize = vRows;
                                    vCurrentBestArea = vCurrentBestUSize * uSum;
                                } else {
                                    // Clears the widths that fall inside a quad of this row, so
                                    // only boundaries shared by all rows survive. Example: the
                                    // first row has USize 2 and 3 and marks 2 and 5. A second row
                                    // with 1 and 4 clears 2 through 4 and leaves only 5.
                                    var lastUCount = 0;
                                    while (w != -1 && uCount < horizon) {
                                        if (quadsInternalp[w].Done)
                                            break;

                                        uCount += quadsInternalp[w].USize;
                                        var zeroSize = uCount - lastUCount - 1;
                                        if (zeroSize > 0) {
                                            Array.Clear(seenUSize, lastUCount + 1, zeroSize);
                                        }
                                        lastUCount = uCount;

                                        w = quadsInternalp[w].Un;
                                    }
                                    // Everything past this row's extent is cleared, because a
                                    // rectangle cannot be wider than its narrowest row.
                                    uCount++;
                                    if (uCount < uSizeArrayCount) {
                                        Array.Clear(seenUSize, uCount, uSizeArrayCount - uCount);
                                    }
                                    var bestUCount = 0;
                                    // The widest surviving boundary no wider than the current best
                                    // width; it is 0 when none survives.
                                    for (var v = vCurrentBestUSize; v >= 0; v--) {
                                        if (seenUSize[v]) {
                                            bestUCount = v;
                                            break;
                                        }
                                    }

                                    // Once the widest shared width times the optimistic height
                                    // falls below the area already found, adding more rows cannot
                                    // help, so the row scan stops.
                                    var vCurrentOptimisticArea = bestUCount * cVSum;
                                    if (vCurrentOptimisticArea < vCurrentBestArea)
                                        break;

                                    var vTotalArea = bestUCount * uSum;
                                    if (vTotalArea > vCurrentBestArea) {
                                        vCurrentBestUSize = bestUCount;
                                        vCurrentBestVSize = vRows;
                                        vCurrentBestArea = vTotalArea;
                                    }
                                }
                                vCount = quadsInternalp[vCount].Vn;
                            }

                            // Bigger than the threshold means merge now, and setting retry
                            // suppresses the fallback merge for this pass.
                            if (vCurrentBestArea > improveCost) {
                                ApplyMerge(start, vCurrentBestUSize, vCurrentBestVSize, quadsInternalp, completedArrayp, ref completedCount);
                                retry = true;
                            } else if (vCurrentBestArea > bestArea) {
                                bestStart = start;
                                bestArea = vCurrentBestArea;
                                bestUSize = vCurrentBestUSize;
                                bestVSize = vCurrentBestVSize;
                            }
                        }

                        // Fallback for a pass with no immediate merge: merge the single best
                        // candidate, but only when it covers more than one unit of area.
                        if (!retry && bestArea > 1) {
                            ApplyMerge(bestStart, bestUSize, bestVSize, quadsInternalp, completedArrayp, ref completedCount);
                        }

                        // The threshold is clamped to 1 after shrinking, so one last pass runs at
                        // 1 before the loop exits.
                        if (improveCost > 1) {
                            improveCost = (int)(improveCost * 0.96);
                            if (improveCost < 1)
                                improveCost = 1;
                        } else {
                            break;
                        }
                    }
                    Allocator.BoolAllocator.Release(ref seenUSize);

                    // Quads that were never merged are copied through unchanged, after the merged
                    // ones.
                    for (var j = 0; j < quadsCount; j++) {
                        var quad = quadsInternalp[j];
                        if (!quad.Done)
                            completedArrayp[completedCount++] = quad;
                    }
                    completedCountOut = completedCount;
                }
            }
        }

        /// <summary>
        /// Counts vertices recursively through Drawables collections. Any type other than
        /// VertexDrawable or Drawables throws.
        /// </summary>
        public static int Count(Drawable input) {
            var d1 = input as VertexDrawable;
            if (d1 != null)
                return d1.VerticesCount;
            var d2 = input as Drawables;
            if (d2 != null) {
                var sum = 0;
                foreach (var drawable in d2.Values) {
                    sum += Count(drawable);
                }
                return sum;
            }
            throw new Exception();
        }

        /// <summary>
        /// Runs SortFaces once on 16 default quads and discards the result.
        /// </summary>
        public static void ClrBugCreateArraySortHelperWorkaround() {
            var test = new Quad[16];
            SortFaces(test, test.Length);
        }

    }

    /// <summary>
    /// Accumulates quads into pooled chunks whose requested size doubles up to 8192. ToQuads then
    /// joins the chunks into one array, and ownership of that array passes to the caller.
    /// </summary>
    public class PartedQuadList {

        private Quad[] _tail;
        private int _tailLength;
        private int _tailPosition;
        private int _sizeHint;

        private Lyst<Quad[]> _parts = new Lyst<Quad[]>();
        private const int MaxPartSize = 1024 * 8;

        /// <summary>
        /// A full tail moves into _parts and a new chunk of _sizeHint is requested. After
        /// Prepare(100) the first chunk requests 128, the 129th add requests 256, and later chunks
        /// keep doubling up to 8192.
        /// </summary>
        public void Add(Quad quad) {
            if (_tailLength == _tailPosition) {
                if (_tail != null)
                    _parts.Add(_tail);
                _tail = Allocator.QuadAllocator.AllocateDirty(_sizeHint);
                _tailLength = _tail.Length;
                _tailPosition = 0;
                _sizeHint = Math.Min(MaxPartSize, _sizeHint * 2);
            }
            _tail[_tailPosition++] = quad;
        }

        private void Clear() {
            if (_tail != null)
                Allocator.QuadAllocator.Release(ref _tail);

            foreach (var part in _parts) {
                var part1 = part;
                Allocator.QuadAllocator.Release(ref part1);
            }
            _parts.Clear();

            _tailPosition = 0;
            _tailLength = 0;
        }

        /// <summary>
        /// Must run before the first Add; it throws while a tail is held. The hint is clamped to
        /// the range 128 to 8192.
        /// </summary>
        internal void Prepare(int sizeHint) {
            if (_tail != null)
				throw new Exception();
            _sizeHint = Math.Min(MaxPartSize, Math.Max(128, sizeHint));
        }

        /// <summary>
        /// Hands the tail array itself to the caller when it is the only chunk. The caller must
        /// then use newFacesCount, because the array may be longer than the number of quads in it.
        /// With nothing added it returns null and 0.
        /// </summary>
        internal void ToQuads(ref Quad[] quads, out int newFacesCount) {

            if (_parts.Count == 0) {
                if (_tail == null) {
                    quads = null;
                    newFacesCount = 0;
                    _tailPosition = 0;
                    _tailLength = 0;
					return;
                }
                quads = _tail;
                newFacesCount = _tailPosition;
                _tail = null;
                _tailPosition = 0;
                _tailLength = 0;
                return;
            }

            // Full parts are summed by their whole Length, which is correct because a chunk moves
            // into _parts only once it is full; only the tail is partial.
            var size = 0;
            foreach (var part in _parts)
                size += part.Length;
            size += _tailPosition;
            newFacesCount = size;

            quads = Allocator.QuadAllocator.AllocateDirty(size);
            var offset = 0;

            foreach (var part in _parts) {
                var partLength = part.Length;
                Array.Copy(part, 0, quads, offset, partLength);
                offset += part.Length;
            }
            Array.Copy(_tail, 0, quads, offset, _tailPosition);

            // All chunks go back to the allocator once their contents have been copied into the
            // joined array.
            Clear();
        }
    }

}
