/*
 * Creates the logic and painter for interactable tile-state entities, and spawns one at a tile
 * location. Spawn fills a temporary blob with the tile code, the integer location, the tile-centre
 * position and zero velocity. It constructs the entity from that blob, frees the blob and adds the
 * entity to the universe.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.TileStates;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
	internal sealed class InteractableTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2 {
		EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
			return new InteractableTileStateEntityLogic(entity);
		}

		public void Load() {}

		public string Kind { get { return KindCode; } }

		public static string KindCode {
			get {
				return "dornenor.tileStateEntity.Interactable";
			}
		}

		EntityPainter IEntityPainterBuilder.Instance() {
			return new InteractableTileStateEntityPainter();
		}

		/// <summary>
		/// The blob keys must match the ones InteractableTileStateEntityLogic.Construct reads. The
		/// blob is freed right after construction, so its values must be taken out then.
		/// </summary>
		public static Entity Spawn(EntityUniverseFacade facade, TileConfiguration tile, Vector3I location) {
			EntityId entityId = facade.AllocateNewEntityId();
			Entity entity = new Entity(entityId, false, KindCode, true);
			Blob blob = BlobAllocator.Blob(true);
			blob.SetString("tile", tile.Code);
			blob.FetchBlob("location").SetVector3I(location);
			blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
			blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
			entity.Construct(blob, facade);
			Blob.Deallocate(ref blob);
			facade.AddEntity(entity);
			return entity;
		}
		public bool IsTileStateEntityKind() {
			return true;
		}
	}
}
