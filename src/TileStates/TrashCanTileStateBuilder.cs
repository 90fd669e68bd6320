/*
 * Tile state builder for trash cans: Instance passes the tile and location to
 * TrashCanTileStateEntityBuilder.Spawn, which creates and adds the entity. Its kind code differs
 * from the entity kind code that Spawn uses.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    public sealed class TrashCanTileStateBuilder : ITileStateBuilder {
        public void Dispose() {
        }

        public void Load() {
        }

        public string Kind() {
            return KindCode();
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe) {
            return TrashCanTileStateEntityBuilder.Spawn(universe, tile, location);
        }

        public static string KindCode() {
            return "dornenor.tileState.TrashCan";
        }
    }
}
