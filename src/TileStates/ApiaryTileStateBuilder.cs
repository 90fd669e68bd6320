using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {

    /// <summary>
    /// Maps the "dornenor.tileState.Apiary" tile state to an apiary entity spawned at the tile.
    /// </summary>
    internal class ApiaryTileStateBuilder : ITileStateBuilder {

        public void Dispose() {
        }

        public void Load() {
        }

        public String Kind() {
            return "dornenor.tileState.Apiary";
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe) {
            return ApiaryTileStateEntityBuilder.Spawn(universe, tile, location);
        }
    }
}
