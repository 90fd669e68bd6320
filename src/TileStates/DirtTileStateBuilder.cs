/*
 * Registers the dirt tile-state kind: asking for an instance at a location spawns a new dirt
 * tile-state entity there through the entity builder, using the tile's configuration, while
 * loading and disposal do nothing.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    public sealed class DirtTileStateBuilder : ITileStateBuilder, IDisposable {
        public void Dispose() {
        }

        public void Load() {
        }

        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "dornenor.tileState.Dirt";
        }

        public Entity Instance(Vector3I location, Tile tile, Universe universe)
        {
            return DirtTileStateEntityBuilder.Spawn(universe, tile.Configuration, location);
        }
    }
}
