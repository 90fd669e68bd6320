/*
 * Registers the object tile-state entity kind, giving it ObjectTileStateEntityLogic and
 * ObjectTileStateEntityPainter instances, and spawns such entities for a tile. Spawn fills a
 * construction blob with the tile's mapping, the location, the tile-centre position and zero
 * velocity. It then constructs the entity from that blob, frees the blob and adds the entity to
 * the universe.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    internal sealed class ObjectTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2 {
        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
            return new ObjectTileStateEntityLogic(entity);
        }

        public void Load() {}
        public string Kind => KindCode;

        public static string KindCode => "dornenor.tileState.Object";

        EntityPainter IEntityPainterBuilder.Instance() {
            return new ObjectTileStateEntityPainter();
        }

        public static Entity Spawn(EntityUniverseFacade facade, TileConfiguration tile, Vector3I location) {
            var entityId = facade.AllocateNewEntityId();
            var entity = new Entity(entityId, false, KindCode, true);

            var blob = BlobAllocator.Blob(true);
            // Passing the mapping makes ObjectTileStateEntityLogic.Construct take its mapping
            // branch instead of the tile-code lookup.
            blob.SetLong("tileMapping", tile.Mapping);
            blob.FetchBlob("location").SetVector3I(location);
            blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            entity.Construct(blob, facade);
            // The blob is freed only after Construct has read it and before the entity joins the
            // universe.
            Blob.Deallocate(ref blob);
            facade.AddEntity(entity);
            return entity;
        }

        public bool IsTileStateEntityKind() {
            return true;
        }
    }
}
