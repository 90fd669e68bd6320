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

    public static string KindCode
    {
      get
      {
        return "dornenor.tileStateEntity.Feeder";
      }
    }

    EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
    {
      return (EntityLogic) new FeederTileStateEntityLogic(entity);
    }

    public void Load()
    {
    }

    EntityPainter IEntityPainterBuilder.Instance()
    {
      return (EntityPainter) new BasicTileStateEntityPainter();
    }

    /// <summary>
    /// Creates and registers the entity for a feeder tile. The constructor arguments must use the
    /// keys that FeederTileStateEntityLogic.Construct reads: tile, location, variant and position.
    /// </summary>
    public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
    {
      EntityId entityId = facade.AllocateNewEntityId();
      Entity entity = new Entity(entityId, false, FeederTileStateEntityBuilder.KindCode, true);
      Blob blob1 = BlobAllocator.Blob(true);
      blob1.SetString("tile", tile.Configuration.Code);
      blob1.FetchBlob("location").SetVector3I(location);
      blob1.SetLong("variant", (long) tile.Variant());
      blob1.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
      entity.Construct(blob1, facade);
      // The blob is only needed while Construct runs, so it is released before the entity is added
      // to the universe.
      Blob.Deallocate(ref blob1);
      facade.AddEntity(entity);
      return entity;
    }

    public bool IsTileStateEntityKind()
    {
      return true;
    }
  }
}
