/*
 * Registers the tile-state builder for kind "dornenor.tileState.LuckyBox". Load and Dispose do
 * nothing, and Instance hands the universe, tile and location to the lucky box entity builder's
 * Spawn.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{

    internal sealed class LuckyBoxTileStateBuilder : ITileStateBuilder, IDisposable
    {
        #region IDisposable implementation
        public void Dispose()
        {

        }
        #endregion

        #region ITileStateBuilder implementation
        public void Load()
        {

        }

        public string Kind()
        {
            return "dornenor.tileState.LuckyBox";
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe)
        {
            return LuckyBoxTileStateEntityBuilder.Spawn(universe, tile, location);
        }
        #endregion
    }
}
