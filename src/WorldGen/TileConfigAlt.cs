/*
 * Pairs a tile configuration with an alt number so both travel as one value.
 */
using Dornenor.Tiles;

namespace Dornenor.WorldGen {
    internal struct TileConfigAlt {
        public readonly TileConfiguration Config;
        public readonly uint Alt;

        public TileConfigAlt(TileConfiguration config, uint alt) {
            Config = config;
            Alt = alt;
        }
    }
}
