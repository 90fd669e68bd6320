/*
 * Registers the sign tile-state kind and, for each placed sign tile, spawns its sign entity at the
 * tile's location.
 */
using Plukit.Base;
using Dornenor.Tiles;
using Dornenor.Logic;

namespace Dornenor.TileStates.Sign {
	internal class SignTileStateBuilder : ITileStateBuilder {

		public void Dispose() { }
		public void Load() { }

		public string Kind() {
			return "dornenor.tileState.Sign";
		}

		public Entity Instance(Vector3I location, Tile tile, Universe universe) {
			return SignTileStateEntityBuilder.Spawn(universe, tile, location);
		}
	}
}
