/*
 * Persists the world-generation configuration to disk and checks whether a saved copy is present.
 * SaveConfig writes two files under the local content directory, both named from the same base
 * filename. The first is a ".bsdb" metadata blob holding the seed, sizes, spawn point, structure
 * placements and occupied regions. The second is a ".bsdr" file holding the raw bytes of the
 * WorldMap array. Each file is built in memory and then handed to AtomicFile. CanLoadConfig
 * reports true only when both files exist, since neither is enough alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Plukit.Base;
using Simplex;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Gatherables;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.Voxel;
using VectorMath = Plukit.Base.VectorMath;

namespace Dornenor.WorldGen {
    public partial class WorldGenConfiguration {
        /// <summary>
        /// Written as the "version" entry of every saved blob; raise it whenever the saved layout
        /// changes.
        /// </summary>
        private const int FormatVersion = 9;
        public Plukit.Base.Vector2I Size { get; private set; }
        public Plukit.Base.Vector2I Offset { get; private set; }
        public MapData[] WorldMap { get; private set; }
        public int MaxHeight { get; private set; }
        private int _maxMapLength;
        public double FlowerAmount { get; private set; }
        private const double DefaultFlowerAmount = 1.0;

        public NoiseSource NoiseSource { get; private set; }
        private const int IndicesPerChunk = 64;
        private int _horizontalChunkCount;
        private float[] _heightMap;
        private float[] _surfaceAltMap;
        public const float SurfaceAltGrass = 0.5f;
        public const float SurfaceAltDirt = 0.9f;

        private ChunkKeyMap<List<StructurePlacement>>[] _structureMaps;
        private const int StructureMapBuckets = 5;

        private OccupiedRegion[] _structureLocations;
        private OccupiedRegion[] _villageLocations;

        private uint[] _occupiedIndicesMap;
        /// <summary>
        /// Entries of _occupiedIndicesMap are packed: the top byte holds the village part and the
        /// low 24 bits hold the structure part. For example, 0x03000010 gives 3 after masking and
        /// shifting by 24, and 0x10 after masking with OccupiedStructureMask.
        /// </summary>
        private const uint OccupiedVillageMask = 0xFF000000;
        private const int OccupiedVillageShift = 24;
        private const uint OccupiedStructureMask = 0x00FFFFFF;
        /// <summary>
        /// All 32 bits set, so this value can never be the result of packing a village part shifted
        /// by 24 with a structure part below 0x01000000.
        /// </summary>
        private const uint OccupiedEmptyMask = 0xFFFFFFFF;

        public string NamedSeed { get; private set; }

        private PathMask[] _pathMap;
        private int _pathWidth;

        private int _tilesPerLightpost;

        public float WorldSize { get; private set; }
        public int FarmCount { get; private set; }

        public string DornenorVersion { get; private set; }
        public DateTime CreationDate { get; private set; }
        public int CreationFormatVersion { get; private set; }
        public long SeedValue;

        public const string MinimumDornenorVersion = "20171030233357803";

        private byte[] _biomeMap;
        private bool[] _biomeStippleMap;

        private List<int> _randomIndices;

        private const bool AllowGatherablesDefault = true;
        private const bool ColourationDefaultValue = false;

        public const int OceanLevel = 0;
        public const int BeachLevel = 3;

        private List<Pair<Pair<BiomeType, BiomeType>, List<int>>> _biomeUnionIndices;

        /// <summary>
        /// Used with the invariant culture so the saved creation date string doesn't depend on the
        /// machine's locale.
        /// </summary>
        public const string DateTimeFormat = "yyyyMMddHHmmss";

        public unsafe void SaveConfig(string filename) {
            var metaFile = Plukit.Base.PathFacade.GetFullPath(Plukit.Base.PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, filename + ".bsdb"));
            var dataFile = Plukit.Base.PathFacade.GetFullPath(Plukit.Base.PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, filename + ".bsdr"));

            var blob = BlobAllocator.Blob(true);

            // Stamped before writing so the in-memory object reports the format it was just saved
            // in.
            CreationFormatVersion = FormatVersion;
            blob.SetLong("version", CreationFormatVersion);
            blob.SetString("seed", NamedSeed);
            blob.SetDouble("worldSize", WorldSize);
            blob.SetLong("farmCount", FarmCount);
            blob.SetString("dornenorVersion", DornenorVersion);
            blob.SetString("creationDate", CreationDate.ToString(DateTimeFormat, CultureInfo.InvariantCulture));

            blob.FetchBlob("size").SetVector2I(Size);
            blob.FetchBlob("offset").SetVector2I(Offset);
            blob.SetLong("maxHeight", MaxHeight);
            blob.FetchBlob("defaultSpawn").SetVector3D(this._defaultSpawn);
            blob.SetLong("horizontalChunkCount", this._horizontalChunkCount);
            blob.SetDouble("flowerAmount", FlowerAmount);

            // Every bucket appends to the same "structureMap" list, so buckets are flattened and
            // which bucket an entry came from is not stored; each entry keeps its chunk key and
            // its placements.
            foreach(var structureMap in _structureMaps) {
                blob.FetchList("structureMap").AddRange(structureMap.Select(x => {
                    var entry = BlobAllocator.ListEntry();
                    var map = entry.Blob();
                    map.FetchBlob("key").SetVector3I(x.Key.Vector3I());
                    map.FetchList("placements").AddRange(x.Value.Select(v => {
                        var output = BlobAllocator.ListEntry();
                        var placement = output.Blob();
                        placement.SetString("template", v.Template.Code);
                        placement.FetchBlob("location").SetVector3I(v.Location);
                        // The rotation enum is stored as its integer value, so renumbering the
                        // enum changes the meaning of saved files.
                        placement.SetLong("rotation", (int) v.Rotation);
                        placement.SetBool("tryPlace", v.TryPlace);
                        return output;
                    }));
                    return entry;
                }));
            }

            blob.FetchList("occupiedLocations").AddRange(_structureLocations.Select(x => {
                var entry = BlobAllocator.ListEntry();
                var occupied = entry.Blob();
                occupied.FetchBlob("minWorldLocation").SetVector3I(x.Min);
                occupied.FetchBlob("maxWorldLocation").SetVector3I(x.Max);
                occupied.SetBool("allowExtraGeneration", x.AllowExtraGeneration);
                occupied.SetBool("allowBiomeGeneration", x.AllowBiomeGeneration);
                occupied.SetBool("allowGatherableGeneration", x.AllowGatherableGeneration);
                return entry;
            }));

            // Unlike structure locations, village entries don't store allowBiomeGeneration.
            blob.FetchList("villageLocations").AddRange(_villageLocations.Select(x => {
                var entry = BlobAllocator.ListEntry();
                var occupied = entry.Blob();
                occupied.FetchBlob("minWorldLocation").SetVector3I(x.Min);
                occupied.FetchBlob("maxWorldLocation").SetVector3I(x.Max);
                occupied.SetBool("allowExtraGeneration", x.AllowExtraGeneration);
                occupied.SetBool("allowGatherableGeneration", x.AllowGatherableGeneration);
                return entry;
            }));

            using (var stream = new MemoryStream()) {
                blob.WriteFull(stream);
                // Rewind so AtomicFile reads the buffered blob from its start rather than from the
                // end position left by WriteFull.
                stream.Seek(0, SeekOrigin.Begin);
                AtomicFile.WriteStream(metaFile, stream);
            }

            using (var stream = new MemoryStream()) {
                // The element count is written as a variable-length prefix before the raw bytes,
                // so a reader knows how many MapData records follow.
                stream.WriteVlq(WorldMap.Length);
                fixed(MapData* map = WorldMap) {
                    // Copies the struct array's memory directly, sizeof(MapData) × Length bytes.
                    // If MapData were 8 bytes and there were 1000 entries, that is 8000 bytes
                    // after the prefix. Any change to MapData's fields or layout therefore makes
                    // saved data files unreadable.
                    stream.WriteBinary(map, sizeof(MapData) * WorldMap.Length);
                }
                stream.Seek(0, SeekOrigin.Begin);
                AtomicFile.WriteStream(dataFile, stream);
            }

            // Frees the blob only after both files are written, since its contents were already
            // serialized into the first stream.
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// Builds the same two paths as SaveConfig and needs both files, because the metadata and
        /// the map data are only useful together.
        /// </summary>
        public static bool CanLoadConfig(string filename) {
            var metaFile = Plukit.Base.PathFacade.GetFullPath(Plukit.Base.PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, filename + ".bsdb"));
            var dataFile = Plukit.Base.PathFacade.GetFullPath(Plukit.Base.PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, filename + ".bsdr"));

            return Plukit.Base.PathFacade.FileExists(metaFile) && Plukit.Base.PathFacade.FileExists(dataFile);
        }
    }
}
