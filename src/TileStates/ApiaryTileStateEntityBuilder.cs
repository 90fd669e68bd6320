/*
 * Creates and registers the entity that backs an apiary tile state, and supplies its logic and
 * painter. Spawn allocates an id and fills a temporary blob with the tile code, location, variant,
 * tile-centre position, zero velocity and current day. It then constructs the entity from that
 * blob, frees the blob and adds the entity to the universe.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    internal class ApiaryTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2 {

        public String Kind => KindCode;
        public static String KindCode => "dornenor.tileStateEntity.Apiary";

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
            return new ApiaryTileStateEntityLogic(entity);
        }

        public void Load() {
        }

        EntityPainter IEntityPainterBuilder.Instance() {
            return new ApiaryTileStateEntityPainter();
        }

        /// <summary>
        /// A fresh entity id is allocated on each call, so spawning twice for one tile gives two
        /// separate entities. The blob exists only for the Construct call and is deallocated
        /// straight after it.
        /// </summary>
        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location) {
            var entityId = facade.AllocateNewEntityId();
            var entity = new Entity(entityId, false, KindCode, true);
            var blob = BlobAllocator.Blob(true);

            blob.SetString("tile", tile.Configuration.Code);
            blob.FetchBlob("location").SetVector3I(location);
            blob.SetLong("variant", tile.Variant());
            blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            // Stores the day-night cycle day at spawn time alongside the tile data.
            blob.SetLong("day", facade.DayNightCycle().Day);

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
