/*
 * Registers the shop counter tile state kind. For each placed tile it spawns the entity through
 * ShopCounterTileStateEntityBuilder.Spawn, and Load and Dispose have nothing to do.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Docks
{
    public sealed class ShopCounterTileStateBuilder : ITileStateBuilder
    {
        public void Dispose()
        {

        }

        public void Load()
        {

        }

        public string Kind()
        {
            return KindCode();
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe)
        {
            return ShopCounterTileStateEntityBuilder.Spawn(universe, tile, location);
        }

        public static string KindCode()
        {
            return "dornenor.tileState.ShopCounter";
        }
    }
}
