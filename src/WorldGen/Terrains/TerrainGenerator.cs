/*
 * Static passes that fill 8×8×8 chunks through a ChunkFacade during world generation.
 * GenerateBaseTerrain writes dirt or sky from noise, Grassify turns dirt with sky above it into
 * grass, PlaceDaisies puts flowers on sky tiles above flower-growing ground, and PlaceGatherables
 * tries one catchable and one harvestable per chunk. Passes that read one tile above or below
 * prefetch the neighbouring chunk first. PlaceCatchable and PlaceHarvestable record gathering
 * state through GameContext.GatheringDatabase. Chunks where either helper returned true are added
 * to the gatheringChunks activity list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Simplex;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Farming;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;
using Dornenor.Tiles;
using Vector3I = Plukit.Base.Vector3I;

namespace Dornenor.WorldGen.Terrains {
    internal sealed class TerrainGenerator {
        /// <summary>
        /// Resolved once by the static constructor; PlaceDaisies picks from it by index.
        /// </summary>
        private static readonly TileConfiguration[] Flowers;
        /// <summary>
        /// The same flowers, each with alt 0 and an equal weight of 1, for callers that want a
        /// weighted pick.
        /// </summary>
        public static readonly WeightedPool<TileConfigAlt> FlowerOptions;

        /// <summary>
        /// For each tile, 2D noise at a very low frequency scales a 3D noise sample; where the
        /// product exceeds y + 16 the tile is dirt, otherwise sky. Example: a 2D sample of 0.5
        /// gives an amount of 5, and a 3D sample of 0.8 gives 4, which is dirt at y = -13
        /// (threshold 3) but sky at y = 0 (threshold 16).
        /// </summary>
        public static void GenerateBaseTerrain(ChunkKey key, ChunkFacade facade, NoiseSource noiseSource) {
            TileConfiguration sky = GameContext.TileDatabase.GetTileConfiguration(Dornenor.Core.Constants.SkyCode);
            TileConfiguration dirt = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.dirt.Dirt");
            // Every tile of the chunk is written, so this pass overwrites whatever the facade held
            // there.
            for (int y = key.Y; y < key.Y + 8; y++) {
                for (int z = key.Z; z < key.Z + 8; z++) {
                    for (int x = key.X; x < key.X + 8; x++) {
                        float amount = 10f * noiseSource.Generate(x * 0.001f, z * 0.001f);
                        if (noiseSource.Generate(x * 0.02f, y * 0.02f, z * 0.02f) * amount > y + 16) {
                            facade.Write(x, y, z, dirt.MakeTile().ChunkTile);
                        }
                        else {
                            facade.Write(x, y, z, sky.MakeTile().ChunkTile);
                        }
                    }
                }
            }
        }

        public static void Grassify(ChunkKey key, ChunkFacade facade, DeterministicRandom random, NoiseSource noiseSource) {
            TileConfiguration sky = GameContext.TileDatabase.GetTileConfiguration(Dornenor.Core.Constants.SkyCode);
            TileConfiguration dirt = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.dirt.Dirt");
            TileConfiguration grass = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.grass.Grass");

            // The chunk above is prefetched because, on the top layer, y + 1 reads into the next
            // chunk up.
            facade.PrefetchChunk(new ChunkKey(key.Vector3I()));
            facade.PrefetchChunk(new ChunkKey(key.Vector3I() + new Vector3I(0, 8, 0)));

            for (int y = key.Y; y < key.Y + 8; y++) {
                for (int z = key.Z; z < key.Z + 8; z++) {
                    for (int x = key.X; x < key.X + 8; x++) {
                        // Only dirt with sky directly above it becomes grass; buried dirt stays
                        // dirt.
                        if (facade.Read(x, y, z).TileId == dirt.Mapping) {
                            if (facade.Read(x, y + 1, z).TileId == sky.Mapping) {
                                // Each sample is clamped to [-1, 1] and mapped to [0, 1]: -1 gives
                                // 0, 0 gives 0.5 and 1 gives 1. The three frequencies and one
                                // random float feed BuildVariant, so a random value is drawn only
                                // for exposed dirt tiles.
                                float sample1 = (noiseSource.Generate(x * 0.01f, z * 0.01f).Clamp(-1f, 1f) + 1f) * 0.5f;
                                float sample2 = (noiseSource.Generate(x * 0.03f, z * 0.03f).Clamp(-1f, 1f) + 1f) * 0.5f;
                                float sample3 = (noiseSource.Generate(x * 1f, z * 1f).Clamp(-1f, 1f) + 1f) * 0.5f;
                                uint variant = grass.BuildVariant(sample1, sample2, random.NextFloat(0f, 1f), sample3);
                                facade.Write(x, y, z, grass.MakeTile(variant).ChunkTile);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs before the first use of any static member and resolves all 18 flower codes through
        /// GameContext.TileDatabase, so the tile database must be loaded by then.
        /// </summary>
        static TerrainGenerator() {
            string[] flowerCodes = new[] {
                "dornenor.plant.flower.Chrysanthemum.orange",
                "dornenor.plant.flower.Chrysanthemum.red",
                "dornenor.plant.flower.Chrysanthemum.yellow",
                "dornenor.plant.flower.Daisies.pink",
                "dornenor.plant.flower.Daisies.white",
                "dornenor.plant.flower.Iris.blue",
                "dornenor.plant.flower.Lily.blue",
                "dornenor.plant.flower.Lily.orange.1",
                "dornenor.plant.flower.Lily.white",
                "dornenor.plant.flower.Pansies.blue",
                "dornenor.plant.flower.Pansies.pink",
                "dornenor.plant.flower.Roses.red",
                "dornenor.plant.flower.Roses.yellow",
                "dornenor.plant.flower.Senneti.pink",
                "dornenor.plant.flower.Senneti.pinkWhite",
                "dornenor.plant.flower.Senneti.purple",
                "dornenor.plant.flower.Bush.small",
                "dornenor.plant.flower.WildGrass",
            };

            Flowers = flowerCodes.Select(x => GameContext.TileDatabase.GetTileConfiguration(x)).ToArray();
            FlowerOptions = new WeightedPool<TileConfigAlt>(
                Flowers.Select(x => new KeyValuePair<TileConfigAlt, float>(new TileConfigAlt(x, 0u), 1f)));
        }

        /// <summary>
        /// Places a flower on a sky tile when the tile below can grow flowers, the 2D noise there
        /// is positive, and a random draw falls below configuration.FlowerAmount. Random values are
        /// consumed only after the first two checks pass, so reordering the checks changes every
        /// later pick for the same seed.
        /// </summary>
        public static void PlaceDaisies(ChunkKey key, ChunkFacade facade, DeterministicRandom random, WorldGenConfiguration configuration, NoiseSource noiseSource) {
            TileConfiguration shy = GameContext.TileDatabase.GetTileConfiguration(Dornenor.Core.Constants.SkyCode);

            facade.PrefetchChunk(new ChunkKey(key.Vector3I()));
            // The chunk below is prefetched because the bottom layer reads y - 1 from it.
            facade.PrefetchChunk(new ChunkKey(key.Vector3I() + new Vector3I(0, -8, 0)));

            TileConfigurationHolder[] map = GameContext.TileMapping;
            for (int y = key.Y; y < key.Y + 8; y++) {
                for (int z = key.Z; z < key.Z + 8; z++) {
                    for (int x = key.X; x < key.X + 8; x++) {
                        if (facade.Read(x, y, z).TileId == shy.Mapping) {
                            // Tile ids index directly into GameContext.TileMapping.
                            if (!map[facade.Read(x, y - 1, z).TileId].V.CanGrowFlowers) {
                                continue;
                            }
                            if (!(noiseSource.Generate(x * 0.1f, z * 0.1f) > 0)) {
                                continue;
                            }
                            // Example: with FlowerAmount 0.3, a draw of 0.25 places a flower,
                            // while a draw of 0.3 or more skips the tile.
                            if (random.NextFloat(0f, 1f) >= configuration.FlowerAmount) {
                                continue;
                            }
                            // The flower type is chosen by index over the 18 entries of Flowers,
                            // each with the same odds.
                            int type = random.Next(Flowers.Length);
                            uint variant = (uint)random.Next(65535);
                            TileConfiguration pick = Flowers[type];
                            // The random variant is passed through the chosen flower's
                            // MaskPlacementVariant before the tile is built.
                            variant = pick.MaskPlacementVariant(variant);
                            facade.Write(x, y, z, pick.MakeTile(variant).ChunkTile);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans sky tiles whose 3D noise is at least 0.88 and, at each one, tries whichever of the
        /// catchable and the harvestable has not yet succeeded. A true result from a helper sets
        /// its flag even when the helper wrote nothing, so each kind is tried until its first true
        /// result and then not again in this chunk.
        /// </summary>
        public static void PlaceGatherables(ChunkKey key, ChunkFacade facade, DeterministicRandom random, NoiseSource noiseSource, DayView dayView) {
            var sky = GameContext.TileDatabase.GetTileConfiguration(Dornenor.Core.Constants.SkyCode);
            var harvestables = GameContext.PlantDatabase.GetHarvestableGatherables();
            var catchables = GameContext.ItemDatabase.GetCatchableGatherables();
            // Nothing can be placed when both lists are empty, so the chunk is left out of
            // gatheringChunks.
            if (harvestables.Count == 0 && catchables.Count == 0) {
                return;
            }
            bool catchablePlaced = false;
            bool harvestablePlaced = false;

            facade.PrefetchChunk(new ChunkKey(key.Vector3I()));
            facade.PrefetchChunk(new ChunkKey(key.Vector3I() + new Vector3I(0, -8, 0)));

            for (int y = key.Y; y < key.Y + 8; y++) {
                for (int z = key.Z; z < key.Z + 8; z++) {
                    var tileLocation = new Vector3I {
                        Y = y,
                        Z = z
                    };
                    for (int x = key.X; x < key.X + 8; x++) {
                        tileLocation.X = x;
                        if (facade.Read(x, y, z).TileId != sky.Mapping) {
                            continue;
                        }
                        var noise = noiseSource.Generate(x * 0.1f, y * 0.1f, z * 0.1f);
                        if (noise < 0.88f) {
                            continue;
                        }
                        if (!catchablePlaced && catchables.Count > 0) {
                            if (PlaceCatchable(facade, random, tileLocation, false, false, dayView, WorldGenConfiguration.BiomeType.Normal)) {
                                catchablePlaced = true;
                            }
                        }
                        if (!harvestablePlaced && harvestables.Count > 0) {
                            if (PlaceHarvestable(facade, random, tileLocation, false, false, dayView, WorldGenConfiguration.BiomeType.Normal)) {
                                harvestablePlaced = true;
                            }
                        }
                        // Once both kinds have a true result, the chunk is registered and the scan
                        // ends early.
                        if (catchablePlaced && harvestablePlaced) {
                            ServerContext.ChunkActivityDatabase.Add("gatheringChunks", key);
                            return;
                        }
                    }
                }
            }
            // A chunk where only one kind returned true is still registered.
            if (catchablePlaced || harvestablePlaced) {
                ServerContext.ChunkActivityDatabase.Add("gatheringChunks", key);
            }
        }

        /// <summary>
        /// Returns true without placing anything whenever the first draw exceeds 0.2, and the
        /// caller treats that as done. Otherwise it picks a catchable for the location under
        /// constraints built from the current season, weather, festival and UTC date, each with
        /// BoostWeight set.
        /// </summary>
        internal static bool PlaceCatchable(ChunkFacade facade, DeterministicRandom random, Vector3I catchLocation, bool inVillage, bool inBuilding, DayView dayView, WorldGenConfiguration.BiomeType biome) {
            var pickConstraint = new PickConstraints();
            if (random.NextDouble() > 0.2) {
                return true;
            }

            pickConstraint.InVillage = inVillage;
            pickConstraint.InBuilding = inBuilding;
            pickConstraint.Biome = biome;
            pickConstraint.CustomBiome = null;
            pickConstraint.Season = SeasonHelper.FromInt(dayView.CurrentSeason);
            pickConstraint.Weather.Value = dayView.CurrentWeather;
            pickConstraint.Weather.BoostWeight = true;
            pickConstraint.Festival.Value = dayView.CurrentFestival;
            pickConstraint.Festival.BoostWeight = true;
            pickConstraint.Date.Value = DateTime.UtcNow;
            pickConstraint.Date.BoostWeight = true;

            if (!GameContext.GatheringDatabase.PickCatchable(facade, TileAccessFlags.None, ChunkFetchKind.LivingWorldGathering, random, catchLocation, pickConstraint, null, out var markers, out var catchable, out var catchChance)) {
                return false;
            }

            // An empty marker set is still released before returning false.
            if (markers.Count == 0) {
                Dornenor.Allocator.TileVector3IMap.Release(ref markers);
                return false;
            }

            var catchableConfig = catchable.Components.Get<GatherableComponent>().Catching;

            // Chooses one marker by counting down from a random index. The set is then cleared and
            // released before the chosen marker's tile is written.
            var modifiedRandom = random.Next(markers.Count);
            foreach (var marker in markers) {
                if (modifiedRandom != 0) {
                    modifiedRandom--;
                    continue;
                }

                markers.Clear();
                Dornenor.Allocator.TileVector3IMap.Release(ref markers);

                // With the Ignore option, the state is recorded as not spawned and no tile is
                // written.
                if (catchableConfig.InitialWorldGen == GatherableComponent.InitialSpawnOptions.Ignore) {
                    GameContext.GatheringDatabase.InitialiseCatchableState(catchLocation, dayView.CurrentDay, false, inVillage, inBuilding, biome, catchChance, "", false);
                    return true;
                }

                // Spawning requires the season, weather, festival, global and date checks to pass
                // in that order; the first failure leaves shouldSpawn false and skips the rest.
                var shouldSpawn = SeasonHelper.HasFlag(catchableConfig.Seasons, SeasonHelper.FromInt(dayView.CurrentSeason));
                if (shouldSpawn) {
                    shouldSpawn = GatheringDatabase.IsSpawnableWeather(catchableConfig.SpawnWeathers, dayView.CurrentWeather);
                }
                if (shouldSpawn) {
                    shouldSpawn = GatheringDatabase.IsSpawnableFestival(catchableConfig.SpawnFestivals, dayView.CurrentFestival);
                }
                if (shouldSpawn) {
                    shouldSpawn = GatheringDatabase.IsSpawnableGlobal(catchableConfig.Globals, null);
                }
                if (shouldSpawn) {
                    shouldSpawn = GatheringDatabase.IsSpawnableDate(DateTime.UtcNow, catchableConfig.SpawnStartDate, catchableConfig.SpawnEndDate);
                }

                if (shouldSpawn) {
                    // With the Chance option, one more draw decides: for catchChance 0.7, a draw
                    // of 0.8 spawns and a draw of 0.5 does not.
                    if (catchableConfig.InitialWorldGen == GatherableComponent.InitialSpawnOptions.Chance) {
                        shouldSpawn = (random.NextDouble() >= catchChance);
                    }
                }

                // The marker tile is written whether or not shouldSpawn is true; the flag only
                // goes into the recorded state.
                GameContext.GatheringDatabase.InitialiseCatchableState(catchLocation, dayView.CurrentDay, shouldSpawn, inVillage, inBuilding, biome, catchChance, "", false);
                facade.Write(catchLocation.X, catchLocation.Y, catchLocation.Z, marker.Value.ChunkTile);
                return true;
            }
            // Reached only if the enumeration yields fewer markers than Count reported.
            throw new Exception("Internal error, failed to select catchable");
        }

        /// <summary>
        /// Returns false only when no harvestable can be picked; every later exit returns true,
        /// whether or not a tile was written.
        /// </summary>
        internal static bool PlaceHarvestable(ChunkFacade facade, DeterministicRandom random, Vector3I tileLocation, bool inVillage, bool inBuilding, DayView dayView, WorldGenConfiguration.BiomeType biome) {
            if (!GameContext.GatheringDatabase.PickHarvestable(facade, TileAccessFlags.None, ChunkFetchKind.LivingWorldGathering, random, tileLocation, inVillage, inBuilding, biome, dayView.CurrentFestival, out var markers, out var plant)) {
                return false;
            }

            var harvestableConfig = plant.Components.Get<GatherableComponent>().Harvesting;
            var randomChance = random.NextDouble();
            // Example: with SpawnChance 0.25, a draw of 0.6 returns true with nothing written,
            // while a draw of 0.1 goes on to choose a marker.
            if (randomChance > harvestableConfig.SpawnChance) {
                return true;
            }

            var modifiedRandom = random.Next(markers.Count);
            foreach (var marker in markers) {
                if (modifiedRandom != 0) {
                    modifiedRandom--;
                    continue;
                }

                markers.Clear();
                Dornenor.Allocator.TileVector3IMap.Release(ref markers);

                // State is recorded for the chosen marker and plant before the Ignore, season,
                // weather and festival checks, so it exists even when no tile is written.
                GameContext.GatheringDatabase.InitialiseHarvestableState(tileLocation, marker.Key, plant.Code, dayView.CurrentDay, inVillage, inBuilding, biome);
                if (harvestableConfig.InitialWorldGen == GatherableComponent.InitialSpawnOptions.Ignore) {
                    return true;
                }

                if (!plant.LivesInSeason(SeasonHelper.FromInt(dayView.CurrentSeason))) {
                    return true;
                }

                if (!GatheringDatabase.IsSpawnableWeather(harvestableConfig.SpawnWeathers, dayView.CurrentWeather)) {
                    return true;
                }
                if (!GatheringDatabase.IsSpawnableFestival(harvestableConfig.SpawnFestivals, dayView.CurrentFestival)) {
                    return true;
                }

                // The Always option always writes the marker tile; any other option that passes
                // the checks writes it on a coin flip.
                if (harvestableConfig.InitialWorldGen == GatherableComponent.InitialSpawnOptions.Always || random.NextBool()) {
                    facade.Write(tileLocation.X, tileLocation.Y, tileLocation.Z, marker.Value.ChunkTile);
                }
                return true;
            }
            // Reached only if the enumeration yields fewer markers than Count reported.
            throw new Exception("Internal error, failed to select harvestable");
        }
    }
}
