/*
 * Supplies the sign entity kind with its logic and painter, and spawns new sign entities from a
 * tile.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Dornenor.Logic;
using Dornenor.Draw;
using Dornenor.EntityActions;

namespace Dornenor.TileStates.Sign {
	internal class SignTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2 {
		public string Kind => KindCode;

		public void Load() { }

		EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
			return new SignTileStateEntityLogic(entity);
		}

		EntityPainter IEntityPainterBuilder.Instance() {
			return new SignTileStateEntityPainter();
		}

	    /// <summary>
	    /// Builds a temporary config holding the tile code, location, variant, tile centre as
	    /// position and zero velocity. It constructs the entity from that config, frees the blob,
	    /// then adds the entity. The config has no data key, so construction gives the sign fresh
	    /// default text placement.
	    /// </summary>
	    public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location) {
	        var entityId = facade.AllocateNewEntityId();
	        var entity = new Entity(entityId, false, KindCode, true);

	        var config = BlobAllocator.Blob(true);
	        config.SetString("tile", tile.Configuration.Code);
	        config.FetchBlob("location").SetVector3I(location);
	        config.SetLong("variant", tile.Variant());
	        config.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
	        config.FetchBlob("velocity").SetVector3D(Vector3D.Zero);

	        entity.Construct(config, facade);

	        Blob.Deallocate(ref config);

	        facade.AddEntity(entity);

	        return entity;
	    }

		public static string KindCode {
			get {
				return "dornenor.tileStateEntity.Sign";
			}
		}

		public bool IsTileStateEntityKind() {
			return true;
		}
	}
}
