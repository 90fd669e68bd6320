/*
 * Builds merchant dock tile-state entities. Spawn packs the tile code, variant, location and zero
 * velocity into a construction blob, constructs the entity and adds it to the universe. The two
 * explicit interface methods hand out a merchant logic and a merchant painter for each entity.
 */
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.TileStates.Docks;
using Plukit.Base;

namespace Dornenor.TileStates {
	internal sealed class MerchantDockTileStateEntityBuilder : DockTileStateEntityBuilder, IEntityPainterBuilder, IEntityLogicBuilder {
		EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
			return new MerchantDockTileStateEntityLogic(entity);
		}

		public new void Load() {
			base.Load();
		}

		EntityPainter IEntityPainterBuilder.Instance() {
			return new MerchantDockTileStateEntityPainter(this);
		}

		/// <summary>
		/// Declared new, so this hides the base Kind rather than overriding it; code holding a
		/// DockTileStateEntityBuilder reference reads the base value.
		/// </summary>
		public new string Kind {
            get {
				return KindCode;
            }
		}

        public static new string KindCode {
            get {
                return "dornenor.tileStateEntity.MerchantDock";
            }
        }

        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location) {
            var entityId = facade.AllocateNewEntityId();

            var entity = new Entity(entityId, false, KindCode, true);
            var blob = BlobAllocator.Blob(true);
            blob.SetString("tile", tile.Configuration.Code);
            blob.SetLong("variant", tile.Variant());
            blob.FetchBlob("location").SetVector3I(location);
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            entity.Construct(blob, facade);
            Blob.Deallocate(ref blob);

            facade.AddEntity(entity);

            return entity;
        }
    }
}
