/*
 * Registers the goal tile-state kind and, for each goal tile, spawns an entity through
 * GoalTileStateEntityBuilder.Spawn.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    internal sealed class GoalTileStateBuilder : ITileStateBuilder
    {
        public void Dispose() { }
        public void Load() { }

        public string Kind()
        {
            // This kind string for the tile state is different from the entity kind code that
            // GoalTileStateEntityBuilder uses.
            return "dornenor.tileState.Goal";
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe)
        {
            return GoalTileStateEntityBuilder.Spawn(universe, tile, location);
        }
    }
}
