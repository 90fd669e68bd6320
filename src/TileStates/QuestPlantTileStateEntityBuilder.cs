/*
 * Creates quest plant tile-state entities and supplies their logic and painter under one kind
 * code. Spawn packs the tile code, location, variant, tile-center position and zero velocity into
 * a temporary blob. It lets the entity construct from that blob, frees the blob, then adds the
 * entity to the universe.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates { 
    internal class QuestPlantTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2, IEntityLogicBuilder {
        public string Kind {
            get {
                return KindCode;
            }
        }

        /// <summary>
        /// Static so that Spawn can stamp the kind without a builder instance; the Kind property
        /// returns the same value.
        /// </summary>
        public static string KindCode {
            get {
                return "dornenor.tileStateEntity.QuestPlant";
            }
        }

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
            return new QuestPlantTileStateEntityLogic(entity);
        }

        public void Load() {
        }


        EntityPainter IEntityPainterBuilder.Instance() {
            return new QuestPlantTileStateEntityPainter();
        }

        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location) {
            var id = facade.AllocateNewEntityId();
            var entity = new Entity(id, false, KindCode, true);

            var arguments = BlobAllocator.Blob(true);
            arguments.SetString("tile", tile.Configuration.Code);
            arguments.FetchBlob("location").SetVector3I(location);
            arguments.SetLong("variant", tile.Variant());
            arguments.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
            arguments.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            entity.Construct(arguments, facade);
            // The blob is released only after Construct. The logic's Construct reads each of the
            // five keys set above.
            Blob.Deallocate(ref arguments);
            facade.AddEntity(entity);
            return entity;
        }

        public bool IsTileStateEntityKind() {
            return true;
        }
    }
}
