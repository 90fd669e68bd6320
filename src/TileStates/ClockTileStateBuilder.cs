/*
 * Tile-state builder for the "dornenor.tileState.Clock" kind; each Instance call spawns and adds a
 * clock state entity at the tile's location.
 */
namespace Dornenor.TileStates;

using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

internal sealed class ClockTileStateBuilder : ITileStateBuilder {

	public void Dispose() {
	}

	public void Load() {
	}

	public string Kind() {
		return "dornenor.tileState.Clock";
	}

	public Entity Instance(Vector3I location, Tile tile, Universe universe) {
		return ClockTileStateEntityBuilder.Spawn(universe, tile, location);
	}
}
