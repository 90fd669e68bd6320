/*
 * Base for biomes that generate one chunk stage at a time and sample an atlas of float layers.
 * Generate seeds a pooled deterministic random from the chunk hash and world seed, runs the
 * PreGeneration hook, then dispatches to one overridable stage by generation level. Subclasses
 * configure Map, name the layers they need with SetupLayers, and read them by position through
 * QueryLayers. QueryLayers generates each 512 by 512 atlas tile once and caches its layers.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Server;
using Dornenor.Tiles;
using Dornenor.WorldGen.Atlas;
using Dornenor.WorldGen.Terrains;

namespace Dornenor.WorldGen.Biomes {
    public class Biome {
        protected readonly AtlasMap Map = new AtlasMap();
        private readonly Vector3ICacheMap<Wrapper<AtlasLayer>[]> _cache = new Vector3ICacheMap<Wrapper<AtlasLayer>[]>(5000, 60000, 4, 8, true);
        /// <summary>
        /// Maps each layer name given to SetupLayers to its index in the cached layer arrays.
        /// </summary>
        private readonly Dictionary<string, int> _cacheMapping = new Dictionary<string, int>();
        /// <summary>
        /// Chunk Y of the chunk most recently passed to Generate, kept for subclasses.
        /// </summary>
        protected int YOffset;

        private string[] _layers;

        public void Generate(ChunkKey key, ChunkFacade facade, ChunkGenerationLevel level, WorldGenConfiguration configuration, DayView dayView) {
            YOffset = key.Y;
            var random = Allocator.DeterministicRandomAllocator.Allocate();
            var seed = 0L;
            if (configuration != null) {
                seed = configuration.SeedValue;
            }
            // XOR with the world seed makes the sequence depend on both the chunk and the world,
            // so regenerating the same chunk with the same seed repeats it exactly.
            random.Reseed(key.UniqueHash ^ seed);
            var noiseSource = configuration.NoiseSource;

            PreGeneration(key, facade, random, noiseSource, configuration, dayView);

            // Exactly one stage runs per call; PostBuildings, PostTrees and DeprecatedShrubs do
            // nothing beyond PreGeneration.
            switch (level) {
                case ChunkGenerationLevel.BaseTerrain: GenerateBaseTerrain(key, facade, random, noiseSource, configuration, dayView); break;
                case ChunkGenerationLevel.Grassify: Grassify(key, facade, random, noiseSource, configuration, dayView); break;
                case ChunkGenerationLevel.GroundDecoration: PlaceDaisies(key, facade, random, noiseSource, configuration, dayView); break;
                case ChunkGenerationLevel.Buildings: GenerateBuildings(key, facade, random, noiseSource, configuration, dayView); break;
                case ChunkGenerationLevel.PostBuildings: break;
                case ChunkGenerationLevel.Paths: GeneratePaths(key, facade, random, noiseSource, configuration, dayView); break;
                case ChunkGenerationLevel.Trees: GenerateTrees(key, facade, random, noiseSource, configuration, dayView); break;
                case ChunkGenerationLevel.PostTrees: break;
                case ChunkGenerationLevel.DeprecatedShrubs: break;
                case ChunkGenerationLevel.Gatherables: PlaceGatherables(key, facade, random, noiseSource, configuration, dayView); break;
            }
            Allocator.DeterministicRandomAllocator.Release(ref random);
        }

        protected virtual void PreGeneration(ChunkKey key, ChunkFacade facade, DeterministicRandom random, Simplex.NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView) {
            
        }

        protected virtual void GenerateBaseTerrain(ChunkKey key, ChunkFacade facade, DeterministicRandom random, Simplex.NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView) {
            TerrainGenerator.GenerateBaseTerrain(key, facade, noiseSource);
        }

        protected virtual void GenerateBuildings(ChunkKey key, ChunkFacade facade, DeterministicRandom random, Simplex.NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView) {

        }

        protected virtual void GeneratePaths(ChunkKey key, ChunkFacade facade, DeterministicRandom random, Simplex.NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView) {

        }

        protected virtual void Grassify(ChunkKey key, ChunkFacade facade, DeterministicRandom random, Simplex.NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView) {
            TerrainGenerator.Grassify(key, facade, random, noiseSource);
        }

        protected virtual void PlaceDaisies(ChunkKey key, ChunkFacade facade, DeterministicRandom random, Simplex.NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView) {
            TerrainGenerator.PlaceDaisies(key, facade, random, configuration, noiseSource);
        }

        protected virtual void GenerateTrees(ChunkKey key, ChunkFacade facade, DeterministicRandom random, Simplex.NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView) {
            
        }

        protected virtual void PlaceGatherables(ChunkKey key, ChunkFacade facade, DeterministicRandom random, Simplex.NoiseSource noiseSource, WorldGenConfiguration configuration, DayView dayView) {
            TerrainGenerator.PlaceGatherables(key, facade, random, noiseSource, dayView);
        }

        /// <summary>
        /// Parameters arrive as z then x and are passed on as x then z.
        /// </summary>
        public virtual uint GenerateVariant(TileConfiguration tileConfig, int z, int x, float rotation) {
            return ColourationGenerator.GenerateColourVariant(tileConfig, x, z, rotation);
        }

        /// <summary>
        /// result must be at least as long as materials. Named materials get a holder for their
        /// tile configuration, and null names clear the slot's V instead.
        /// </summary>
        public void FetchMaterials(string[] materials, TileConfigurationHolder[] result) {
            for (var i = 0; i < materials.Length; i++) {
                var material = materials[i];
                if (material != null) {
                    result[i] = new TileConfigurationHolder(GameContext.TileDatabase.GetTileConfiguration(material));
                } else {
                    result[i].V = null;
                }
            }
        }

        /// <summary>
        /// Fills each query with the value of its layer at world position x, z.
        /// </summary>
        protected void QueryLayers(int x, int z, Wrapper<Query>[] query) {
            // Arithmetic shift gives floor division by 512, so negative positions land in the
            // right tile: x=1030 gives tile 2, and x=-1 gives tile -1.
            var cx = x >> AtlasConstants.SideShift;
            var cz = z >> AtlasConstants.SideShift;

            Wrapper<AtlasLayer>[] layers;

            // The lock guards both the cache and the single shared Map, whose Layers dictionary is
            // filled and then cleared during generation.
            lock (_cache) {
                _cache.TryGetValue(new Vector3I(cx, cz, 0), out layers);
                if (layers == null) {
                    // On a cache miss, the atlas is generated at tile offset (cx, cz) with seed 0.
                    // The references of the layers named in SetupLayers are kept, then Map is
                    // cleared; a name the atlas didn't produce throws here.
                    Map.Generate(cx, cz, 0);
                    layers = new Wrapper<AtlasLayer>[_layers.Length];
                    for (var j = 0; j < _layers.Length; j++) {
                        layers[j] = new Wrapper<AtlasLayer>(Map.Layers[_layers[j]]);
                    }
                    _cache[new Vector3I(cx, cz, 0)] = layers;
                    Map.Cleanup();
                }
            }
            
            // Local cell within the tile: 1030 & 511 = 6, and -1 & 511 = 511.
            cx = x & AtlasConstants.SideMask; // x % 512
            cz = z & AtlasConstants.SideMask; // z % 512

            foreach (var q in query) {
                // Binding -1 means unresolved; the first lookup stores the layer's index in the
                // query so later calls skip the name lookup. The layer's x index is world x, and
                // its y index is world z.
                if (q.Value.Binding == -1) {
                    q.Value.Binding = _cacheMapping[q.Value.Key];
                }
                q.Value.Value = layers[q.Value.Binding].Value[cx, cz];
            }
        }

        /// <summary>
        /// Must run before QueryLayers. Registering a name that is already registered throws from
        /// Dictionary.Add.
        /// </summary>
        protected void SetupLayers(params string[] layers) {
            _layers = layers;
            for (var i = 0; i < _layers.Length; i++) {
                _cacheMapping.Add(_layers[i], i);
            }
        }

        /// <summary>
        /// One named sample request, reusable across calls so its resolved Binding is kept.
        /// </summary>
        public sealed class Query {
            public string Key;
            public int Binding;
            public float Value;

            public Query(string key) {
                Binding = -1;
                Key = key;
            }
        }
    }
}
