/*
 * Builds door tile-state entities and gives the door kind its logic and painter through the two
 * interface Instance methods. Spawn allocates an id and fills a blob with the tile code, location,
 * variant, tile-centre position and zero velocity. It constructs the entity from that blob, frees
 * the blob and only then adds the entity to the universe.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    internal sealed class DoorTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2 {

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
            return new DoorTileStateEntityLogic(entity);
        }

        public void Load() {
        }

        public string Kind {
            get { return KindCode; }
        }

        public static string KindCode {
            get { return "dornenor.tileState.DoorTileState"; }
        }

        EntityPainter IEntityPainterBuilder.Instance() {
            return new DoorTileStateEntityPainter();
        }

        public static Entity Spawn(EntityUniverseFacade facade, Tiles.Tile tile, Vector3I location) {
            var id = facade.AllocateNewEntityId();
            // The kind code given here is what links the entity back to this builder's logic and
            // painter.
            var entity = new Entity(id, false, DoorTileStateEntityBuilder.KindCode, true);
            var blob = BlobAllocator.Blob(true);
            var config = tile.Configuration;
            blob.SetString("tile", config.Code);
            blob.FetchBlob("location").SetVector3I(location);
            blob.SetLong("variant", tile.Variant());
            blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            entity.Construct(blob, facade);
            // Construct has already copied the tile, location, variant, position and velocity into
            // DoorTileStateEntityLogic, so the blob is not needed afterwards.
            Blob.Deallocate(ref blob);
            facade.AddEntity(entity);
            return entity;
        }

        public bool IsTileStateEntityKind() { return true; }
    }
}
