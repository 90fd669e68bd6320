/*
 * Creates the logic and a basic painter for village totem tile-state entities, and spawns one at a
 * tile location. Spawn fills a temporary blob with the tile code, integer location, tile-centre
 * position and zero velocity. It builds the entity from that blob, frees the blob and adds the
 * entity to the universe.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.TileStates;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
	internal sealed class VillageTotemTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2 {
		EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
			return new VillageTotemTileStateEntityLogic(entity);
		}

		public void Load() {}

		public string Kind { get { return KindCode; } }

		public static string KindCode {
			get {
				return "dornenor.tileStateEntity.VillageTotem";
			}
		}

		EntityPainter IEntityPainterBuilder.Instance() {
			return new BasicTileStateEntityPainter();
		}

		/// <summary>
		/// These keys match the ones VillageTotemTileStateEntityLogic.Construct reads, so renaming
		/// a key means changing it in both places.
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
