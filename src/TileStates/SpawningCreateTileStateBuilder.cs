/*
 * Registers the spawning crate tile state under the entity builder's KindCode. Instantiating a
 * tile of this kind spawns its crate entity through SpawningCrateTileStateEntityBuilder.Spawn.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    public sealed class SpawningCreateTileStateBuilder : ITileStateBuilder
    {
        public void Dispose()
        {
        }

        public void Load()
        {
        }

        public string Kind()
        {
            return SpawningCrateTileStateEntityBuilder.KindCode;
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe)
        {
            return SpawningCrateTileStateEntityBuilder.Spawn(universe, tile, location);
        }
    }
}
