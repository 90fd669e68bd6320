/*
 * Creates the entity behind a quest animated tile state and supplies its quest animated logic and
 * painter. Spawn writes the tile code, location, variant, tile-centre position and zero velocity
 * into a temporary blob. It then constructs the entity from that blob, frees the blob and
 * registers the entity with the universe.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    internal class QuestAnimatedTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2 {

        public String Kind => KindCode;
        public static String KindCode => "dornenor.tileStateEntity.QuestAnimated";

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
            return new QuestAnimatedTileStateEntityLogic(entity);
        }

        public void Load() {
        }

        EntityPainter IEntityPainterBuilder.Instance() {
            return new QuestAnimatedTileStateEntityPainter();
        }

        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location) {
            // A fresh id is allocated on each call, so calling Spawn twice for one tile creates
            // two separate entities.
            var entityId = facade.AllocateNewEntityId();
            var entity = new Entity(entityId, false, KindCode, true);
            var blob = BlobAllocator.Blob(true);

            blob.SetString("tile", tile.Configuration.Code);
            blob.FetchBlob("location").SetVector3I(location);
            blob.SetLong("variant", tile.Variant());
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
