/*
 * Loads a stored world-generation setup from disk or builds a new island from a configuration
 * blob, and leaves the object holding the seed, random state, noise source, map dimensions,
 * structure placements, occupied regions and map data. LoadConfig reads a blob (.bsdb) for
 * settings and structure lists, then a binary map file (.bsdr) whose layout depends on the stored
 * format version. It upgrades older versions by rebuilding derived maps. GenerateIsland instead
 * runs the generation passes in a fixed order. Both paths set the seed through the same
 * reseed/noise sequence and return the spawn position and heading held in _defaultSpawn and
 * _defaultHeading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Plukit.Base;
using Simplex;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Tiles;
using IntVector2 = Plukit.Base.Vector2I;

namespace Dornenor.WorldGen {
    public partial class WorldGenConfiguration {
        /// <summary>
        /// Formats 6–9 read one MapData array and return early, re-saving the config. Formats 0–5
        /// fill separate per-channel arrays, rebuild the occupied map when needed, then pack them.
        /// Any other version throws.
        /// </summary>
        public unsafe SpawnDefaults LoadConfig(string filename) {
            // Both files share the base name and differ only in extension: settings in .bsdb, raw
            // map arrays in .bsdr.
            var configFilePath = PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, filename + ".bsdb"));
            var mapPath = PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, filename + ".bsdr"));
            // The blob is released in the finally block, so it is freed even when a version check
            // or a file read throws.
            var configBlob = BlobAllocator.Blob(true);
            try {
                using (var inputStream = AtomicFile.ReadStream(configFilePath, true)) {
                    configBlob.ReadConstructionStream(inputStream, BlobAllocator.AcquireAllocator());
                }
                var recalculateStructureMaps = false;
                // A missing "version" key reads as 0, which goes down the oldest, list-based
                // branch of the switch further on.
                CreationFormatVersion = (int)configBlob.GetLong("version", 0L);
                Logger.WriteLine("Loading world config mapping format version: v" + CreationFormatVersion);
                // Before format 7 the seed was stored as a number, so NamedSeed is just its
                // invariant text. Later formats store the string and run it through GenerateSeed,
                // the same rules used for a new world.
                if (CreationFormatVersion < 7) {
                    SeedValue = configBlob.GetLong("seed", 0L);
                    NamedSeed = SeedValue.ToString(CultureInfo.InvariantCulture);
                }
                else {
                    GenerateSeed(configBlob.GetString("seed"));
                }
                // Reseed, draw one value for the noise source, then reseed again, so later draws
                // from _random start from the seed's state and do not depend on that single draw.
                // This matches GenerateIsland, so a loaded world gets the same noise as when it
                // was created.
                _random.Reseed(SeedValue);
                NoiseSource = new NoiseSource(new Random(_random.Next()));
                _random.Reseed(SeedValue);
                WorldSize = (float)configBlob.GetDouble("worldSize", Constants.MinWorldSize);
                FarmCount = (int)configBlob.GetLong("farmCount", Constants.MinFarmCount);
                DornenorVersion = configBlob.GetString("dornenorVersion", MinimumDornenorVersion);
                // The date must parse exactly with DateTimeFormat, or ParseExact throws and the
                // load fails. Older files without the key get MinimumCreationDate.
                if (configBlob.Contains("creationDate")) {
                    CreationDate = DateTime.ParseExact(configBlob.GetString("creationDate"), DateTimeFormat, CultureInfo.InvariantCulture);
                }
                else {
                    CreationDate = MinimumCreationDate;
                }
                Size = configBlob.GetBlob("size").GetVector2I();
                // Cell count of the flat map, e.g. a Size of 512 by 384 gives 196608.
                _maxMapLength = Size.X * Size.Y;
                Offset = configBlob.GetBlob("offset").GetVector2I();
                MaxHeight = (int)configBlob.GetLong("maxHeight");
                _defaultSpawn = configBlob.GetBlob("defaultSpawn").GetVector3D();
                _horizontalChunkCount = (int)configBlob.GetLong("horizontalChunkCount", 0L);
                FlowerAmount = configBlob.GetDouble("flowerAmount", DefaultFlowerAmount);
                // Placements are spread over StructureMapBuckets separate chunk maps. GetChunkMap
                // picks the bucket for a given key, so every read and write must go through it.
                _structureMaps = new ChunkKeyMap<List<StructurePlacement>>[StructureMapBuckets];
                for (var i = 0; i < _structureMaps.Length; ++i) {
                    _structureMaps[i] = new ChunkKeyMap<List<StructurePlacement>>();
                }
                foreach (var entry in configBlob.GetList("structureMap")) {
                    var configEntry = entry.Blob();
                    var key = configEntry.GetBlob("key").GetVector3I();
                    // The filter keeps only entries whose template lookup does not throw and logs
                    // the missing name otherwise, with the full exception only under a debugger.
                    // The Select then looks the template up a second time.
                    var structurePlacements = new List<StructurePlacement>(configEntry.GetList("placements").Where(e => {
                        var eBlob = e.Blob();
                        string structureKey = null;
                        try {
                            structureKey = eBlob.GetString("template");
                            ServerContext.StructureDatabase.GetTemplate(structureKey);
                            return true;
                        } catch (Exception ex) {
                            if(Debugger.IsAttached)
                                Logger.LogException("missing template: " + structureKey, ex);
                            else
                                Logger.WriteLine("Missing template: " + structureKey);
                        }
                        return false;
                    }).Select(e => {
                        var eBlob = e.Blob();
                        return new StructurePlacement {
                            Template = ServerContext.StructureDatabase.GetTemplate(eBlob.GetString("template")),
                            Location = eBlob.GetBlob("location").GetVector3I(),
                            Rotation = (uint)eBlob.GetDouble("rotation"),
                            TryPlace = eBlob.GetBool("tryPlace", false)
                        };
                    }));
                    // A lookup that returns null instead of throwing passes the filter, so such
                    // placements are dropped here.
                    structurePlacements.RemoveAll(p => p.Template == null);
                    var chunkKey = new ChunkKey(key);
                    // Each stored chunk key gets a fresh list. The Add call sees a duplicate key
                    // as it would any other.
                    GetChunkMap(chunkKey).Add(chunkKey, structurePlacements);
                }
                var structureLocations = new List<OccupiedRegion>();
                foreach (var entry in configBlob.FetchList("occupiedLocations")) {
                    var region = entry.Blob();
                    // Entries without "minWorldLocation" are skipped entirely rather than given a
                    // default region.
                    if(!region.Contains("minWorldLocation")) continue;
                    structureLocations.Add(new OccupiedRegion {
                        Min = region.GetBlob("minWorldLocation").GetVector3I(),
                        Max = region.GetBlob("maxWorldLocation").GetVector3I(),
                        AllowExtraGeneration = region.GetBool("allowExtraGeneration"),
                        AllowBiomeGeneration = region.GetBool("allowBiomeGeneration", true),
                        AllowGatherableGeneration = region.GetBool("allowGatherableGeneration", true)
                    });
                }
                // Files older than format 8 get their off-map features regenerated from the
                // bundled worldGen.config. Both this branch and the next set
                // recalculateStructureMaps, so formats 6–9 are always saved back.
                if(CreationFormatVersion < 8) {
                    var structureConfigurationFile = BlobResourceLoader.FetchBlob(GameContext.Resources, "worldGen.config");
                    var structuresBlob = structureConfigurationFile.GetBlob("structures");
                    var structures = new List<StructureGen>();
                    var spawnOverrides = new List<SpawnOverride>();
                    var occupiedVillageLocation = new HashSet<IntVector2>();
                    var featurePools = GetFeaturePools(structuresBlob);
                    // New off-map regions are appended to structureLocations, so they land in
                    // _structureLocations along with the loaded ones.
                    FillWithFeatures(featurePools.Where(x => x.Kind == StructureKind.FeatureOffmap), structures, occupiedVillageLocation, structureLocations, spawnOverrides);
                    CreateStructurePlacementMaps(structures);
                    Blob.Deallocate(ref structureConfigurationFile);
                    // Reseeding after placement keeps later random draws independent of how many
                    // values feature placement used.
                    _random.Reseed(SeedValue);
                    recalculateStructureMaps = true;
                }
                else {
                    var structureConfigurationFile = BlobResourceLoader.FetchBlob(GameContext.Resources, "worldGen.config");
                    var structuresBlob = structureConfigurationFile.GetBlob("structures");
                    var structures = new List<StructureGen>();
                    var spawnOverrides = new List<SpawnOverride>();
                    var occupiedVillageLocation = new HashSet<IntVector2>();
                    var featurePools = GetFeaturePools(structuresBlob);
                    // The filter is lazy. Any() runs it and stops at the first off-map pool whose
                    // structures appear in none of the loaded placements. Each check scans every
                    // placement in every bucket.
                    var featurePoolsOfValidTemplates = featurePools.Where(x => {
                        if(x.Kind != StructureKind.FeatureOffmap)
                            return false;
                        for(int i = 0; i < _structureMaps.Length; i++) {
                            foreach(var pair in _structureMaps[i]) {
                                foreach(var ep in pair.Value) {
                                    if(ep.Template == null) continue;
                                    if(x.Pool.ContainsStructure(ep.Template)) return false;
                                }
                            }
                        }
                        return true;
                    });
                    if(featurePoolsOfValidTemplates.Any()) {
                        // When such a pool exists, FillWithFeatures receives every off-map pool,
                        // not only the filtered ones.
                        FillWithFeatures(featurePools.Where(x => x.Kind == StructureKind.FeatureOffmap), structures, occupiedVillageLocation, structureLocations, spawnOverrides);
                        CreateStructurePlacementMaps(structures);
                    }
                    Blob.Deallocate(ref structureConfigurationFile);
                    _random.Reseed(SeedValue);
                    recalculateStructureMaps = true;
                }
                // Converted only after the feature pass, so both loaded and newly placed regions
                // are included.
                _structureLocations = structureLocations.ToArray();
                var villageLocations = new List<OccupiedRegion>();
                foreach (var entry in configBlob.FetchList("villageLocations")) {
                    var village = entry.Blob();
                    if(!village.Contains("minWorldLocation")) continue;
                    villageLocations.Add(
                        new OccupiedRegion {
                            Min = village.GetBlob("minWorldLocation").GetVector3I(),
                            Max = village.GetBlob("maxWorldLocation").GetVector3I(),
                            AllowExtraGeneration = village.GetBool("allowExtraGeneration"),
                            AllowBiomeGeneration = village.GetBool("allowBiomeGeneration", false),
                            AllowGatherableGeneration = village.GetBool("allowGatherableGeneration", true)
                        }
                    );
                }
                _villageLocations = villageLocations.ToArray();
                // Runs once both _structureLocations and _villageLocations are final, since it
                // works from these region arrays.
                DetermineLocationsBounds();
                if (CreationFormatVersion >= 6) {
                    // Nested inside the format-6 check, so 6 through 9 read the packed map and
                    // anything above 9 fails before the map file is opened.
                    if (CreationFormatVersion > 9) {
                        throw new Exception("Invalid worldGen data version: " + CreationFormatVersion);
                    }
                    else {
                        using (var stream = AtomicFile.ReadStream(mapPath, true)) {
                            // The map file starts with a VLQ element count, then the raw MapData
                            // bytes. Pinning with fixed stops the collector moving the array while
                            // ReadBinary copies sizeof(MapData) times that count into it.
                            WorldMap = new MapData[(int)stream.ReadVlq()];
                            fixed (MapData* ptr = WorldMap) {
                                stream.ReadBinary(ptr, sizeof(MapData) * WorldMap.Length);
                            }
                        }
                    }
                    // The file written is Constants.WorldGenFile, whatever name was passed in.
                    if(recalculateStructureMaps) SaveConfig(Constants.WorldGenFile);
                    return new SpawnDefaults {
                        SpawnLocation = _defaultSpawn,
                        SpawnHeading = _defaultHeading
                    };
                }
                // Formats 0–5 keep each channel as a separate array. Every element count comes
                // first, then the payloads in the same order, so reads must follow the file's
                // order exactly.
                switch (CreationFormatVersion) {
                    case 0: {
                        // Format 0 keeps its maps as lists inside the config blob and does not
                        // open the map file.
                        _heightMap = configBlob.GetList("heightmap").Select(entry => (float)entry.GetDouble()).ToArray();
                        _surfaceAltMap = configBlob.GetList("surfaceAltMap").Select(entry => (float)entry.GetDouble()).ToArray();
                        _pathMap = configBlob.GetList("pathMap").Select((e) => e.GetBool() ? PathMask.IsPath : PathMask.NoPath).ToArray();
                        // Biome and stipple arrays are sized from the path map and left zeroed, so
                        // every cell keeps biome value 0.
                        _biomeMap = new byte[_pathMap.Length];
                        _biomeStippleMap = new bool[_biomeMap.Length];
                        break;
                    }
                    case 1: {
                        using (var stream = AtomicFile.ReadStream(mapPath, true)) {
                            // Format 1 stores the path map as one bool per byte, converted below
                            // to PathMask.IsPath or NoPath.
                            var pathMap = new bool[(int)stream.ReadVlq()];
                            _heightMap = new float[(int)stream.ReadVlq()];
                            _surfaceAltMap = new float[(int)stream.ReadVlq()];
                            fixed (bool* ptr = pathMap) {
                                stream.ReadBinary(ptr, pathMap.Length);
                            }
                            fixed (float* ptr = _heightMap) {
                                // Floats are read as 4 bytes each, so the byte count is four times
                                // the element count.
                                stream.ReadBinary(ptr, 4 * _heightMap.Length);
                            }
                            fixed (float* ptr = _surfaceAltMap) {
                                stream.ReadBinary(ptr, 4 * _surfaceAltMap.Length);
                            }
                            _pathMap = new PathMask[pathMap.Length];
                            for (var i = 0; i < _pathMap.Length; ++i) _pathMap[i] = pathMap[i] ? PathMask.IsPath : PathMask.NoPath;
                        }
                        _biomeMap = new byte[_pathMap.Length];
                        _biomeStippleMap = new bool[_biomeMap.Length];
                        break;
                    }
                    case 2: {
                        byte[] pathMap;
                        using (var stream = AtomicFile.ReadStream(mapPath, true)) {
                            pathMap = new byte[(int)stream.ReadVlq()];
                            _heightMap = new float[(int)stream.ReadVlq()];
                            _surfaceAltMap = new float[(int)stream.ReadVlq()];
                            fixed (byte* ptr = pathMap) {
                                stream.ReadBinary(ptr, pathMap.Length);
                            }
                            fixed (float* ptr = _heightMap) {
                                stream.ReadBinary(ptr, 4 * _heightMap.Length);
                            }
                            fixed (float* ptr = _surfaceAltMap) {
                                stream.ReadBinary(ptr, 4 * _surfaceAltMap.Length);
                            }
                        }
                        // Format 2 stores path and waypoint flags packed in one byte, decoded by
                        // IsPathV0 and HasWaypointV0 into PathMask flags. Cells with neither flag
                        // stay at the zero value.
                        _pathMap = new PathMask[pathMap.Length];
                        for (var i = 0; i < pathMap.Length; ++i) {
                            if (IsPathV0(pathMap[i])) _pathMap[i] |= PathMask.IsPath;
                            if (HasWaypointV0(pathMap[i])) _pathMap[i] |= PathMask.HasWaypoint;
                        }
                        _biomeMap = new byte[_pathMap.Length];
                        _biomeStippleMap = new bool[_biomeMap.Length];
                        // Format 2 files hold no biome data, so biomes are recomputed from a noise
                        // source seeded from Offset, which rebuilds the same biomes each time the
                        // same file loads.
                        var forestNoiseSource = new NoiseSource(Offset.X, Offset.Y, Offset.X, 0.28f, 0.002f, 5);
                        for (var i = 0; i < _biomeMap.Length; ++i) {
                            var location = To2D(i, Size.X) + Offset;
                            // Forest is checked first, then meadow; a cell that is neither becomes
                            // Normal.
                            _biomeMap[i] = IsForestV1(forestNoiseSource, location.X, location.Y) ? (byte)BiomeType.Forest : IsMeadowV1(forestNoiseSource, location.X, location.Y) ? (byte)BiomeType.Meadow : (byte)BiomeType.Normal;
                            // Uses the world NoiseSource, which is why it had to be rebuilt from
                            // the seed before this switch.
                            _biomeStippleMap[i] = IsBiomeAllowedStippleV1(NoiseSource, location.X, location.Y);
                        }
                        break;
                    }
                    case 3: {
                        byte[] pathMap;
                        using (var stream = AtomicFile.ReadStream(mapPath, true)) {
                            // Format 3 adds stored stipple and biome arrays ahead of the path map,
                            // so nothing is recomputed, but paths still use the packed byte
                            // layout.
                            _biomeStippleMap = new bool[(int)stream.ReadVlq()];
                            _biomeMap = new byte[(int)stream.ReadVlq()];
                            pathMap = new byte[(int)stream.ReadVlq()];
                            _heightMap = new float[(int)stream.ReadVlq()];
                            _surfaceAltMap = new float[(int)stream.ReadVlq()];
                            fixed (bool* ptr = _biomeStippleMap) {
                                stream.ReadBinary(ptr, _biomeStippleMap.Length);
                            }
                            fixed (byte* ptr = _biomeMap) {
                                stream.ReadBinary(ptr, _biomeMap.Length);
                            }
                            fixed (byte* ptr = pathMap) {
                                stream.ReadBinary(ptr, pathMap.Length);
                            }
                            fixed (float* ptr = _heightMap) {
                                stream.ReadBinary(ptr, 4 * _heightMap.Length);
                            }
                            fixed (float* ptr = _surfaceAltMap) {
                                stream.ReadBinary(ptr, 4 * _surfaceAltMap.Length);
                            }
                        }
                        _pathMap = new PathMask[pathMap.Length];
                        for (var i = 0; i < pathMap.Length; ++i) {
                            if (IsPathV0(pathMap[i])) _pathMap[i] |= PathMask.IsPath;
                            if (HasWaypointV0(pathMap[i])) _pathMap[i] |= PathMask.HasWaypoint;
                        }
                        break;
                    }
                    case 4: {
                        using (var stream = AtomicFile.ReadStream(mapPath, true)) {
                            _biomeStippleMap = new bool[(int)stream.ReadVlq()];
                            _biomeMap = new byte[(int)stream.ReadVlq()];
                            // From format 4 the path map is read straight into PathMask values,
                            // with one byte per element.
                            _pathMap = new PathMask[(int)stream.ReadVlq()];
                            _heightMap = new float[(int)stream.ReadVlq()];
                            _surfaceAltMap = new float[(int)stream.ReadVlq()];
                            fixed (bool* ptr = _biomeStippleMap) {
                                stream.ReadBinary(ptr, _biomeStippleMap.Length);
                            }
                            fixed (byte* ptr = _biomeMap) {
                                stream.ReadBinary(ptr, _biomeMap.Length);
                            }
                            fixed (PathMask* ptr = _pathMap) {
                                stream.ReadBinary(ptr, _pathMap.Length);
                            }
                            fixed (float* ptr = _heightMap) {
                                stream.ReadBinary(ptr, 4 * _heightMap.Length);
                            }
                            fixed (float* ptr = _surfaceAltMap) {
                                stream.ReadBinary(ptr, 4 * _surfaceAltMap.Length);
                            }
                        }
                        break;
                    }
                    case 5: {
                        using (var stream = AtomicFile.ReadStream(mapPath, true)) {
                            _biomeStippleMap = new bool[(int)stream.ReadVlq()];
                            _biomeMap = new byte[(int)stream.ReadVlq()];
                            _pathMap = new PathMask[(int)stream.ReadVlq()];
                            // Format 5 adds the occupied-indices map, four bytes per entry, which
                            // is why only older formats rebuild it below.
                            _occupiedIndicesMap = new uint[(int)stream.ReadVlq()];
                            _heightMap = new float[(int)stream.ReadVlq()];
                            _surfaceAltMap = new float[(int)stream.ReadVlq()];
                            fixed (bool* ptr = _biomeStippleMap) {
                                stream.ReadBinary(ptr, _biomeStippleMap.Length);
                            }
                            fixed (byte* ptr = _biomeMap) {
                                stream.ReadBinary(ptr, _biomeMap.Length);
                            }
                            fixed (PathMask* ptr = _pathMap) {
                                stream.ReadBinary(ptr, _pathMap.Length);
                            }
                            fixed (uint* ptr = _occupiedIndicesMap) {
                                stream.ReadBinary(ptr, 4 * _occupiedIndicesMap.Length);
                            }
                            fixed (float* ptr = _heightMap) {
                                stream.ReadBinary(ptr, 4 * _heightMap.Length);
                            }
                            fixed (float* ptr = _surfaceAltMap) {
                                stream.ReadBinary(ptr, 4 * _surfaceAltMap.Length);
                            }
                        }
                        break;
                    }
                    // Reached by negative versions, as 6 and above have already returned or
                    // thrown.
                    default:
                        throw new Exception("Invalid worldGen data version: " + CreationFormatVersion);
                }
                if (CreationFormatVersion < 5) {
                    // Every cell starts as OccupiedEmptyMask, then each village and structure
                    // region is stamped with its index. Structures go last, so where regions
                    // overlap the structure is written last.
                    _occupiedIndicesMap = new uint[_heightMap.Length];
                    for (var i = 0; i < _occupiedIndicesMap.Length; ++i) _occupiedIndicesMap[i] = OccupiedEmptyMask;
                    for (var i = 0; i < _villageLocations.Length; ++i) {
                        var villageLocation = _villageLocations[i];
                        var size = villageLocation.Max - villageLocation.Min;
                        // World X and Z become map coordinates by subtracting Offset, e.g. Min
                        // (110, 5, 220) with Offset (100, 200) gives (10, 20). The width and depth
                        // come from Max minus Min.
                        var min2D = new IntVector2(villageLocation.Min.X - Offset.X, villageLocation.Min.Z - Offset.Y);
                        MarkRegionOccupied(true, i, min2D.X, min2D.Y, size.X, size.Z);
                    }
                    for (var i = 0; i < _structureLocations.Length; ++i) {
                        var structureLocation = _structureLocations[i];
                        var size = structureLocation.Max - structureLocation.Min;
                        var min2D = new IntVector2(structureLocation.Min.X - Offset.X, structureLocation.Min.Z - Offset.Y);
                        MarkRegionOccupied(false, i, min2D.X, min2D.Y, size.X, size.Z);
                    }
                }
                // Packing runs only after every separate channel, including the occupied map, is
                // filled. Cleanup comes after it.
                PackWorldMap();
                Cleanup();
                return new SpawnDefaults {
                    SpawnLocation = _defaultSpawn,
                    SpawnHeading = _defaultHeading
                };
            }
            finally {
                Blob.Deallocate(ref configBlob);
            }
        }

        /// <summary>
        /// Whole integers, including a leading sign or surrounding whitespace, are used as the seed
        /// directly, e.g. "42" gives 42. Any other non-empty text is hashed, and null or empty
        /// draws a random long.
        /// </summary>
        private void GenerateSeed(string seed) {
            // NamedSeed never stays null, so the TryParse below always gets a string.
            NamedSeed = seed ?? "";
            long numb;
            if(long.TryParse(NamedSeed, NumberStyles.Integer, CultureInfo.InvariantCulture, out numb))
                SeedValue = numb;
            else if(!string.IsNullOrEmpty(seed))
                SeedValue = NamedSeedHash(seed);
            else
                SeedValue = GameContext.RandomSource.NextLong();
            // With an empty seed the random value's text becomes the name, so saving and reloading
            // reproduces the same SeedValue through TryParse.
            if(string.IsNullOrEmpty(NamedSeed))
                NamedSeed = SeedValue.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value string.GetHashCode gives under Mono (Marvin with Mono's fixed seed), computed
        /// here because that hash differs between runtimes and a reloaded named seed must give the
        /// same value it was created with.
        /// </summary>
        private static int NamedSeedHash(string seed) {
            uint p0 = 12874512, p1 = 0;
            void Mix() {
                p1 ^= p0; p0 = (p0 << 20) | (p0 >> 12);
                p0 += p1; p1 = (p1 << 9) | (p1 >> 23);
                p1 ^= p0; p0 = (p0 << 27) | (p0 >> 5);
                p0 += p1; p1 = (p1 << 19) | (p1 >> 13);
            }
            var i = 0;
            // Characters are taken two at a time into one 32-bit word, e.g. "abc" mixes 'a' and
            // 'b' together and leaves i at 2.
            for(; i + 1 < seed.Length; i += 2) {
                p0 += seed[i] | (uint)seed[i + 1] << 16;
                Mix();
            }
            // An odd leftover character is added with a marker bit. For even lengths, including
            // empty, only the end marker is added, so "ab" and "abc" end differently.
            p0 += i < seed.Length ? 0x800000u | seed[i] : 0x80u;
            Mix();
            Mix();
            // The result is an int, so a hashed name gives at most 2^32 distinct seeds even though
            // SeedValue is a long.
            return (int)(p0 ^ p1);
        }

        /// <summary>
        /// The steps run in a fixed order: terrain, spawn farm, villages, spawn extras, mountain
        /// and smoothing, paths, biomes, then the remaining features and final adjustments. Later
        /// steps read the locations and maps that earlier ones left in fields.
        /// </summary>
        public SpawnDefaults GenerateIsland(Blob config, string seed, float? worldSize, int? farmCount) {
            GenerateSeed(seed);
            // Missing values fall back to the minimums and are capped at the maximums. Values
            // below the minimum are not raised.
            WorldSize = Math.Min(worldSize ?? Constants.MinWorldSize, Constants.MaxWorldSize);
            FarmCount = Math.Min(farmCount ?? Constants.MinFarmCount, Constants.MaxFarmCount);
            // Same reseed, draw and reseed sequence as LoadConfig, so a world reloaded from its
            // seed gets the same NoiseSource.
            _random.Reseed(SeedValue);
            NoiseSource = new NoiseSource(new Random(_random.Next()));
            _random.Reseed(SeedValue);
            DornenorVersion = Properties.ContentRootVersion;
            CreationDate = DateTime.UtcNow;
            var islandSize = config.FetchBlob("islandSize").GetVector2I();
            var islandOffset = config.FetchBlob("islandOffset").GetVector2I();
            // Island dimensions scale by WorldSize and truncate, e.g. islandSize (1000, 800) at
            // 1.5 gives Size (1500, 1200).
            Size = new IntVector2((int)(islandSize.X * WorldSize), (int)(islandSize.Y * WorldSize));
            Offset = new IntVector2((int)(islandOffset.X * WorldSize), (int)(islandOffset.Y * WorldSize));
            FlowerAmount = config.GetDouble("flowerAmount", DefaultFlowerAmount);
            // Set before the map passes, which work over Size.X times Size.Y cells.
            _maxMapLength = Size.X * Size.Y;
            var heightResult = GenerateHeightMap(config.GetBlob("height"));
            GenerateColourationMap(config.GetBlob("colouration"));
            var structureConfigurationFile = config.GetBlob("structures");
            var structures = new List<StructureGen>();
            var spawnOverrides = new List<SpawnOverride>();
            var occupiedVillageLocation = new HashSet<IntVector2>();
            var structureLocations = new List<OccupiedRegion>();
            var featurePools = GetFeaturePools(structureConfigurationFile);
            var villagePools = GetVillagePools(structureConfigurationFile);
            Pair<StructureGen?, IntVector2> farmCenter;
            // The spawn farm is placed first, and its centre returned in farmCenter anchors
            // village placement and the mountain.
            FillWithSpawnFeatures(featurePools.Where(x => x.Kind == StructureKind.SpawnFarm), structures, occupiedVillageLocation, structureLocations, spawnOverrides, out farmCenter);
            SpawnVillage spawnVillage;
            var villagePaths = FillWithVillages(villagePools, structures, farmCenter, occupiedVillageLocation, structureLocations, spawnOverrides, out spawnVillage);
            // Extras need both the village paths and the chosen spawn village, so they must follow
            // FillWithVillages.
            FillWithSpawnExtraFeatures(featurePools.Where(x => x.Kind == StructureKind.SpawnFarmExtras), villagePaths, structures, farmCenter, spawnVillage, occupiedVillageLocation, structureLocations, spawnOverrides);
            _structureLocations = structureLocations.ToArray();
            // The occupation map is built here so the mountain, anti-aliasing and path passes can
            // see the farm, village and extra regions.
            GenerateOccupationIndexMap(_villageLocations, _structureLocations);
            GenerateMountain(heightResult.Item1, heightResult.Item2, farmCenter, heightResult.Item3, occupiedVillageLocation);
            AntiAliasHeightMapV2(occupiedVillageLocation);
            var paths = GeneratePaths(villagePaths, occupiedVillageLocation);
            GenerateBiomeMap(config.GetBlob("biomes"));
            AdjustBiomeMap();
            // Ordinary and off-map features are placed only after biomes exist. Their new regions
            // need the array and occupation map rebuilt, which the next two calls do.
            FillWithFeatures(featurePools.Where(x => x.Kind == StructureKind.Feature || x.Kind == StructureKind.FeatureOffmap), structures, occupiedVillageLocation, structureLocations, spawnOverrides);
            _structureLocations = structureLocations.ToArray();
            GenerateOccupationIndexMap(_villageLocations, _structureLocations);
            SmoothOccupiedBorders(structures);
            SmoothPaths(paths, occupiedVillageLocation);
            // Biomes are adjusted a second time because feature placement, border smoothing and
            // path smoothing ran since the first pass.
            AdjustBiomeMap();
            AdjustLocationHeights(structures, spawnOverrides);
            // Runs after all regions are final, as in LoadConfig, before the map is packed.
            DetermineLocationsBounds();
            PackWorldMap();
            Cleanup();
            return new SpawnDefaults {
                SpawnLocation = _defaultSpawn,
                SpawnHeading = _defaultHeading
            };
        }
    }
}
