/*
 * Empty internal class that declares no members, state or behavior.
 */
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Server;
using Vector3I = Plukit.Base.Vector3I;

namespace Dornenor.WorldGen.Terrains {
    internal sealed class Terrain {
    }
}
