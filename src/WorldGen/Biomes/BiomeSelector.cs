/*
 * Declares an internal type with no members.
 */
using Plukit.Base;
using Dornenor.WorldGen.Atlas;

namespace Dornenor.WorldGen.Biomes {
    internal sealed class BiomeSelector {
    }
}
