/*
 * Creates the entity behind a lootable tile and supplies that entity's logic and painter. Spawn is
 * the entry point: it allocates an id, packs the tile code, location and variant into a blob,
 * constructs the entity from that blob and adds it to the universe.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates{
	sealed class LootableTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2, IEntityLogicBuilder{
		public string Kind{
			get{ return KindCode; }
		}

		public static string KindCode{
			get{ return "dornenor.tileStateEntity.Lootable"; }
		}

		/// <summary>
		/// The server flag is ignored, so the same logic type is used on both sides.
		/// </summary>
		EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server){
			return new LootableTileStateEntityLogic(entity);
		}

		public void Load(){ }

		EntityPainter IEntityPainterBuilder.Instance(){
			return new LootableTileStateEntityPainter();
		}

		public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location){
			var id = facade.AllocateNewEntityId();
			var entity = new Entity(id, false, KindCode, true);
			var blob = BlobAllocator.Blob(true);
			blob.SetString("tile", tile.Configuration.Code);
			blob.FetchBlob("location").SetVector3I(location);
			blob.SetLong("variant", (long)tile.Variant());
			entity.Construct(blob, facade);
			// The blob is freed only after Construct has consumed it.
			Blob.Deallocate(ref blob);
			facade.AddEntity(entity);
			return entity;
		}

		public bool IsTileStateEntityKind(){ return true; }
	}
}
