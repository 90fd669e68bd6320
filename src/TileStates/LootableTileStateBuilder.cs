/*
 * Tile-state builder for lootable tiles. Instance hands the tile and location to
 * LootableTileStateEntityBuilder.Spawn, which creates and registers the backing entity.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates{
	sealed class LootableTileStateBuilder : ITileStateBuilder, IDisposable{
		public void Dispose(){ }

		public void Load(){ }

		public string Kind(){
			return "dornenor.tileState.Lootable";
		}

		public Entity Instance(Vector3I location, Tile tile, Universe universe){
			return LootableTileStateEntityBuilder.Spawn(universe, tile, location);
		}
	}
}
