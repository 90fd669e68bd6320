/*
 * Registers the totem tile-state kind and spawns its entity through
 * TotemTileStateEntityBuilder.Spawn, passing the whole tile and its location.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.TileStates;

namespace Dornenor.TileStates.Totems {
	class TotemTileStateBuilder : ITileStateBuilder {
		public void Dispose() {
		}

		public void Load() {
		}

		public string Kind() {
			return "dornenor.tileState.Totem";
		}

		public Entity Instance(Vector3I location, Tile tile, Universe universe) {
			return TotemTileStateEntityBuilder.Spawn(universe, tile, location);
		}
	}
}
