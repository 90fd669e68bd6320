/*
 * Downsamples a voxel color grid by an integer factor, turning each scale×scale×scale block into
 * one voxel. Both grids are indexed with x fastest, then z, then y. A block becomes transparent
 * unless more than half its voxels have alpha above 127; otherwise it gets the average of those
 * opaque colors, computed in linear space and converted back to sRGB.
 */
using System;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Voxel
{
    internal sealed class VoxelScaler
    {
        public static void Process(int scale, Color[] voxels, Vector3I voxelsDimension, out Color[] scaledVoxels, out Vector3I scaledVoxelsDimension)
        {
            #region safety checks

            if (scale < 1)
                throw new Exception("scale must be 1 or greater");

            if ((voxelsDimension.X % scale != 0) || (voxelsDimension.Y % scale != 0) || (voxelsDimension.Z % scale != 0))
                throw new Exception("voxelsDimension must be evenly dividable by scale");

            #endregion

            scaledVoxelsDimension = new Vector3I(
                voxelsDimension.X / scale,
                voxelsDimension.Y / scale,
                voxelsDimension.Z / scale);

            if (scale == 1)
            {
                // With scale 1 the input array itself is returned, not a copy, so the caller's two
                // arrays alias each other.
                scaledVoxels = voxels;
                return;
            }

            scaledVoxels = new Color[scaledVoxelsDimension.X * scaledVoxelsDimension.Y * scaledVoxelsDimension.Z];

            var voxelString = new Color[scale * scale * scale];
            // Integer half of the block volume. Scale 2 gives 8/2=4, so 5 opaque voxels are
            // needed; scale 3 gives 27/2=13, so 14 are needed.
            var mostCommon = scale * scale * scale / 2;

            for (var y = 0; y < scaledVoxelsDimension.Y; y++)
            {
                for (var z = 0; z < scaledVoxelsDimension.Z; z++)
                {
                    for (var x = 0; x < scaledVoxelsDimension.X; x++)
                    {
                        // Index into the scaled grid: x + z*X + y*X*Z.
                        var scaledVoxelI = x + z * scaledVoxelsDimension.X + y * scaledVoxelsDimension.X * scaledVoxelsDimension.Z;

                        for (var y2 = 0; y2 < scale; y2++)
                        {
                            for (var z2 = 0; z2 < scale; z2++)
                            {
                                for (var x2 = 0; x2 < scale; x2++)
                                {
                                    // Same layout in the source grid, offset to the block's corner
                                    // by multiplying the scaled coordinates by scale.
                                    var voxelI = x * scale + x2 + (z * scale + z2) * voxelsDimension.X + (y * scale + y2) * voxelsDimension.X * voxelsDimension.Z;
                                    var voxelStringI = x2 + z2 * scale + y2 * scale * scale;
                                    // The block buffer is reused, and every entry is overwritten
                                    // before it is read.
                                    voxelString[voxelStringI] = voxels[voxelI];
                                }
                            }
                        }

                        var colorSum = Vector3F.Zero;
                        var c = 0;
                        foreach (var voxel in voxelString)
                        {
                            if (voxel.A > 127)
                            {
                                // Sums in linear space so that averaging does not darken mixed
                                // colors the way averaging sRGB values would.
                                colorSum += ColorMath.FromSrgbColorToLinearVec3(voxel);
                                c++;
                            }
                        }

                        // A tie at exactly half opaque counts as transparent, and this check also
                        // rules out dividing by zero.
                        if (c <= mostCommon)
                            scaledVoxels[scaledVoxelI] = Color.Transparent;
                        else
                            scaledVoxels[scaledVoxelI] = ColorMath.FromLinearVec3ToSrgbColor(colorSum / c);
                    }
                }
            }
        }
    }
}
