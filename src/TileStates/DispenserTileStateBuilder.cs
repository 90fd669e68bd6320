/*
 * Tile-state builder for the "dornenor.tileState.Dispenser" kind. Instance hands each tile and its
 * location to DispenserTileStateEntityBuilder.Spawn, while Load and Dispose do nothing.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    internal class DispenserTileStateBuilder : ITileStateBuilder, IDisposable
    {
        public void Dispose()
        {
        }

        public void Load()
        {
        }

        public string Kind()
        {
            return "dornenor.tileState.Dispenser";
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe)
        {
            return DispenserTileStateEntityBuilder.Spawn(universe, tile, location);
        }
    }
}
