/*
 * Registers the door tile-state kind and, when asked for an instance at a tile location, spawns
 * the door entity through DoorTileStateEntityBuilder.Spawn; Load and Dispose do nothing.
 */
using System;
using Plukit.Base;

namespace Dornenor.TileStates {
    public sealed class DoorTileStateBuilder : ITileStateBuilder, IDisposable {

        public void Load() {
        }

        public void Dispose() {
        }

        public string Kind() {
            return "dornenor.tileState.DoorTileState";
        }

        public Logic.Entity Instance(Vector3I location, Tiles.Tile tile, Logic.Universe universe) {
            return DoorTileStateEntityBuilder.Spawn(universe, tile, location);
        }
    }
}
