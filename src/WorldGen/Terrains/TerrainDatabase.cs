/*
 * Empty internal class; it declares no members.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;
using Vector3I = Plukit.Base.Vector3I;

namespace Dornenor.WorldGen.Terrains {
    internal sealed class TerrainDatabase {
    }
}
