/*
 * Builds merchant totem tile-state entities. Spawn creates and registers the entity, the logic
 * builder attaches MerchantTotemTileStateEntityLogic to it, and the painter builder gives it a
 * BasicTileStateEntityPainter. Kind and KindCode return the same string, and Spawn stamps that
 * string on every entity it creates.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    internal sealed class MerchantTotemTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2
    {
        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new MerchantTotemTileStateEntityLogic(entity);
        }

        public void Load()
        {
        }

        public string Kind => KindCode;

        public static string KindCode => "dornenor.tileStateEntity.MerchantTotem";

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new BasicTileStateEntityPainter();
        }

        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location)
        {
            var entityId = facade.AllocateNewEntityId();
            var logic = new Entity(entityId, false, KindCode, true);

            // The argument blob carries the tile code, the variant, the location, a start position
            // at the tile centre and zero velocity. It is released right after Construct, so it
            // only serves that call.
            var blob = BlobAllocator.Blob(true);
            blob.SetString("tile", tile.Configuration.Code);
            blob.SetLong("variant", tile.Variant());
            blob.FetchBlob("location").SetVector3I(location);
            blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            logic.Construct(blob, facade);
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
