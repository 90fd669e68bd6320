/*
 * Supplies the dispenser tile-state entity kind. Its logic side creates a
 * DispenserTileStateEntityLogic, its painter side a DispenserTileStateEntityPainter, and both are
 * registered under the KindCode string that Kind returns. Spawn creates, constructs and adds a new
 * entity for a tile, packing a construct blob with the same keys that the logic's Construct reads.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    internal class DispenserTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2, IEntityLogicBuilder
    {
        public string Kind
        {
            get { return KindCode; }
        }

        public static string KindCode
        {
            get { return "dornenor.tileStateEntity.Dispenser"; }
        }

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new DispenserTileStateEntityLogic(entity);
        }

        public void Load()
        {
        }

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new DispenserTileStateEntityPainter();
        }

        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
        {
            EntityId entityId = facade.AllocateNewEntityId();
            Entity result = new Entity(entityId, false, DispenserTileStateEntityBuilder.KindCode, true);
            // The blob comes from the shared allocator and is deallocated right after Construct,
            // so it only carries the arguments for that one call.
            Blob blob = BlobAllocator.Blob(true);
            blob.SetString("tile", tile.Configuration.Code);
            blob.FetchBlob("location").SetVector3I(location);
            // The uint variant is widened through ulong before the long cast, so it is stored as a
            // non-negative value that Construct casts back to uint.
            blob.SetLong("variant", (long)((ulong)tile.Variant()));
            blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            result.Construct(blob, facade);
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
