/*
 * Registers the frame-animated tile-state entity kind. The explicit interface methods hand out a
 * fresh logic and painter for each entity, and Spawn creates and constructs one such entity for a
 * tile at a location.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
  internal sealed class FrameAnimatedTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2, IEntityLogicBuilder
  {
    EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
    {
      return new FrameAnimatedTileStateEntityLogic(entity);
    }

    public void Load()
    {
    }

    public string Kind
    {
      get
      {
        return FrameAnimatedTileStateEntityBuilder.KindCode;
      }
    }

    public static string KindCode
    {
      get
      {
        return "dornenor.tileState.FrameAnimated";
      }
    }

    EntityPainter IEntityPainterBuilder.Instance()
    {
      return new FrameAnimatedTileStateEntityPainter();
    }

    /// <summary>
    /// Builds the blob that the logic's Construct reads (tile code, location, variant, tile-centre
    /// position, zero velocity), constructs the entity, frees the pooled blob, then adds the entity
    /// to the universe.
    /// </summary>
    public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
    {
      EntityId id = facade.AllocateNewEntityId();
      Entity entity = new Entity(id, false, FrameAnimatedTileStateEntityBuilder.KindCode, true);
      Blob blob = BlobAllocator.Blob(true);
      TileConfiguration configuration = tile.Configuration;
      blob.SetString("tile", configuration.Code);
      blob.FetchBlob("location").SetVector3I(location);
      blob.SetLong("variant", (long) tile.Variant());
      blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
      blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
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
