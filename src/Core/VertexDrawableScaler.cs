/*
 * Derives sizes and collision geometry from a compact voxel drawable's vertices. DetermineMinMax
 * unpacks the vertex positions into integer bounds. DetermineScale uses those bounds to pick one
 * scale that fits the shape into a goal size. DetermineBoundingBoxes groups per-vertex boxes into
 * grid cells, merges the cell boxes and tries several grid shifts to keep the fewest boxes,
 * doubling the cell size and starting over when too many remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Draw;
using Dornenor.Tiles;

namespace Dornenor.Core {
    public static class VertexDrawableScaler {
        /// <summary>
        /// Reads X, Y and Z from bits 0–7, 8–15 and 16–23 of each packed position, scanning
        /// VerticesCount vertices from VerticesOffset through a pinned pointer; an empty drawable
        /// yields zero bounds.
        /// </summary>
        public static void DetermineMinMax(CompactVertexDrawable drawable, out Vector3I min, out Vector3I max) {
            if (drawable.VerticesCount == 0) {
                max = min = Vector3I.Zero;
                return;
            } unsafe {
                fixed (CompactVoxelVertex* s = &drawable.Vertices[drawable.VerticesOffset]) {
                    int minX = (int)(s->Position.PackedValue & 0xFF);
                    int minY = (int)((s->Position.PackedValue >> 8) & 0xFF);
                    int minZ = (int)((s->Position.PackedValue >> 16) & 0xFF);
                    int maxX = minX;
                    int maxY = minY;
                    int maxZ = minZ;
                    for (int i = 1; i < drawable.VerticesCount; i++) {
                        Byte4 ip = s[i].Position;
                        int x = (int)(ip.PackedValue & 0xFF);
                        int y = (int)((ip.PackedValue >> 8) & 0xFF);
                        int z = (int)((ip.PackedValue >> 16) & 0xFF);
                        maxX = maxX > x ? maxX : x;
                        maxY = maxY > y ? maxY : y;
                        maxZ = maxZ > z ? maxZ : z;
                        minX = minX < x ? minX : x;
                        minY = minY < y ? minY : y;
                        minZ = minZ < z ? minZ : z;
                    }
                    min.X = minX;
                    min.Y = minY;
                    min.Z = minZ;
                    max.X = maxX;
                    max.Y = maxY;
                    max.Z = maxZ;
                }
            }
        }

        /// <summary>
        /// For each axis, takes the larger absolute value of the offset bounds and returns the
        /// smallest goal-to-extent ratio, so the widest axis sets the scale. Goal (1,1,1), bounds 0
        /// to (16,8,4) and offset (-8,-4,-2) give extents (8,4,2) and ratios 0.125, 0.25 and 0.5,
        /// so 0.125.
        /// </summary>
        public static float DetermineScale(Vector3F goalVoxelSize, CompactVertexDrawable drawable, Vector3F voxelOffset) {
            if (drawable.VerticesCount == 0) {
                return 1.0f;
            }
            Vector3I min;
            Vector3I max;
            DetermineMinMax(drawable, out min, out max);
            Vector3F minMax = Vector3F.Max(Vector3F.Abs(max.ToVector3F() + voxelOffset), Vector3F.Abs(min.ToVector3F() + voxelOffset));
            float minScale = Math.Min(Math.Min(goalVoxelSize.X / minMax.X, goalVoxelSize.Y / minMax.Y), goalVoxelSize.Z / minMax.Z);
            return minScale;
        }

        /// <summary>
        /// Each vertex adds a box from its offset position to one step along the axis stored in its
        /// color's alpha byte. Min and Max order the corners, so negative directions still give a
        /// valid box.
        /// </summary>
        public static CollisionBoxF[] DetermineBoundingBoxes(CompactVertexDrawable drawable, Vector3I offset, int granularity) {
            if (drawable.VerticesCount == 0) {
                return new CollisionBoxF[0];
            }

            int bestScore = 99999;
            List<CollisionBoxF> bestCollisionBoxes = null;
            double bestVolume = 9.999999999E+09;

            // Shifts step by a quarter of the cell size, and at least 1. Granularity 8 tries
            // shifts 0, 2, 4 and 6 on each axis, 64 grids in all, while granularity 1 tries one
            // grid.
            int granularityHalf = Math.Max(1, granularity / 4);

            for (int shiftY = 0; shiftY < granularity; shiftY += granularityHalf) {
                for (int shiftZ = 0; shiftZ < granularity; shiftZ += granularityHalf) {
                    for (int shiftX = 0; shiftX < granularity; shiftX += granularityHalf) {

                        Vector3IMap<CollisionBoxF> collisionBoxMap = new Vector3IMap<CollisionBoxF>();

                        for (int i = 0; i < drawable.VerticesCount; i++) {
                            Vector3I min = drawable.Vertices[drawable.VerticesOffset + i].Position.ToVector3I() + offset;
                            Vector3I max = min + Vector3I.FromHeading((Axis)drawable.Vertices[drawable.VerticesOffset + i].Color.A);
                            Vector3I minMin = Vector3I.Min(min, max);
                            Vector3F minBoxF = minMin.ToVector3F();
                            Vector3F maxBoxF = Vector3I.Max(min, max).ToVector3F();

                            // The vertex box joins every cell that its lower corner falls in,
                            // growing that cell's box to cover it.
                            foreach (Vector3I bucket in Buckets(minMin, shiftX, shiftY, shiftZ, granularity)) {
                                CollisionBoxF collisionBox;

                                if (!collisionBoxMap.TryGetValue(bucket, out collisionBox)) {
                                    collisionBox.Min = minBoxF;
                                    collisionBox.Max = maxBoxF;
                                } else {
                                    collisionBox.Min = Vector3F.Min(collisionBox.Min, minBoxF);
                                    collisionBox.Max = Vector3F.Max(collisionBox.Max, maxBoxF);
                                }

                                collisionBoxMap[bucket] = collisionBox;
                            }
                        }

                        // Boxes whose Volume() is under 0.001 are dropped. The sort key is four
                        // times the squared distance of a box's centre from (0, -150, 0), so
                        // merging starts with the boxes nearest that point.
                        List<CollisionBoxF> collisionBoxes = collisionBoxMap.Select(x => x.Value).Where(x => x.Volume() >= 0.001).ToList();

                        collisionBoxes.SortBy(x => (x.Min + x.Max + new Vector3F(0, 300, 0)).LengthSquared());

                        bool merged;

                        do {
                            merged = false;

                            for (int i = 0; i < collisionBoxes.Count; i++) {
                                for (int j = i + 1; j < collisionBoxes.Count; j++) {
                                    CollisionBoxF merge;
                                    // After a merge, j is reset to i so the loop resumes at i + 1
                                    // and rechecks the enlarged box against every later box; the
                                    // do-while repeats until a full pass finds no merge.
                                    if (collisionBoxes[i].TryMerge(collisionBoxes[j], out merge)) {
                                        collisionBoxes.RemoveAt(j);
                                        collisionBoxes[i] = merge;
                                        merged = true;
                                        j = i;
                                    }
                                }
                            }
                        } while (merged);

                        double volumeScore = 0;

                        foreach (CollisionBoxF collisionBox in collisionBoxes) {
                            volumeScore += collisionBox.Volume();
                        }

                        // Fewer boxes win, and equal counts go to the lower total volume; a new
                        // best with more than 100 boxes abandons this granularity and recurses
                        // with cells twice as large.
                        if (collisionBoxes.Count < bestScore) {
                            bestScore = collisionBoxes.Count;
                            bestCollisionBoxes = collisionBoxes;
                            bestVolume = volumeScore;

                            if (bestCollisionBoxes.Count > 100) {
                                return DetermineBoundingBoxes(drawable, offset, granularity * 2);
                            }
                        } else if (collisionBoxes.Count == bestScore) {
                            if (volumeScore < bestVolume) {
                                bestScore = collisionBoxes.Count;
                                bestCollisionBoxes = collisionBoxes;
                                bestVolume = volumeScore;
                            }
                        }
                    }
                }
            }

            // A winner with more than 50 boxes is also rejected, so any returned result has at
            // most 50 boxes, each recursion doubling the cell size.
            if (bestCollisionBoxes.Count > 50) {
                return DetermineBoundingBoxes(drawable, offset, granularity * 2);
            }

            return bestCollisionBoxes.ToArray();
        }

        /// <summary>
        /// Yields the cell that holds v after shifting. Where a shifted coordinate lies exactly on
        /// a cell boundary, it also yields the lower neighbour on that axis, up to eight cells in
        /// all. Granularity 4, no shift and v (4,1,8) give (1,0,2), (0,0,2), (1,0,1) and (0,0,1).
        /// </summary>
        private static IEnumerable<Vector3I> Buckets(Vector3I v, int shiftX, int shiftY, int shiftZ, int granularity) {
            int x = (v.X + shiftX) / granularity;
            int y = (v.Y + shiftY) / granularity;
            int z = (v.Z + shiftZ) / granularity;
            bool xb = (v.X + shiftX) % granularity == 0;
            bool yb = (v.Y + shiftY) % granularity == 0;
            bool zb = (v.Z + shiftZ) % granularity == 0;
            yield return new Vector3I(x, y, z);
            if (xb) yield return new Vector3I(x - 1, y, z);
            if (zb) {
                yield return new Vector3I(x, y, z - 1);
                if (xb) yield return new Vector3I(x - 1, y, z - 1);
            }
            if (yb) {
                yield return new Vector3I(x, y - 1, z);
                if (xb) yield return new Vector3I(x - 1, y - 1, z);
                if (zb) {
                    yield return new Vector3I(x, y - 1, z - 1);
                    if (xb) yield return new Vector3I(x - 1, y - 1, z - 1);
                }
            }
        }
    }
}
