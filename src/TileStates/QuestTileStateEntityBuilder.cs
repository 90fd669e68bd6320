/*
 * Supplies the quest tile-state entity kind. Its logic side creates a QuestTileStateEntityLogic,
 * its painter side a QuestTileStateEntityPainter, and both are registered under the KindCode
 * string that Kind returns. Spawn creates, constructs and adds a new entity for a tile, packing a
 * construct blob with the keys the logic's Construct reads: tile code, location, variant, the
 * tile-center position and zero velocity.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    internal class QuestTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2, IEntityLogicBuilder
    {
        public string Kind
        {
            get { return KindCode; }
        }

        public static string KindCode
        {
            get { return "dornenor.tileStateEntity.Quest"; }
        }

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new QuestTileStateEntityLogic(entity);
        }

        public void Load()
        {
        }

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new QuestTileStateEntityPainter();
        }

        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
        {
            EntityId entityId = facade.AllocateNewEntityId();
            Entity result = new Entity(entityId, false, QuestTileStateEntityBuilder.KindCode, true);
            Blob blob = BlobAllocator.Blob(true);
            blob.SetString("tile", tile.Configuration.Code);
            blob.FetchBlob("location").SetVector3I(location);
            blob.SetLong("variant", (long)((ulong)tile.Variant()));
            blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            result.Construct(blob, facade);
            // The pooled blob is deallocated right after Construct, so it only carries the
            // arguments for that one call.
            Blob.Deallocate(ref blob);
            facade.AddEntity(result);
            return result;
        }

        public bool IsTileStateEntityKind()
        {
            return true;
        }
    }
}
