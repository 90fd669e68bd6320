/*
 * Serves tile and lighting reads for rendering from the chunks handed to Setup. Chunks are found
 * by ChunkKey in a map, and the last chunk used is kept in _chunkCache so repeated reads in the
 * same chunk skip the lookup. Setup must run before any read: it acquires every chunk and seeds
 * the cache, and Clear releases them all. Region reads walk an 8-aligned grid over the request,
 * single-tile reads can follow compound offsets to a core tile, and TileOffset combines several of
 * these reads into a render offset taken from neighbouring tiles.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Draw;
using Dornenor.Tiles;

namespace Dornenor.Rendering {
    public sealed class ChunkFacade {
        /// <summary>
        /// Holds every chunk acquired in Setup, keyed by its own ChunkKey; each entry owns one
        /// CT.ChuckFacade reference until Clear releases it.
        /// </summary>
        private readonly ChunkKeyMap<Chunk> _chunks = new ChunkKeyMap<Chunk>(8);
        /// <summary>
        /// Most recently used chunk; reads dereference it before any lookup, so it is null and
        /// unusable between Clear and the next Setup.
        /// </summary>
        private Chunk _chunkCache;

        /// <summary>
        /// Any previous set is released first, so calling Setup twice does not leak references.
        /// </summary>
        public void Setup(ChunkHolder[] chunks) {
            Clear();

            // Exactly 27 holders are required; any other count throws before anything is added.
            if(chunks.Length != 27)
                throw new Exception();

            foreach(ChunkHolder chunk in chunks) {
                if(chunk.V.Key.IsInvalid())
                    throw new Exception();
                _chunks.Add(chunk.V.Key, chunk.V);
                // The reference is acquired only after the Add, so a chunk with an invalid key is
                // rejected before it is added or acquired.
                chunk.V.Acquire(CT.ChuckFacade);
            }

            // Index 13 is the middle of the 27 entries and becomes the starting cache entry.
            _chunkCache = chunks[13].V;
        }

        public void Clear() {
            _chunkCache = null;
            foreach(KeyValuePair<ChunkKey, Chunk> chunk in _chunks) {
                Chunk tmp = chunk.Value;
                // Release takes a ref to a local copy because the dictionary value cannot be
                // passed by ref; the map itself is emptied afterwards.
                Chunk.Release(ref tmp, CT.ChuckFacade);
            }
            _chunks.Clear();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public void ReadRegion(Vector3I position, Vector3I size, Tile[] result) {
            // x ^ (x & 7) clears the low three bits, rounding down to a multiple of 8 even for
            // negatives: 13 gives 13 ^ 5 = 8, and -3 gives -3 ^ 5 = -8. The max bounds do this to
            // the last covered coordinate, position + size - 1.
            int minX = position.X ^ (position.X & 7);
            int maxX = ((position.X + size.X) - 1) ^ (((position.X + size.X) - 1) & 7);
            int minY = position.Y ^ (position.Y & 7);
            int maxY = ((position.Y + size.Y) - 1) ^ (((position.Y + size.Y) - 1) & 7);
            int minZ = position.Z ^ (position.Z & 7);
            int maxZ = ((position.Z + size.Z) - 1) ^ (((position.Z + size.Z) - 1) & 7);

            // Steps by 8 so each grid point between the aligned bounds is visited once, y
            // outermost, then z, then x.
            for(int y = minY; y <= maxY; y += 8) {
                for(int z = minZ; z <= maxZ; z += 8) {
                    for(int x = minX; x <= maxX; x += 8) {
                        // The cache is swapped only when the grid point falls outside its key; a
                        // point missing from the prepared set throws and names the key.
                        if(!_chunkCache.Key.Contains(x, y, z)) {
                            ChunkKey key = new ChunkKey(x, y, z);
                            if(!_chunks.TryGetValue(key, out _chunkCache)) {
                                throw new Exception("Tried to read outside of prepared region. " + key);
                            }
                        }

                        // Every visited chunk gets the whole requested region and the same result
                        // array.
                        _chunkCache.ReadRegion(position, size, result);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public bool FindCompoundTileCore(Vector3I location, out Vector3I core) {
            ChunkKey key = new ChunkKey(location);
            // Only one offset is followed here, so a filler whose offset lands on another filler
            // is not fully resolved; the method throws when the chunk is missing and otherwise
            // always returns true.
            if(_chunkCache.Key != key) {
                if(!_chunks.TryGetValue(key, out _chunkCache)) {
                    throw new Exception();
                }
            }

            ChunkTile tile = _chunkCache.ReadTile(location);
            Tile t = new Tile(tile, GameContext.TileMapping[tile.TileId].V);
            if(t.Configuration.CompoundFiller) {
                core = location + t.Configuration.CompoundOffset(t);
            } else core = location;

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public bool FindReadCompoundTileCore(Vector3I location, out Vector3I core, out Tile tile) {
            // Follows compound offsets repeatedly until a tile that is not a filler is reached,
            // returning that core position and its tile.
            core = location;
            ChunkKey key = new ChunkKey(core);
            while(true) {
                // The key is rebuilt only once core has moved outside it, which saves constructing
                // a key on every step within one chunk.
                if(!key.Contains(core))
                    key = new ChunkKey(core);
                if(_chunkCache.Key != key) {
                    Chunk found;
                    // A local receives the lookup because an out argument is always assigned by
                    // the callee, so looking up straight into _chunkCache would replace the cached
                    // chunk even on a miss; this method returns false there rather than throwing.
                    if(!_chunks.TryGetValue(key, out found)) {
                        tile = default(Tile);
                        return false;
                    }
                    _chunkCache = found;
                }

                ChunkTile t = _chunkCache.ReadTile(core);
                tile = new Tile(t, GameContext.TileMapping[t.TileId].V);
                if(tile.Configuration.CompoundFiller) {
                    core = core + tile.Configuration.CompoundOffset(tile);
                } else {
                    return true;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public bool ReadTile(Vector3I position, out Tile tile) {
            ChunkKey key = new ChunkKey(position);
            // Same cache check as FindCompoundTileCore: a position outside the prepared chunks
            // throws, so a call that returns always returns true.
            if(_chunkCache.Key != key) {
                if(!_chunks.TryGetValue(key, out _chunkCache)) {
                    throw new Exception();
                }
            }

            ChunkTile t = _chunkCache.ReadTile(position);
            tile = new Tile(t, GameContext.TileMapping[t.TileId].V);
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [TargetedPatchingOptOut("")]
        public void ReadRegionLighting(Vector3I position, Vector3I size, RootedColor[] lighting, RootedColor[] emissives) {
            // Same 8-aligned bounds as ReadRegion; see the worked example there.
            int minX = position.X ^ (position.X & 7);
            int maxX = ((position.X + size.X) - 1) ^ (((position.X + size.X) - 1) & 7);
            int minY = position.Y ^ (position.Y & 7);
            int maxY = ((position.Y + size.Y) - 1) ^ (((position.Y + size.Y) - 1) & 7);
            int minZ = position.Z ^ (position.Z & 7);
            int maxZ = ((position.Z + size.Z) - 1) ^ (((position.Z + size.Z) - 1) & 7);

            for(int y = minY; y <= maxY; y += 8) {
                for(int z = minZ; z <= maxZ; z += 8) {
                    for(int x = minX; x <= maxX; x += 8) {
                        if(!_chunkCache.Key.Contains(x, y, z)) {
                            ChunkKey key = new ChunkKey(x, y, z);
                            if(!_chunks.TryGetValue(key, out _chunkCache)) {
                                throw new Exception();
                            }
                        }

                        // Each visited chunk receives the full region and both output arrays.
                        _chunkCache.ReadLighting(position, size, lighting, emissives);
                    }
                }
            }
        }

        /// <summary>
        /// recurseDepth limits how far down a stack of AttachToBelow tiles the offset is
        /// accumulated.
        /// </summary>
        public bool TileOffset(Vector3I location, out Vector3F tileOffset, int recurseDepth = 0) {
            tileOffset = Vector3F.Zero;
            Tile tile;
            // location is overwritten with the compound core, so every neighbour below is measured
            // from the core, not from the position passed in.
            if(!FindReadCompoundTileCore(location, out location, out tile))
                return false;
            if(tile.Configuration.AttachToBelow) {
                Tile t_a;
                if(!ReadTile(location + new Vector3I(0, -1, 0), out t_a))
                    return false;
                Vector3F offset;
                // Depths 0 and 1 recurse; at depth 2 only the direct neighbour's TopOffset is
                // added, so at most three levels of TopOffset are summed.
                if(recurseDepth < 2) {
                    if(!TileOffset(location + new Vector3I(0, -1, 0), out offset, recurseDepth + 1))
                        return false;
                } else offset = Vector3F.Zero;
                // Example: a tile on a tile on a tile, each with AttachToBelow, yields the
                // TopOffset of each tile beneath plus the deeper offsets returned by the
                // recursion.
                tileOffset = new Vector3F(0, t_a.Configuration.TopOffset, 0) + offset;
            }

            if(tile.Configuration.AttachToAbove) {
                Tile t_b;
                if(!ReadTile(location + new Vector3I(0, 1, 0), out t_b))
                    return false;
                // Assigns rather than adds, so it replaces any offset gathered by the
                // AttachToBelow step.
                tileOffset = new Vector3F(0, t_b.Configuration.BottomOffset, 0);
            }

            if(tile.Configuration.AttachToSide) {
                // The neighbour is the one at local (0, 0, -1) after the tile's rotation, offset
                // from the core.
                Vector3I sidePosition = tile.Configuration.RotatePosition(tile,
                    new Vector3I(0, 0, -1)) + location;

                Tile sideTile;
                if(!ReadTile(sidePosition, out sideTile))
                    return false;
                tileOffset = tileOffset + sideTile.Configuration.SideOffset(tile);
            }

            if(tile.Configuration.WallPushOut) {
                Vector3I p0, p1, p2, p3;
                // A compound component tests the tiles just past its relative bounds on X and Z; a
                // single tile tests its four direct horizontal neighbours.
                if(tile.Configuration.CompoundComponent) {
                    Vector3I min, max;
                    tile.Configuration.CompoundRelativeBounds(tile, out min, out max);
                    p0 = new Vector3I(min.X - 1, 0, 0) + location;
                    p2 = new Vector3I(0, 0, min.Z - 1) + location;
                    p1 = new Vector3I(max.X + 1, 0, 0) + location;
                    p3 = new Vector3I(0, 0, max.Z + 1) + location;
                } else {
                    p0 = new Vector3I(-1, 0, 0) + location;
                    p2 = new Vector3I(0, 0, -1) + location;
                    p1 = new Vector3I(1, 0, 0) + location;
                    p3 = new Vector3I(0, 0, 1) + location;
                }

                Tile t0, t1, t2, t3;
                // Reads stop at the first failure; p0 and p1 are the -X and +X sides and p2 and p3
                // the -Z and +Z sides, matching the axes used below.
                if(!ReadTile(p0, out t0) || !ReadTile(p1, out t1) || !ReadTile(p2, out t2) ||
                    !ReadTile(p3, out t3))
                    return false;

                tileOffset = tileOffset + t0.Configuration.SideOffset(Axis.NegX);
                tileOffset = tileOffset + t1.Configuration.SideOffset(Axis.PosX);
                tileOffset = tileOffset + t2.Configuration.SideOffset(Axis.NegZ);
                tileOffset = tileOffset + t3.Configuration.SideOffset(Axis.PosZ);
            }

            return true;
        }
    }
}
