/*
 * Tile-state builder for the "dornenor.tileState.Quest" kind. Instance hands each tile and its
 * location to QuestTileStateEntityBuilder.Spawn, while Load and Dispose do nothing.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    internal class QuestTileStateBuilder : ITileStateBuilder, IDisposable
    {
        public void Dispose()
        {
        }

        public void Load()
        {
        }

        public string Kind()
        {
            return "dornenor.tileState.Quest";
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe)
        {
            return QuestTileStateEntityBuilder.Spawn(universe, tile, location);
        }
    }
}
