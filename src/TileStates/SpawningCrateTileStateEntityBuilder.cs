/*
 * Builds spawning crate tile-state entities. Spawn creates and registers the entity, the logic
 * builder attaches SpawningCrateTileStateEntityLogic, and the painter builder attaches
 * SpawningCrateTileStateEntityPainter. SpawningCreateTileStateBuilder reports this same KindCode
 * as its tile-state kind, so the tile state and the entity share one string.
 */
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Dornenor.Voxel;

namespace Dornenor.TileStates
{
    internal sealed class SpawningCrateTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2
    {
        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new SpawningCrateTileStateEntityLogic(entity);
        }

        public void Load()
        {
        }

        public string Kind => KindCode;

        public static string KindCode => "dornenor.tileState.SpawningCrate";

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new SpawningCrateTileStateEntityPainter();
        }

        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
        {
            var entityId = facade.AllocateNewEntityId();
            var logic = new Entity(entityId, false, KindCode, true);

            var blob = BlobAllocator.Blob(true);
            blob.SetString("tile", tile.Configuration.Code);
            blob.SetLong("variant", tile.Variant());
            blob.FetchBlob("location").SetVector3I(location);
            // The start position comes from the configuration's TileCenter for this variant,
            // unlike the merchant totem, which uses the plain centre of the location.
            blob.FetchBlob("position").SetVector3D(tile.Configuration.TileCenter(location, tile.Variant()));
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            logic.Construct(blob, facade);
            // Construct has already read the tile, variant, location, position and velocity from
            // the blob, so it can be released here.
            Blob.Deallocate(ref blob);

            facade.AddEntity(logic);
            return logic;
        }

        public bool IsTileStateEntityKind()
        {
            return true;
        }
    }
}
