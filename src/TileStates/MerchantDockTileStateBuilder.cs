/*
 * Tile-state builder for the merchant dock kind code; Instance spawns the dock entity for a tile
 * and location through MerchantDockTileStateEntityBuilder.Spawn.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.TileStates.Docks;

namespace Dornenor.TileStates
{
	public sealed class MerchantDockTileStateBuilder : ITileStateBuilder
	{
		public void Dispose()
		{
		}

		public void Load()
		{
		}

		public string Kind()
		{
			return KindCode();
		}

		public Entity Instance(Vector3I location, Tile tile, Universe universe)
		{
			return MerchantDockTileStateEntityBuilder.Spawn(universe, tile, location);
		}

		public static string KindCode()
		{
			return "dornenor.tileState.MerchantDock";
		}
	}
}
