/*
 * Keeps the biome builders found through the loader, keyed by their kind, and hands out one lazily
 * created Biome per kind, reused on later requests.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.WorldGen.Biomes {
    public sealed class BiomeDatabase {
        private readonly Dictionary<string, IBiomeBuilder> _builders = new Dictionary<string, IBiomeBuilder>();

        private readonly Dictionary<string, Biome> _cachedBiomes = new Dictionary<string, Biome>();

        public void Initialize() {
            Clear();

            // Each builder is loaded before it is registered; two builders reporting the same kind
            // throw from Dictionary.Add.
            foreach (var builder in Loader.Instance<IBiomeBuilder>()) {
                builder.Load();
                _builders.Add(builder.Kind(), builder);
            }
        }

        public Biome Get(string kind) {
            Biome result;
            if (_cachedBiomes.TryGetValue(kind, out result)) {
                return result;
            }

            IBiomeBuilder builder;
            if (!_builders.TryGetValue(kind, out builder)) {
                // An unknown kind throws. A newly created biome is cached, so later calls return
                // the same instance.
                throw new Exception("BiomeBuilder does not exist: " + kind);
            }
            result = builder.Create();
            _cachedBiomes.Add(kind, result);

            return result;
        }

        public void Dispose() {
            Clear();
        }

        /// <summary>
        /// Disposes and removes every registered builder.
        /// </summary>
        private void Clear() {
            foreach (var biome in _builders) {
                biome.Value.Dispose();
            }

            _builders.Clear();
        }
    }
}
