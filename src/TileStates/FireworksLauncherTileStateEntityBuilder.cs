/*
 * Registers the fireworks launcher tile-state entity kind, pairing
 * FireworksLauncherTileStateEntityLogic with its painter, and builds one for a tile through Spawn.
 * Spawn packs the tile code, location, variant and tile-centre position into a temporary blob and
 * constructs the entity from it. It then frees the blob and adds the entity to the universe.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    internal class FireworksLauncherTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2, IEntityLogicBuilder
    {
        public string Kind
        {
            get
            {
                return KindCode;
            }
        }

        public static string KindCode
        {
            get
            {
                return "dornenor.tileStateEntity.Firework";
            }
        }

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
          return new FireworksLauncherTileStateEntityLogic(entity);
        }

        public void Load()
        {
        }

        EntityPainter IEntityPainterBuilder.Instance()
        {
          return new FireworksLauncherTileStateEntityPainter();
        }

        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
        {
            EntityId entityId = facade.AllocateNewEntityId();
            Entity xEntity = new Entity(entityId, false, KindCode, true);
            Blob xBlob = BlobAllocator.Blob(true);
            xBlob.SetString("tile", tile.Configuration.Code);
            xBlob.FetchBlob("location").SetVector3I(location);
            xBlob.SetLong("variant", tile.Variant());
            xBlob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
            xEntity.Construct(xBlob, facade);
            // The argument blob is freed right after Construct has read it and before the entity
            // joins the universe.
            Blob.Deallocate(ref xBlob);
            facade.AddEntity(xEntity);
            return xEntity;
        }

        public bool IsTileStateEntityKind()
        {
            return true;
        }
    }
}
