/*
 * Tile-state builder for the "dornenor.tileState.FrameAnimated" kind; Instance spawns a state
 * entity for the tile at the given location through FrameAnimatedTileStateEntityBuilder.
 */
namespace Dornenor.TileStates;

using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

public sealed class FrameAnimatedTileStateBuilder : ITileStateBuilder {

	public void Dispose() {
	}

	public void Load() {
	}

	public string Kind() {
		return "dornenor.tileState.FrameAnimated";
	}

	public Entity Instance(Vector3I location, Tile tile, Universe universe) {
		return FrameAnimatedTileStateEntityBuilder.Spawn(universe, tile, location);
	}
}
