using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    /// <summary>
    /// Maps the "dornenor.tileState.QuestAnimated" tile state to a quest animated entity spawned at
    /// the tile.
    /// </summary>
    internal class QuestAnimatedTileStateBuilder : ITileStateBuilder {
        public void Dispose() {
        }

        public void Load() {
        }

        public string Kind() {
            return "dornenor.tileState.QuestAnimated";
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe) {
            return QuestAnimatedTileStateEntityBuilder.Spawn(universe, tile, location);
        }
    }
}
