/*
 * Builds goal tile-state entities by pairing GoalTileStateEntityLogic with
 * GoalTileStateEntityPainter under the entity kind code. Spawn allocates an id and fills a
 * temporary blob with the tile code, location, variant and tile-centre position. It constructs the
 * entity from that blob, frees the blob and adds the entity to the universe. Unlike the emitter
 * spawn, it writes no velocity into the blob.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    internal sealed class GoalTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2
    {
        public string Kind { get { return KindCode; } }

        public static string KindCode { get { return "dornenor.tileStateEntity.Goal"; } }

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new GoalTileStateEntityLogic(entity);
        }

        public void Load() { }

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new GoalTileStateEntityPainter();
        }

        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
        {
            var entityId = facade.AllocateNewEntityId();
            // The entity is created with KindCode, so later lookups of this kind reach this
            // builder's logic and painter.
            var entity = new Entity(entityId, false, KindCode, true);
            var blob = BlobAllocator.Blob(true);
            blob.SetString("tile", tile.Configuration.Code);
            blob.FetchBlob("location").SetVector3I(location);
            blob.SetLong("variant", tile.Variant());
            blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
            entity.Construct(blob, facade);
            // The blob is released once Construct has read it and before the entity joins the
            // universe.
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
