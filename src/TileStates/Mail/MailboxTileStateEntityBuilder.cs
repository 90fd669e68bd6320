/*
 * Registers the mailbox tile-state entity kind, pairing MailboxTileStateEntityLogic with
 * MailboxTileStateEntityPainter for both sides. Spawn packs the tile's code, location, variant,
 * center position and zero velocity into a construct blob, frees it after Construct, and adds the
 * entity to the facade.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Mail {
	internal sealed class MailboxTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2 {
		/// <summary>
		/// The server flag is ignored; both sides build the same logic.
		/// </summary>
		EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
			return new MailboxTileStateEntityLogic(entity);
		}

		public void Load() {
		}

		public bool IsTileStateEntityKind() {
			return true;
		}

		public string Kind {
			get {
				return KindCode;
			}
		}

		public static string KindCode {
			get { return "dornenor.tileState.Mailbox"; }
		}

		EntityPainter IEntityPainterBuilder.Instance() {
			return new MailboxTileStateEntityPainter();
		}

		public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location) {
			var id = facade.AllocateNewEntityId();
			// The tile's configuration code, variant and center position go into the construct
			// arguments that MailboxTileStateEntityLogic.Construct reads back.
			var entity = new Entity(id, false, KindCode, true);
			var arguments = BlobAllocator.Blob(true);
			TileConfiguration config = tile.Configuration;
			arguments.SetString("tile",  config.Code);
			arguments.FetchBlob("location").SetVector3I(location);
			arguments.SetLong("variant", tile.Variant());
			arguments.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
			arguments.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
			entity.Construct(arguments, facade);
			Blob.Deallocate(ref arguments);
			facade.AddEntity(entity);
			return entity;
		}
	}
}
