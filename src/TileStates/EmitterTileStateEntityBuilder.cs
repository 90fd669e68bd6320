/*
 * Builds emitter tile-state entities. The builder creates their server logic and client painter,
 * and Spawn places one on a tile. Spawn packs the tile code, location, variant, tile-centre
 * position and zero velocity into a temporary blob. It passes that blob to Entity.Construct, which
 * EmitterTileStateEntityLogic.Construct reads, frees the blob and then adds the entity to the
 * universe.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    internal sealed class EmitterTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2
    {
        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new EmitterTileStateEntityLogic(entity);
        }

        public void Load() { }

        public string Kind { get { return KindCode; } }

        public static string KindCode { get { return "dornenor.tileState.Emitter"; } }

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new EmitterdTileStateEntityPainter();
        }

        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
        {
            var entityId = facade.AllocateNewEntityId();
            // The kind code given here is what later routes this entity back to this builder's
            // logic and painter.
            var entity = new Entity(entityId, false, KindCode, true);
            var blob = BlobAllocator.Blob(true);
            var config = tile.Configuration;
            blob.SetString("tile", config.Code);
            blob.FetchBlob("location").SetVector3I(location);
            blob.SetLong("variant", tile.Variant());
            blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            entity.Construct(blob, facade);
            // The blob is freed after Construct has consumed it and before the entity is added.
            Blob.Deallocate(ref blob);
            facade.AddEntity(entity);
            return entity;
        }

        public bool IsTileStateEntityKind()
        {
            return true;
        }
    }
}
