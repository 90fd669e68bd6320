/*
 * Tile-state builder for the merchant sell box: Kind reports the static kind code, and Instance
 * hands entity creation for a tile and location to MerchantSellBoxTileStateEntityBuilder.Spawn.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Sky;
using Dornenor.Tiles;
using Dornenor.TileStates.Docks;

namespace Dornenor.TileStates
{
	public sealed class MerchantSellBoxTileStateBuilder : ITileStateBuilder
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
			return MerchantSellBoxTileStateEntityBuilder.Spawn(universe, tile, location);
		}

		public static string KindCode()
		{
			return "dornenor.tileState.MerchantSellBox";
		}
	}
}
