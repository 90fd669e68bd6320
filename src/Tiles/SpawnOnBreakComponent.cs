/*
 * Produces the items a tile yields from its "drops" pool, plus a self item made from the tile, or
 * from its RepresentativeTile configuration when that name is set. The self item is rolled against
 * "selfDropChance". The component keeps its own clone of the configuration blob, so the caller
 * keeps ownership of the blob it passed, and Dispose frees the clone. The drops can be spawned at
 * the tile centre, given to an inventory, or only listed.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using ItemEntityBuilder = Dornenor.Entities.ItemEntityBuilder;

namespace Dornenor.Tiles
{
	public sealed class SpawnOnBreakComponent : IDisposable
	{

		private readonly TileConfiguration _tile;
		private Blob _config;

		public SpawnOnBreakComponent(TileConfiguration tile, Blob config)
		{
			_tile = tile;
			_config = config.Clone();
		}
		public void SpawnInteractionDrops(Entity entity, EntityUniverseFacade facade, Vector3I position, bool attemptPickup)
		{
			SpawnPool.SpawnItems(_config.FetchBlob("drops"), entity, facade, position.ToTileCenterVector3D(), attemptPickup);
			// The self drop happens when selfDropChance is at least the random draw, so a chance
			// of 0.25 succeeds on draws up to 0.25.
			if(_config.GetDouble("selfDropChance") >= GameContext.RandomSource.NextDouble()){
				var drop = TilePlacerItemBuilder.FromMaterial(!_tile.RepresentativeTile.IsNullOrEmpty() ? GameContext.TileDatabase.GetTileConfiguration(_tile.RepresentativeTile) : _tile);
				// The AttemptPickup flag is added only when attemptPickup is true.
				ItemEntityBuilder.SpawnDroppedItem(entity, facade, new ItemStack(drop, 1), position.ToTileCenterVector3D(), Vector3D.Zero, Vector3D.UnitY, Dornenor.Entities.SpawnDroppedFlags.AchievementValid | Dornenor.Entities.SpawnDroppedFlags.SpawnJitter | (attemptPickup ? Dornenor.Entities.SpawnDroppedFlags.AttemptPickup : 0) ,-1, 0);
			}
		}

		public void GiveInteractionDrops(Entity entity, EntityUniverseFacade facade, Vector3I position)
		{
			// Same as above, but where everything needs to ultimately fit into your inventory over the floor.
			SpawnPool.AttemptGiveItems(_config.FetchBlob("drops"), entity, facade, position.ToTileCenterVector3D(), true);
			if(_config.GetDouble("selfDropChance") >= GameContext.RandomSource.NextDouble() ){
				var drop = TilePlacerItemBuilder.FromMaterial(!_tile.RepresentativeTile.IsNullOrEmpty() ? GameContext.TileDatabase.GetTileConfiguration(_tile.RepresentativeTile) : _tile);
				// Whatever the inventory cannot take is dropped at the tile centre with
				// AttemptPickup set.
				var remaining = entity.Inventory.GiveItem(new ItemStack(drop, 1), false);
				if (!remaining.IsNull())
					ItemEntityBuilder.SpawnDroppedItem(entity, facade, remaining, position.ToTileCenterVector3D(), Vector3D.Zero, Vector3D.UnitY, Dornenor.Entities.SpawnDroppedFlags.AchievementValid | Dornenor.Entities.SpawnDroppedFlags.SpawnJitter | Dornenor.Entities.SpawnDroppedFlags.AttemptPickup, -1, 0);
			}
		}

		public List<Item> GetAllDrops(bool excludeSelf)
		{
			var drops = SpawnPool.GetAllItems(_config.FetchBlob("drops"));
			//The tile itself has a chance to drop
			if (_config.GetDouble("selfDropChance") > 0d && !excludeSelf) {
				var drop = TilePlacerItemBuilder.FromMaterial(!_tile.RepresentativeTile.IsNullOrEmpty() ? GameContext.TileDatabase.GetTileConfiguration(_tile.RepresentativeTile) : _tile);
				drops.Add(drop);
			}
			return drops;
		}
		
		public void Dispose()
		{
			// Frees the clone made in the constructor.
			Blob.Deallocate(ref _config);
		}
	}
}
