/*
 * Dock-based entity kind for trash cans. It reuses the dock builder and the dock painter, creates
 * TrashCanTileStateEntityLogic, and spawns an entity for a tile. Spawn fills a temporary blob with
 * tile code, variant, location and zero velocity. It constructs the entity from that blob, frees
 * the blob, and then adds the entity to the universe.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.TileStates.Docks;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    internal sealed class TrashCanTileStateEntityBuilder : DockTileStateEntityBuilder, IEntityPainterBuilder, IEntityLogicBuilder2 {
        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
            return new TrashCanTileStateEntityLogic(entity);
        }

        /// <summary>
        /// Declared new so it hides the base member, and it only forwards to the dock builder's
        /// Load.
        /// </summary>
        public new void Load() {
            base.Load();
        }
        
        EntityPainter IEntityPainterBuilder.Instance() {
            return new DockTileStateEntityPainter(this);
        }

        public string Kind {
            get { return KindCode; }
        }

        public static string KindCode {
            get { return "dornenor.tileStateEntity.TrashCan"; }
        }

        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location) {
            var id = facade.AllocateNewEntityId();
            var entity = new Entity(id, false, KindCode, true);

            var blob = BlobAllocator.Blob(true);
            blob.SetString("tile", tile.Configuration.Code);
            blob.SetLong("variant", tile.Variant());
            blob.FetchBlob("location").SetVector3I(location);
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);

            // The blob is freed only after Construct has read it.
            entity.Construct(blob, facade);
            Blob.Deallocate(ref blob);

            facade.AddEntity(entity);
            return entity;
        }
    }
}
