/*
 * Runs the daily living-world pass over gathering tile states and spreading tiles, a limited
 * number of chunks per update. On each new in-game day, Update copies the stored gathering chunks
 * that are loaded right now into a persistent queue. Every call then dequeues chunks for as long
 * as a time limiter allows. For each chunk it sets up catchables or advances harvestables on tiles
 * with a gathering blob, and drops blobs that are neither. It also collects spreadable tiles and
 * hands them in random order to CheckSpreadTile, which may copy a tile onto a neighbouring
 * position.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Farming;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Storage;
using Dornenor.Tiles;
using Dornenor.WorldGen.Biomes;

namespace Dornenor.LivingWorld {
    internal sealed class Gathering {
        /// <summary>
        /// These two limiters bound how long one Update may keep dequeuing chunks; Update uses the
        /// night-transition one while a night transition is active.
        /// </summary>
        private readonly LoopLimiter _processingLoopLimiter = new LoopLimiter(Dornenor.Core.Constants.GatheringLoopLimiterMs, 1000);
        private readonly LoopLimiter _processingLoopNightTransitionLimiter = new LoopLimiter(Dornenor.Core.Constants.GatheringLoopNightTransitionLimiterMs, 10000);
        private readonly List<ChunkKey> _activeChunkCache = new List<ChunkKey>(256);
        private readonly Lyst<ChunkKey> _gatherableChunks = new Lyst<ChunkKey>();
        /// <summary>
        /// The four horizontal neighbours. CheckSpreadTile shuffles this shared list in place, so
        /// its order carries over between calls and is never reset.
        /// </summary>
        private readonly List<Vector3I> _spreadDirections = new List<Vector3I> { new Vector3I(-1, 0, 0), new Vector3I(1, 0, 0), new Vector3I(0, 0, -1), new Vector3I(0, 0, 1) };
        /// <summary>
        /// Reused for each chunk to hold spreadable tiles with their world positions, and cleared
        /// before each chunk's scan.
        /// </summary>
        private readonly Lyst<Pair<Tile, Vector3I>> _spreadableTiles = new Lyst<Pair<Tile, Vector3I>>();
        private bool _busy;
        /// <summary>
        /// Set once per new in-game day from the weather and reused for every chunk processed until
        /// the next day, so chunks dequeued later still use that day's answer.
        /// </summary>
        private bool _weatherWatered;

        public void Update(Timestep step, Universe universe, bool newDay, int daysPassedTotal, bool nightTransitionActive) {
            var db = ServerContext.ChunkActivityDatabase;

            var queueCount = db.Count("gatheringChunksQueue");
            if(newDay) {
                // The queue is refilled only when it is empty. If the previous day's chunks were
                // not all processed, the new day adds nothing, and the leftover chunks are then
                // handled with the new day's weather flag.
                if(queueCount <= 0) {
                    db.GetAll("gatheringChunks", _gatherableChunks);

                    var loadedChunks = universe.GetAllActiveChunks();

                    _activeChunkCache.Clear();
                    // Keeps only the stored chunk keys that are loaded right now; unloaded chunks
                    // are not queued for this day.
                    foreach(var key in _gatherableChunks) {
                        if(loadedChunks.Contains(key)) _activeChunkCache.Add(key);
                    }

                    _gatherableChunks.Clip(0);

                    if(_activeChunkCache.Count > 0) {
                        db.AddRange("gatheringChunksQueue", _activeChunkCache);
                    }
                    _activeChunkCache.Clear();

                    // Recounted so that _busy below reflects the refilled queue.
                    queueCount = db.Count("gatheringChunksQueue");
                } else {
                    Logger.WriteLine("Skipping adding gatherableChunks to gatherableChunksQueue this ingameday change because it failed to clear the previous ingameday: " + queueCount);
                }

                string message;
                _weatherWatered = universe.WeatherManager.WatersCrops(out message);
            }

            // True while any chunk remains queued. IsBusy returns this value from the start of the
            // last update.
            _busy = queueCount > 0;

            var gatheringLimiter = nightTransitionActive ? _processingLoopNightTransitionLimiter : _processingLoopLimiter;

            gatheringLimiter.Prepare();

            var season = SeasonHelper.FromInt(universe.DayNightCycle().GetSeason());

            int checks;

            // Each pass handles one chunk. The loop returns as soon as the queue yields no active
            // chunk with its neighbours.
            while(gatheringLimiter.Check()) {
                db.PrefetchChunk27("gatheringChunksQueue", universe.World, 4, ChunkFetchKind.LivingWorldGathering, EntityId.NullEntityId);
                Chunk chunk;
                if(!db.TryDequeueActiveChunkWithNeighbours27("gatheringChunksQueue", universe, 1, ChunkFetchKind.LivingWorldGathering, EntityId.NullEntityId, out chunk)) {
                    return;
                }

                // checks is a per-chunk budget of successful spreads equal to daysPassedTotal.
                // With 3 days passed, at most three tiles spread in this chunk; with 0, no
                // spreadable tiles are collected at all.
                checks = daysPassedTotal;
                _spreadableTiles.Clear();

                for(var index = 0; index < 512; index++) {
                    var tileLocation = chunk.Key.ToWorldCoordinate(index);

                    var cTile = chunk.Read(tileLocation);
                    var tile = new Tile(cTile, GameContext.TileMapping[cTile.TileId].V);

                    if(checks > 0 && tile.Configuration.Spreadable) {
                        _spreadableTiles.Add(new Pair<Tile, Vector3I>(tile, tileLocation));
                    }

                    Blob tileState;
                    // Tiles without a gathering blob need no gathering work and only take part in
                    // spreading.
                    if(!ServerContext.TileBlobDatabase.TryGet("gathering", tileLocation, out tileState)) {
                        continue;
                    }

                    if(GameContext.GatheringDatabase.IsTileBlobCatchable(tileState)) {
                        try {
                            // A catchable is set up only when none is spawned for this tile yet.
                            // Duplicates are reported by the exception, logged, and the scan goes
                            // on.
                            if(!GameContext.GatheringDatabase.IsCatchableSpawned(universe, tileLocation, tileState, ChunkFetchKind.LivingWorldGathering, EntityId.NullEntityId)) {
                                GameContext.GatheringDatabase.CatchableInitialVisit(universe, tileState, tileLocation, tile, daysPassedTotal, ChunkFetchKind.LivingWorldGathering, EntityId.NullEntityId);
                            }
                        } catch(MultipleBugEntityException e) {
                            Logger.WriteLine(e.Message + ". Extra bug entities have been removed.");
                        }
                    } else if(GameContext.GatheringDatabase.IsTileBlobHarvestable(tileState)) {
                        PlantConfiguration plantConfiguration;
                        // justPlanted is true when the tile's plant configuration marks it as
                        // harvestable. Otherwise HarvestableInitialVisit decides, and only a true
                        // result leads to the daily visit, which also needs at least one day
                        // passed.
                        var justPlanted = GameContext.PlantDatabase.TryGetByTile(tile, out plantConfiguration) && plantConfiguration.GatherableIsHarvestable;

                        if(!justPlanted) {
                            justPlanted = GameContext.GatheringDatabase.HarvestableInitialVisit(universe, tileState, tileLocation, tile, daysPassedTotal);
                        }

                        if(justPlanted && daysPassedTotal > 0) {
                            GameContext.GatheringDatabase.DailyHarvestableVisit(universe, tileLocation, tile, _weatherWatered);
                        }
                    } else {
                        // A blob that is neither catchable nor harvestable is removed, so later
                        // days skip this tile.
                        ServerContext.TileBlobDatabase.Remove("gathering", tileLocation);
                    }
                }

                if(_spreadableTiles.Count > 1) {
                    // Shuffling spreads the budget over random tiles instead of favouring low tile
                    // indices.
                    _spreadableTiles.Shuffle(GameContext.RandomSource);
                }

                for(var i = 0; i < _spreadableTiles.Count; i++) {
                    var pair = _spreadableTiles[i];
                    if(CheckSpreadTile(universe, pair.A, pair.B, season)) {
                        // Only a successful spread uses up budget; a failed attempt moves on to
                        // the next tile.
                        checks--;
                        if(checks <= 0) {
                            break;
                        }
                    }
                }

                Chunk.Release(ref chunk, CT.Unknown);
            }
        }

        public bool IsBusy() {
            return _busy;
        }

        /// <summary>
        /// Tries each horizontal direction in random order and returns true after the first
        /// replacement. A neighbour qualifies when its code is a key of SpreadsTo and the tile
        /// above it is sky. If that key's soil set is non-empty, the tile below it must also have a
        /// listed code; an empty set accepts any soil. It returns false without trying when the
        /// component is missing, lists no targets, or excludes the season.
        /// </summary>
        private bool CheckSpreadTile(Universe universe, Tile tile, Vector3I location, Season season) {
            var comp = tile.Configuration.Components.GetOrDefault<SpreadableComponentBuilder.SpreadableComponent>();
            if(comp == null || comp.SpreadsTo.IsNullOrEmpty() || !SeasonHelper.HasFlag(comp.SpreadSeasons, season)) return false;
            _spreadDirections.Shuffle(GameContext.RandomSource);
            foreach(var dir in _spreadDirections) {
                var target = location + dir;
                HashSet<string> availableSoils;
                Tile targetTile;
                if(!universe.ReadTile(target, TileAccessFlags.None, ChunkFetchKind.LivingWorldGathering, EntityId.NullEntityId, out targetTile) || !comp.SpreadsTo.TryGetValue(targetTile.Configuration.Code, out availableSoils)) {
                    continue;
                }
                Tile above;
                if(!universe.ReadTile(target + Vector3I.Up, TileAccessFlags.None, ChunkFetchKind.LivingWorldGathering, EntityId.NullEntityId, out above) || above.Configuration.Code != Core.Constants.SkyCode) {
                    continue;
                }
                if(!availableSoils.IsNullOrEmpty()) {
                    Tile soilTile;
                    if(!universe.ReadTile(target - Vector3I.Up, TileAccessFlags.None, ChunkFetchKind.LivingWorldGathering, EntityId.NullEntityId, out soilTile) || !availableSoils.Contains(soilTile.Configuration.Code)) {
                        continue;
                    }
                }
                // The variant comes either from a colouration computed from the target's X, Z and
                // rotation, or from the target tile's own variant. A random alt bounded by
                // AltsCount is then written into it.
                var variant = comp.ApplyColouration ? ColourationGenerator.GenerateColourVariant(tile.Configuration, target.X, target.Z, targetTile.Configuration.Rotation(targetTile.Variant())) : targetTile.Variant();
                var alt = (uint)GameContext.RandomSource.Next(tile.Configuration.AltsCount);
                var variantTile = tile.Configuration.MakeTile(tile.Configuration.UpdateVariantWithNewAlt(variant, alt));
                // If the universe refuses to replace the target, it is skipped and the next
                // direction is tried.
                if(!universe.CanReplaceTile(null, target, variantTile, TileAccessFlags.None, ChunkFetchKind.LivingWorldGathering, EntityId.NullEntityId)) {
                    continue;
                }
                universe.ReplaceTile(null, target, variantTile, null, TileAccessFlags.None, ChunkFetchKind.LivingWorldGathering, EntityId.NullEntityId);
                return true;
            }
            return false;
        }
    }
}
