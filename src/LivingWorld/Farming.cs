/*
 * Runs a once-per-day pass over farmland chunks. When a new in-game day starts and the previous
 * day's work queue is empty, the set of known farming chunks is copied into a work queue,
 * sprinkler coverage is reset, and the weather is sampled for watering. Each Update then dequeues
 * chunks while the chosen limiter allows. Before the first chunk of the day it rebuilds
 * sprinkler-watered tiles, and it visits every tilled tile in each chunk. Chunks with no tilled
 * tiles are dropped from the persistent set, and IsBusy reports whether work was queued when the
 * call began.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Storage;
using Dornenor.Tiles;
using Dornenor.TileStates;
using Dornenor.TileStates.Sprinkler;

namespace Dornenor.LivingWorld
{
    internal sealed class Farming
    {
        private bool _busy;
        private bool _weatherWatered;
        private bool _sprinklersChecked;

        public void Update(Timestep step, Universe universe, bool newDay, bool nightTransitionActive)
        {
            var chunkActivityDatabase = ServerContext.ChunkActivityDatabase;
            // This is the queue size before this call's loop runs, so _busy reflects the work
            // pending at the start of the call, not what is left afterwards.
            var queueCountStore = chunkActivityDatabase.Count("farmingChunksQueue");

            if (newDay)
            {
                // A non-empty queue means the previous day's pass never finished; its remaining
                // chunks carry over and no new copy is added on top of them.
                if (queueCountStore == 0)
                {
                    chunkActivityDatabase.AddRangeFrom("farmingChunksQueue", "farmingChunks", _chunkKeyTemp);
                    queueCountStore = chunkActivityDatabase.Count("farmingChunksQueue");
                    // Resetting the flag and clearing the watered tiles together makes the next
                    // dequeued chunk trigger a fresh sprinkler scan for the new day.
                    _sprinklersChecked = false;
                    GameContext.FarmingDatabase.ClearSprinklerWateredTiles();
                }
                else
                    Logger.WriteLine("Skipping adding farmingChunks to farmingChunksQueue this ingameday change because it failed to clear the previous ingameday: " + queueCountStore);
                string ignored;
                // The weather is sampled on every new day, even when the refill was skipped, so
                // leftover chunks use today's watering state; the out text is discarded.
                _weatherWatered = universe.WeatherManager.WatersCrops(out ignored);
            }

            _busy = queueCountStore > 0;


            var limiter = nightTransitionActive ? _processingLoopNightTransitionLimiter : _processingLoopLimiter;
            
            limiter.Prepare();

            while (limiter.Check())
            {
                Chunk neighbourSectionChunk;
                // A failed dequeue ends the loop early, which is the normal exit once the queue is
                // drained.
                if (!chunkActivityDatabase.TryDequeueChunkWithNeighbours27("farmingChunksQueue", universe.World, 4, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out neighbourSectionChunk))
                {
                    break;
                }

                // The scan sits inside the loop, so it runs only on a call that actually has a
                // chunk to process, and then once per day.
                if (!_sprinklersChecked)
                {
                    var deadSprinklers = Allocator.Vector3ILystAllocator.Allocate();
                    var sprinklerPositions = GameContext.FarmingDatabase.GetSprinklers();
                    for (var i = 0; i < sprinklerPositions.Count; i++)
                    {
                        TileStateEntityLogic temp;
                        // Positions that can no longer be fetched, or no longer hold sprinkler
                        // logic, are collected here and removed only after the loop finishes
                        // iterating the sprinkler list.
                        if (!universe.TryFetchTileStateEntityLogic(sprinklerPositions[i], TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out temp))
                        {
                            deadSprinklers.Add(sprinklerPositions[i]);
                            continue;
                        }
                        var sprinkler = temp as SprinklerTileStateEntityLogic;
                        if (sprinkler == null)
                        {
                            deadSprinklers.Add(sprinklerPositions[i]);
                            continue;
                        }

                        // Each sprinkler gets its own pooled list, which is cleared before it is
                        // returned to the allocator.
                        var wateredTiles = Allocator.Vector3ILystAllocator.Allocate();
                        if (sprinkler.GetWaterableTilesList(wateredTiles))
                        {
                            foreach (var tilePosition in wateredTiles)
                                GameContext.FarmingDatabase.AddSprinklerWateredTile(tilePosition);
                        }
                        wateredTiles.Clear();
                        Allocator.Vector3ILystAllocator.Release(ref wateredTiles);
                    }

                    foreach (var deadSprinkler in deadSprinklers)
                    {
                        GameContext.FarmingDatabase.RemoveSprinkler(deadSprinkler);
                    }

                    deadSprinklers.Clear();
                    Allocator.Vector3ILystAllocator.Release(ref deadSprinklers);
                    _sprinklersChecked = true;
                }

                var anyTile = false;

                // The loop walks every local index of the chunk, turning each into a world
                // coordinate before reading the tile.
                for (var i = 0; i < 512; i++)
                {
                    var worldCoordinate = neighbourSectionChunk.Key.ToWorldCoordinate(i);
                    var chunkTile = neighbourSectionChunk.Read(worldCoordinate);
                    var tile = new Tile(chunkTile, GameContext.TileMapping[chunkTile.TileId].V);
                    
                    if (!GameContext.FarmingDatabase.IsTilledMaterial(tile.Configuration))
                    {
                        continue;
                    }

                    anyTile = true;

                    // A failed visit is only logged, and the remaining tiles are still processed.
                    if (!GameContext.FarmingDatabase.DailyFarmPlotVisit(worldCoordinate, tile, step, universe,
                        _weatherWatered))
                        System.Console.WriteLine("Failed to update farm tile.");
                }

                // A chunk with no tilled tile is dropped from the persistent set, so it is not
                // queued again on later days.
                if (!anyTile) chunkActivityDatabase.Remove("farmingChunks", neighbourSectionChunk.Key);

                Chunk.Release(ref neighbourSectionChunk, CT.Unknown);
            }

            // Sprinkler removals from the scan are persisted once, at the end of the call, and
            // only when the database reports pending changes.
            if (GameContext.FarmingDatabase.SprinklersNeedStore) GameContext.FarmingDatabase.StoreSprinklers();
        }

        private readonly LoopLimiter _processingLoopLimiter = new LoopLimiter(Constants.FarmingLoopLimiterMs, 1000);
        private readonly LoopLimiter _processingLoopNightTransitionLimiter = new LoopLimiter(Constants.FarmingLoopNightTransitionLimiterMs, 10000);

        /// <summary>
        /// Reused key list that is passed to AddRangeFrom on each daily refill.
        /// </summary>
        private readonly Lyst<ChunkKey> _chunkKeyTemp = new Lyst<ChunkKey>();

        public bool IsBusy()
        {
            return _busy;
        }
    }
}
