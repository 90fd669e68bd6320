/*
 * Each update takes chunks queued for tile-state prefetching from the chunk activity database. For
 * every tile whose configuration asks for it, the universe fetches that tile's state entity logic.
 * The loop limiter caps the work per call, and the loop ends early once no chunk can be dequeued.
 */
namespace Dornenor.Server {
	
    using Plukit.Base;
    using Dornenor.Items;
    using Dornenor.Logic;
    using Dornenor.Storage;
    using Dornenor.Tiles;
    using Dornenor.EntityStorage;

    internal class TileStateEntityPrefetcher {
        private readonly LoopLimiter _processingLoopLimiter = new LoopLimiter(10, 1000);
        private readonly Lyst<ChunkKey> _chunkKeyTemp = new Lyst<ChunkKey>();
        /// <summary>
        /// Holds one chunk's tiles; the chunk key turns each index from 0 to 511 into a world
        /// position.
        /// </summary>
        private readonly Tile[] _chunkTiles = new Tile[512];

        public void Update(Universe universe, ChunkEntitiesManager chunkEntities) {
            ChunkActivityDatabase database = ServerContext.ChunkActivityDatabase;

            database.MoveRangeFrom("tileStatePrefetch", "tileStatePrefetchRequest", _chunkKeyTemp);
            database.PrefetchChunk("tileStatePrefetch", universe.World, 32, ChunkFetchKind.TileStateEntityPrefetcher, EntityId.NullEntityId);
            this._processingLoopLimiter.Prepare();
            while (this._processingLoopLimiter.Check()) {
                Chunk chunk;
                if (!database.TryDequeueChunk("tileStatePrefetch", universe.World, 32, ChunkFetchKind.TileStateEntityPrefetcher, EntityId.NullEntityId, out chunk)) {
                    break;
                }
                chunk.CopyTiles(this._chunkTiles);
                ChunkKey chunkKey = chunk.Key;
                // The chunk is released right after copying; the loop below works only on the copy
                // and the saved key.
                Chunk.Release(ref chunk, CT.Unknown);
                for (int i = 0; i < 512; i++) {
                    if (this._chunkTiles[i].Configuration.PrefetchTileState) universe.FetchTileStateEntityLogic(chunkKey.ToWorldCoordinate(i), TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                }
            }
        }
    }
}
