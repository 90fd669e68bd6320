/*
 * Registers the feeder tile-state entity kind, with FeederTileStateEntityLogic as its logic and
 * the basic tile-state painter. Spawn allocates an id and builds a temporary blob holding the tile
 * code, location, variant and tile-centre position, which the logic's Construct reads. It then
 * constructs the entity from that blob, frees the blob and adds the entity to the universe.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
  internal class FeederTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2, IEntityLogicBuilder
  {
    public string Kind
    {
      get
      {
        return FeederTileStateEntityBuilder.KindCode;
      }
    }

    /// <summary>
    /// The same string Kind returns, exposed statically so Spawn can tag entities without a builder
    /// instance.
    /// </summary>
    public static string KindCode
    {
      get
      {
        return "dornenor.tileStateEntity.Feeder";
      }
    }

    EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
    {
      return new FeederTileStateEntityLogic(entity);
    }

    public void Load()
    {
    }

    EntityPainter IEntityPainterBuilder.Instance()
    {
      return new BasicTileStateEntityPainter();
    }

    public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
    {
      EntityId entityId = facade.AllocateNewEntityId();
      Entity entity = new Entity(entityId, false, FeederTileStateEntityBuilder.KindCode, true);
      Blob blob = BlobAllocator.Blob(true);
      blob.SetString("tile", tile.Configuration.Code);
      blob.FetchBlob("location").SetVector3I(location);
      blob.SetLong("variant", (long) tile.Variant());
      blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
      entity.Construct(blob, facade);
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
