/*
 * Registers the merchant totem tile state: instantiating a tile of this kind spawns its tile-state
 * entity at the given location through MerchantTotemTileStateEntityBuilder.Spawn.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    public sealed class MerchantTotemStateBuilder : ITileStateBuilder
    {
        public void Dispose()
        {
        }

        public void Load()
        {
        }

        public string Kind()
        {
            return "dornenor.tileState.MerchantTotem";
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe)
        {
            return MerchantTotemTileStateEntityBuilder.Spawn(universe, tile, location);
        }
    }
}
