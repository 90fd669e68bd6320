/*
 * Registers the dock tile-state kind and, when a dock tile needs state, spawns its entity through
 * DockTileStateEntityBuilder.Spawn; Dispose and Load do nothing.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Docks {
    public sealed class DockTileStateBuilder : ITileStateBuilder {

        public void Dispose() {
        }

        public void Load() {

        }

        public string Kind() {
            return KindCode();
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe) {
            return DockTileStateEntityBuilder.Spawn(universe, tile, location);
        }

        public static string KindCode() {
            return "dornenor.tileState.Dock";
        }
    }
}
