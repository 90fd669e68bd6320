/*
 * Registers the tile-state builder for kind "dornenor.tileState.QuestPlant". Load and Dispose do
 * nothing, and Instance hands the universe, tile and location to
 * QuestPlantTileStateEntityBuilder.Spawn, which creates and adds the entity.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{

    internal class QuestPlantTileStateBuilder : ITileStateBuilder, IDisposable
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
            return "dornenor.tileState.QuestPlant";
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe)
        {
            return QuestPlantTileStateEntityBuilder.Spawn(universe, tile, location);
        }
        #endregion
    }
}
