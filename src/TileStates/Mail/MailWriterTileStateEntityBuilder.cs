/*
 * Builds mail-writer entities. The logic builder makes a MailWriterTileStateEntityLogic, the
 * painter builder reuses the mail-sender painter, and Spawn creates, constructs and adds an entity
 * for a tile.
 */
using Plukit.Base;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Mail {
	/// <summary>
	/// Creates the logic and painter for mail-writer entities and spawns one for a placed tile.
	/// </summary>
	internal class MailWriterTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2 {

		public string Kind {
			get {
				return KindCode;
			}
		}

		EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
			return new MailWriterTileStateEntityLogic(entity);
		}

		public void Load() {
		}

		EntityPainter IEntityPainterBuilder.Instance() {
			return new MailSenderTileStateEntityPainter();
		}

		public static string KindCode {
			get { return "dornenor.tileStateEntity.MailWriter"; }
		}

		public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location) {
			var id = facade.AllocateNewEntityId();
			var entity = new Entity(id, false, KindCode, true);
			// The arguments carry the tile code, location, variant, tile-centre position and zero
			// velocity. The blob is freed right after Construct, so the logic must copy what it
			// needs there.
			var arguments = BlobAllocator.Blob(true);
			arguments.SetString("tile", tile.Configuration.Code);
			arguments.FetchBlob("location").SetVector3I(location);
			arguments.SetLong("variant", tile.Variant());
			arguments.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
			arguments.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
			entity.Construct(arguments, facade);
			Blob.Deallocate(ref arguments);
			// The entity is added to the universe only after it has been constructed.
			facade.AddEntity(entity);
			return entity;
		}

		public bool IsTileStateEntityKind() {
			return true;
		}
	}
}
