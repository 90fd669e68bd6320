/*
 * Supplies the totem tile-state entity kind. KindCode names the spawned entity, and the builder
 * hands out a TotemTileStateEntityLogic for its logic and a TotemTileStateEntityPainter for
 * drawing. Spawn packs the tile code, location, variant, tile-centre position and zero velocity
 * into a blob before constructing the entity.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Totems
{
	internal class TotemTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2, IEntityLogicBuilder
	{
		public string Kind
		{
			get
			{
				return TotemTileStateEntityBuilder.KindCode;
			}
		}

		public static string KindCode
		{
			get
			{
				return "dornenor.tileStateEntity.Totem";
			}
		}

		EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
		{
			return new TotemTileStateEntityLogic(entity);
		}

		public void Load()
		{
		}

		EntityPainter IEntityPainterBuilder.Instance()
		{
			return new TotemTileStateEntityPainter();
		}

		public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
		{
			EntityId entityId = facade.AllocateNewEntityId();
			Entity entity = new Entity(entityId, false, TotemTileStateEntityBuilder.KindCode, true);
			Blob blob = BlobAllocator.Blob(true);
			blob.SetString("tile", tile.Configuration.Code);
			blob.FetchBlob("location").SetVector3I(location);
			blob.SetLong("variant", (long)tile.Variant());
			blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
			blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
			// The blob only feeds Construct, so it is released right after and before the entity
			// is added to the universe.
			entity.Construct(blob, facade);
			Blob.Deallocate(ref blob);
			facade.AddEntity(entity);
			return entity;
		}

		public bool IsTileStateEntityKind()
		{
			return true;
		}
	}
}
