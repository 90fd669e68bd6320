using Plukit.Base;
using Dornenor.Tiles;

namespace Dornenor.Destruction
{
    /// <summary>
    /// A tile queued on a destruction entity: where it is, the tile expected there (a changed
    /// cell is skipped), and the step from which it may break.
    /// </summary>
    public struct DestructionRequest
    {
        public Timestep Timestep;
        public Vector3I Position;
        public Tile Tile;
    }
}
