/*
 * Tile-state builder for the "dornenor.tileState.Feeder" kind. Instance hands each tile and its
 * location to FeederTileStateEntityBuilder.Spawn, while Load and Dispose do nothing.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    internal class FeederTileStateBuilder : ITileStateBuilder, IDisposable
    {
        public void Dispose()
        {
        }

        public void Load()
        {
        }

        public string Kind()
        {
            return "dornenor.tileState.Feeder";
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe)
        {
            return FeederTileStateEntityBuilder.Spawn(universe, tile, location);
        }
    }
}
