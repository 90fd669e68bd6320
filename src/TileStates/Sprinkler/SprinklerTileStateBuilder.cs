/*
 * Registers the sprinkler tile-state kind, and for each requested instance delegates entity
 * creation to SprinklerTileStateEntityBuilder.Spawn, passing universe, tile and location.
 */
using Plukit.Base;
using System;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Sprinkler
{
	internal class SprinklerTileStateBuilder : ITileStateBuilder, IDisposable
	{
		public void Dispose()
		{
		}

		public void Load()
		{
		}

		public string Kind()
		{
			return "dornenor.tileState.Sprinkler";
		}

		public Entity Instance(Vector3I location, Tile tile, Universe universe)
		{
			return SprinklerTileStateEntityBuilder.Spawn(universe, tile, location);
		}
	}
}
