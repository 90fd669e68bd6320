/*
 * Registers the multi-sweepable tile state entity kind, creates its logic and painter, and spawns
 * such an entity for a tile. Spawn fills a temporary blob with the arguments that
 * MultiSweepableTileStateEntityLogic.Construct reads. It constructs the entity, frees the blob,
 * and only then adds the entity to the universe.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    internal sealed class MultiSweepableTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2 {
        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
            return new MultiSweepableTileStateEntityLogic(entity);
        }

        public void Load() {
        }

        public string Kind {
            get { return KindCode; }
        }
        
        public static string KindCode {
            get {
                return "dornenor.tileState.MultiSweepable";
            }
        }

        EntityPainter IEntityPainterBuilder.Instance() {
            return new MultiSweepableTileStateEntityPainter();
        }

        /// <summary>
        /// No health is written, so a spawned entity starts at Health 0; its position is the tile
        /// centre and its velocity is zero.
        /// </summary>
        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location) {
            var id = facade.AllocateNewEntityId();
            var entity = new Entity(id, false, KindCode, true);

            var blob = BlobAllocator.Blob(true);
            var configuration = tile.Configuration;

            blob.SetString("tile", configuration.Code);
            blob.FetchBlob("location").SetVector3I(location);
            blob.SetLong("variant", tile.Variant());
            blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);

            entity.Construct(blob, facade);
            // The blob can be freed right after Construct because Construct reads its values into
            // the logic's fields.
            Blob.Deallocate(ref blob);

            facade.AddEntity(entity);
            return entity;
        }

        public bool IsTileStateEntityKind() {
            return true;
        }
    }
}
