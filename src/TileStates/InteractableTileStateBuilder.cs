/*
 * Tile-state builder for the interactable kind: for a tile location, it spawns an interactable
 * tile-state entity from that tile's configuration. Dispose and Load do nothing.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    public sealed class InteractableTileStateBuilder : ITileStateBuilder  {
        public void Dispose() { }

        public void Load() { }

        public string Kind() {
            return "dornenor.tileState.Interactable";
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe) {
            return InteractableTileStateEntityBuilder.Spawn(universe, tile.Configuration, location);
        }
    }
}
