/*
 * Registers the village totem tile-state kind and, for a given tile, spawns a village totem entity
 * at that location from the tile's configuration.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.TileStates;

namespace Dornenor.TileStates {
	public sealed class VillageTotemStateBuilder : ITileStateBuilder {
		public void Dispose() {
		}

		public void Load() {
		}

		public string Kind() {
			return "dornenor.tileState.VillageTotem";
		}

		public Entity Instance(Vector3I location, Tile tile, Universe universe) {
			return VillageTotemTileStateEntityBuilder.Spawn(universe, tile.Configuration, location);
		}
	}
}
