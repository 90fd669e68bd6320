/*
 * Registers the catchable tile state under the entity builder's kind code and creates each
 * instance through CatchableTileStateEntityBuilder.Spawn at the tile's location.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    internal sealed class CatchableTileStateBuilder : ITileStateBuilder
    {
        public void Dispose()
        {
        }

        public void Load()
        {
        }

        public string Kind()
        {
            return CatchableTileStateEntityBuilder.KindCode;
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe)
        {
            return CatchableTileStateEntityBuilder.Spawn(universe, tile, location);
        }
    }
}
