/*
 * Tile-state builder for multi-sweepable tiles; Kind returns its code directly, and Instance
 * spawns the entity through MultiSweepableTileStateEntityBuilder.Spawn.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
	public sealed class MultiSweepableTileStateBuilder : ITileStateBuilder
	{
		public void Dispose()
		{
		}

		public void Load()
		{
		}

		public string Kind()
		{
			return "dornenor.tileState.MultiSweepable";
		}

		public Entity Instance(Vector3I location, Tile tile, Universe universe)
		{
			return MultiSweepableTileStateEntityBuilder.Spawn(universe, tile, location);
		}
	}
}
