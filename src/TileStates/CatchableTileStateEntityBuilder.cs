/*
 * Builds catchable tile-state entities, with CatchableTileStateEntityLogic as logic and a
 * frame-animated tile-state painter under one kind code. Spawn allocates an id and fills a
 * construct blob with the tile code, location, variant, tile-center position and zero velocity. It
 * then constructs the entity and adds it to the universe.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    internal sealed class CatchableTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2
    {
        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new CatchableTileStateEntityLogic(entity);
        }

        public void Load()
        {
        }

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
                return "dornenor.tileState.Catchable";
            }
        }

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new FrameAnimatedTileStateEntityPainter();
        }

        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
        {
            var entityId = facade.AllocateNewEntityId();
            var entity = new Entity(entityId, false, KindCode, true);

            var arguments = BlobAllocator.Blob(true);
            var configuration = tile.Configuration;

            arguments.SetString("tile", configuration.Code);
            arguments.FetchBlob("location").SetVector3I(location);
            arguments.SetLong("variant", tile.Variant());
            arguments.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
            arguments.FetchBlob("velocity").SetVector3D(Vector3D.Zero);

            Blob chunk;
            // A despawn flag is set only when a gathering record exists at this location, as the
            // inverse of its spawned flag. Spawned true gives despawn false, and a missing spawned
            // value reads as false, giving despawn true.
            if (ServerContext.TileBlobDatabase.TryGet("gathering", location, out chunk))
            {
                arguments.SetBool("despawn", !chunk.GetBool("spawned", false));
            }

            entity.Construct(arguments, facade);
            // Freed after Construct has read it and before the entity is added.
            Blob.Deallocate(ref arguments);
            facade.AddEntity(entity);
            return entity;
        }

        public bool IsTileStateEntityKind()
        {
            return true;
        }
    }
}
