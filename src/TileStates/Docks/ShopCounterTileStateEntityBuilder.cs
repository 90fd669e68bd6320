/*
 * Builds shop counter entities and supplies ShopCounterTileStateEntityLogic as their logic and
 * ShopCounterTileStateEntityPainter as their painter. Spawn allocates an id and fills a
 * construction blob with the tile code, variant, location and zero velocity. It then constructs
 * the entity from that blob, frees the blob and adds the entity to the universe.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Docks
{
    internal sealed class ShopCounterTileStateEntityBuilder : DockTileStateEntityBuilder, IEntityPainterBuilder, IEntityLogicBuilder2
    {
        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new ShopCounterTileStateEntityLogic(entity);
        }

        public new void Load()
        {
            base.Load();
        }

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new ShopCounterTileStateEntityPainter(this);
        }

        /// <summary>
        /// Hides the base Kind with this builder's own code, and the same code is what Spawn gives
        /// each entity it creates.
        /// </summary>
        public new string Kind
        {
            get
            {
                return KindCode;
            }
        }

        public new static string KindCode
        {
            get
            {
                return "dornenor.tileStateEntity.ShopCounter";
            }
        }
        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
        {
            EntityId id = facade.AllocateNewEntityId();
            // The entity is created with this builder's KindCode.
            Entity entity = new Entity(id, false, KindCode, true);
            Blob blob = BlobAllocator.Blob(true);

            blob.SetString("tile", tile.Configuration.Code);
            blob.SetLong("variant", tile.Variant());
            blob.FetchBlob("location").SetVector3I(location);
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);

            entity.Construct(blob, facade);
            // The blob is freed only after Construct has read it.
            Blob.Deallocate(ref blob);
            facade.AddEntity(entity);
            return entity;
        }
    }
}
