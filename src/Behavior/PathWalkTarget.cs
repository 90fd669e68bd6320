using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;
namespace Dornenor.Behavior
{
    public struct PathWalkTarget
    {
        public Vector3I Position;

        public PathWalkTarget(Vector3I position)
        {
            Position = position;
        }

        public bool FindPreferedRegionForPathWalkTarget(Villager villager, out Vector3I min, out Vector3I max)
        {
            return FindPreferedRegionForPathWalkTarget(Position, villager.Village.VillageDirector.UniverseFacade, out min, out max);
        }

        /// <summary>
        /// Picks, within a 3x3x3 read around the position, the 2x2 column three tiles high with the
        /// fewest solid tiles, and returns its corners inclusive.
        /// </summary>
        public static bool FindPreferedRegionForPathWalkTarget(Vector3I position, IDirectorUniverseFacade facade, out Vector3I min, out Vector3I max)
        {
            min = position;

            // The read starts one tile back in X and Z, so the four candidate columns all contain
            // the input position.
            var inputPosition = new Vector3I(-1, 0, -1);
            var readSize = new Vector3I(3, 3, 3);
            var ids = Allocator.UIntAllocator.AllocateCleared(readSize.X * readSize.Y * readSize.Z);
            var success = facade.ReadTileIdsEagerly(position + inputPosition, readSize, ids, TileAccessFlags.None, ChunkFetchKind.PathFinder, EntityId.NullEntityId);

            // Above any possible count (at most 12), so the first candidate is always taken; ties
            // keep the earliest one.
            var bestResult = ids.Length + 1;

            for (var z = 0; z < 2; z++)
            {
                for (var x = 0; x < 2; x++)
                {
                    var solidTiles = 0;

                    for (var y = 0; y < 3; y++)
                    {
                        for (var a = 0; a < 2; a++)
                        {
                            for (var b = 0; b < 2; b++)
                            {
                                // The index is x-fastest, then z, then y, matching the 3x3x3 read
                                // layout.
                                var offset = x + b + (z + a) * readSize.X + y * readSize.X * readSize.Z;
                                var filterID = ids[offset];
                                // Only the low 16 bits of a tile id select the tile mapping.
                                var tile = GameContext.TileMapping[(int)filterID & 0xFFFF].V;

                                // compound filler tiles count as solid
                                if (tile.CompoundFiller)
                                {
                                    solidTiles++;
                                }
                                // if there is an actual solid
                                else if (tile.PathFindingCollision)
                                {
                                    solidTiles++;
                                }
                            }
                        }
                    }

                    if (solidTiles < bestResult)
                    {
                        min = new Vector3I(position.X + inputPosition.X + x, position.Y + inputPosition.Y, position.Z + inputPosition.Z + z);
                        bestResult = solidTiles;
                    }
                }
            }

            // The region is two tiles wide in X and Z and three tall, inclusive of max.
            max = min + new Vector3I(1, 2, 1);
            Allocator.UIntAllocator.Release(ref ids);

            // Reports only whether the read succeeded; min is set even on failure, from whatever
            // the buffer held.
            return success;
        }

        /// <summary>
        /// Finds the lowest standable spot at most 8 tiles down from the preferred region, checking
        /// a 2x2 footprint at each level.
        /// </summary>
        public static PathWalkTarget FindGoodTargetFromTilePosition(Vector3I position, IDirectorUniverseFacade facade)
        {
            var min = Vector3I.Zero;
            var max = Vector3I.Zero;
            // Finds the prefered region for ground to stand in.
            FindPreferedRegionForPathWalkTarget(position, facade, out min, out max);

            // We set the output to our wanted ground position at first.
            var output = min;

            // Creates temporary block.
            var ids = Allocator.UIntAllocator.AllocateDirty(4);
            // Goes 8 steps down, from the grounded position.
            for (var y = 0; y < 8; y++)
            {
                // If we can't read tile ids for positions, break from the loop, with the default position.
                if (!facade.ReadTileIds(min, new Vector3I(2, 1, 2), ids, TileAccessFlags.None, ChunkFetchKind.PathFinder, EntityId.NullEntityId))
                {
                    // On a failed read the last position already reached is kept.
                    break;
                }

                // Go through each block that should be ground.
                for (var g = 0; g < 4; g++)
                {
                    // If this is a colliding (base) tile, return output found.
                    if (GameContext.TileMapping[(int)ids[g] & 0xFFFF].V.Collision)
                    {
                        // Output lags min by one step, so this returns the position above the
                        // colliding floor, where the villager stands.
                        Allocator.UIntAllocator.Release(ref ids);
                        return new PathWalkTarget(output);
                    }
                }

                // If the block we found can't be used, we set the output to the current step,
                // go down one step, and go through the loop again.
                output = min;
                min += new Vector3I(0, -1, 0);
            }

            // If we never found any block to stand on, release the allocated array, and return
            // the last position checked.
            Allocator.UIntAllocator.Release(ref ids);
            // When no floor is found within 8 steps, the result is the last level checked, 7 below
            // the start, and is not grounded.
            return new PathWalkTarget(output);
        }
    }

}
