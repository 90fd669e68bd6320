/*
 * Registers the pet-house tile-state entity kind on top of the dock builder. Logic instances are
 * pet-house logic, the painter is the shared dock painter given this builder, and Spawn creates
 * the entity for a tile.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.TileStates.Docks;

namespace Dornenor.TileStates
{
  internal sealed class PetHouseTileStateEntityBuilder : DockTileStateEntityBuilder, IEntityPainterBuilder, IEntityLogicBuilder2, IEntityLogicBuilder
  {
    EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
    {
      return new PetHouseTileStateEntityLogic(entity);
    }

    EntityPainter IEntityPainterBuilder.Instance()
    {
      return new DockTileStateEntityPainter(this);
    }

    public string Kind
    {
      get
      {
        return PetHouseTileStateEntityBuilder.KindCode;
      }
    }

    public static string KindCode
    {
      get
      {
        return "dornenor.tileStateEntity.PetHouse";
      }
    }

    /// <summary>
    /// The spawn blob carries tile code, variant, location and zero velocity, and is freed as soon
    /// as Construct has read it.
    /// </summary>
    public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
    {
      EntityId id = facade.AllocateNewEntityId();
      Entity entity = new Entity(id, false, PetHouseTileStateEntityBuilder.KindCode, true);
      Blob blob = BlobAllocator.Blob(true);
      blob.SetString("tile", tile.Configuration.Code);
      blob.SetLong("variant", (long) tile.Variant());
      blob.FetchBlob("location").SetVector3I(location);
      blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
      entity.Construct(blob, facade);
      Blob.Deallocate(ref blob);
      facade.AddEntity(entity);
      return entity;
    }
  }
}
