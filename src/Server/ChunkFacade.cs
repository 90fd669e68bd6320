/*
 * Gives lighting and tile logic a batched view of world chunks. Reads pull a chunk from the server
 * world manager once and keep it in a read map. The first write to a chunk replaces it with a new
 * revision kept in a written map. One cached chunk plus a writable flag lets repeated Read and
 * Write calls on the same chunk skip the maps. Every fetch passes the generation level stored by
 * SetLevel. Cleanup releases every held chunk and resets the cache, after which ChangedChunks is
 * empty.
 */
namespace Dornenor.Server {
	
    using Plukit.Base;
    using Dornenor.Items;
    using Dornenor.Lighting;
    using Dornenor.Logic;
    using Dornenor.Tiles;
    using Dornenor.WorldGen;

    public sealed class ChunkFacade : LightingManager.IChunkFacade, IReadTileFacade {
        /// <summary>
        /// Scratch key list for callers; Cleanup clips it back to zero length, but nothing in this
        /// class fills it.
        /// </summary>
        public Lyst<ChunkKey> ChunkKeyLystTemp = new Lyst<ChunkKey>();
        private readonly ServerWorldManager _manager;
        private readonly ChunkMap _readChunks = Allocator.ChunkMapAllocator.Allocate();
        private readonly ChunkMap _writtenChunks = Allocator.ChunkMapAllocator.Allocate();
        /// <summary>
        /// True only when _chunkCache came from _writtenChunks; Write relies on it to skip
        /// promotion and map lookups.
        /// </summary>
        private bool _cacheChunkWritable;
        private Chunk _chunkCache;
        private ChunkGenerationLevel _contextLevelRequirement;

        public ChunkFacade(ServerWorldManager manager) {
            _chunkCache = null;
            _manager = manager;
            ComputeState = new LightingManager.ComputeState();
        }

        public LightingManager.ComputeState ComputeState { get; private set; }

        public bool PrefetchChunk(ChunkKey key) {
            if (_writtenChunks.Contains(key)) {
                return true;
            }
            if (_readChunks.Contains(key)) {
                return true;
            }

            // The fetched chunk is released at once, so neither map gains an entry and the call
            // always reports success.
            Chunk chunk = _manager.InnerGetChunk(key, _contextLevelRequirement);
            Chunk.Release(ref chunk, CT.Unknown);
            return true;
        }

        public void ReadTiles(ChunkKey key, Tile[] tiles) {
            this.GetReadableChunk(key).CopyTiles(tiles);
        }

        public unsafe void ReadSolid(ChunkKey key, bool* buffer, int offset, int zstride, int ystride) {
            this.GetReadableChunk(key).ReadSolid(buffer, offset, zstride, ystride);
        }

        public void ReadTiles(ChunkKey key, Tile[] tiles, int offset, int zstride, int ystride) {
            this.GetReadableChunk(key).ReadTiles(tiles, offset, zstride, ystride);
        }

        public bool ReadTile(Vector3I position, out Tile tile) {
            ChunkTile chunkTile = Read(position.X, position.Y, position.Z);
            // The tile configuration is looked up in GameContext.TileMapping by the tile id; the
            // read itself cannot report failure, so true is returned.
            tile = new Tile(chunkTile, GameContext.TileMapping[chunkTile.TileId].V);
            return true;
        }

        /// <summary>
        /// Access flags, fetch kind and entity id are ignored, so this behaves exactly like the
        /// shorter overload.
        /// </summary>
        public bool ReadTile(Vector3I position, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Tile tile) {
            ChunkTile chunkTile = Read(position.X, position.Y, position.Z);
            tile = new Tile(chunkTile, GameContext.TileMapping[chunkTile.TileId].V);
            return true;
        }

        public bool SupportsPrefetching() {
            return true;
        }

        public void ReadRayLighting(ChunkKey key, TileSun[] lighting) {
            this.GetReadableChunk(key).CopyRayLights(lighting);
        }

        public Chunk GetReadableChunk(ChunkKey key) {
            // CACHE OPTIMIZATION
            if (_chunkCache == null || _chunkCache.Key.UniqueHash != key.UniqueHash) {
                if (!_readChunks.TryGetValue(key, out _chunkCache)) {
                    // A chunk already promoted for writing is returned as is, with the cache
                    // marked writable so a following Write needs no promotion.
                    if (_writtenChunks.TryGetValue(key, out _chunkCache)) {
                        _cacheChunkWritable = true;
                        return _chunkCache;
                    } else {
                        _cacheChunkWritable = false;
                        _chunkCache = _manager.InnerGetChunk(key, _contextLevelRequirement);
                        // Retags the reference as ChunkFacadeReadChunks, the tag that Cleanup and
                        // GetWritableChunk use when they release read-map chunks.
                        _chunkCache.AcquireAndRelease(CT.ChunkFacadeReadChunks, CT.Unknown);
                        _readChunks.Set(_chunkCache);
                    }
                }
                else _cacheChunkWritable = false;
            }

            return _chunkCache;
        }

        public Chunk GetWritableChunk(ChunkKey key) {
            // The writable flag is checked first, so a cached chunk that was only read still goes
            // through promotion below.
            if (_cacheChunkWritable && _chunkCache.Key.UniqueHash == key.UniqueHash) {
                return _chunkCache;
            }
            _cacheChunkWritable = true;

            // Written chunks are checked before read chunks, so an already promoted chunk is
            // returned instead of getting another revision.
            if (_writtenChunks.TryGetValue(key, out _chunkCache)) {
                return _chunkCache;
            }

            // A chunk that was only read leaves the read map and is replaced by a new revision;
            // the old reference is released with the tag it was given on read.
            if (_readChunks.TryGetValue(key, out _chunkCache)) {
                _readChunks.Remove(key);
                Chunk oldReference = _chunkCache;
                _chunkCache = oldReference.MakeNewRevision(CT.ChunkFacadeWriteChunks);
                _writtenChunks.Set(_chunkCache);
                Chunk.Release(ref oldReference, CT.ChunkFacadeReadChunks);
                return _chunkCache;
            }

            // Chunk not held yet: fetched fresh, revised, and the fetched reference released.
            _chunkCache = _manager.InnerGetChunk(key, _contextLevelRequirement);
            Chunk oldRef = _chunkCache;
            _chunkCache = oldRef.MakeNewRevision(CT.ChunkFacadeWriteChunks);
            _writtenChunks.Set(_chunkCache);
            Chunk.Release(ref oldRef, CT.Unknown);

            return _chunkCache;
        }

        /// <summary>
        /// Uses the cached chunk when it holds the position. After Cleanup or construction the
        /// cache is null, so the readable chunk is fetched first.
        /// </summary>
        public ChunkTile Read(int x, int y, int z) {
            // The cache is used whether it is readable or writable, so reads after a write see the
            // written revision.
            if (_chunkCache == null || !_chunkCache.Key.Contains(x, y, z)) {
                this.GetReadableChunk(new ChunkKey(x, y, z));
            }
            return _chunkCache.Read(x, y, z);
        }

        public void Write(int x, int y, int z, ChunkTile tile) {
            // A cached chunk that is read-only or does not hold the position goes through
            // GetWritableChunk, which leaves the writable revision in _chunkCache.
            if (!_cacheChunkWritable ||
                !_chunkCache.Key.Contains(x, y, z)) {
                this.GetWritableChunk(new ChunkKey(x, y, z));
            }
            _chunkCache.FacadeWriteTile(new Vector3I(x, y, z), tile);
        }

        public void SetLighting(ChunkKey key, ref TileLight[] lighting, ref TileLight[] emissive) {
            // Lighting goes onto the writable revision, so the chunk is also listed by
            // ChangedChunks.
            this.GetWritableChunk(key).SetLighting(ref lighting, ref emissive, new Timestep());
        }

        public ChunkMap.ValuesEnumerable ChangedChunks() {
            // Lists every chunk obtained for writing since the last Cleanup, whether or not any
            // tile actually changed.
            return _writtenChunks.Values();
        }

        public void SetLevel(ChunkGenerationLevel level) {
            _contextLevelRequirement = level;
        }

        public void Cleanup() {
            _contextLevelRequirement = ChunkGenerationLevel.None;
            // The cache is cleared before the releases so no released chunk stays reachable
            // through _chunkCache.
            _chunkCache = null;
            _cacheChunkWritable = false;
            foreach (Chunk c in _readChunks.Values()) {
                Chunk reference = c;
                Chunk.Release(ref reference, CT.ChunkFacadeReadChunks);
            }
            _readChunks.Clear();
            foreach (Chunk c in _writtenChunks.Values()) {
                Chunk reference = c;
                Chunk.Release(ref reference, CT.ChunkFacadeWriteChunks);
            }
            _writtenChunks.Clear();
            ChunkKeyLystTemp.Clip(0);
        }
    }
}
