using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Destruction
{
    /// <summary>
    /// Registers the destruction entity kind and spawns destruction entities: short-lived
    /// entities that break the tiles queued on them for a tool or action.
    /// </summary>
    public sealed class DestructionEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2
    {
        public string Kind => KindCode;

        public static string KindCode => "dornenor.entity.Destruction";

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new DestructionEntityLogic(entity);
        }

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new DestructionEntityPainter();
        }

        public void Load()
        {
        }

        /// <summary>
        /// Spawns a destruction entity at the centre of the tile at location, acting for user
        /// (who is credited with the loot), and returns its logic so the caller can set its mode
        /// and queue tiles. hitSound names the sound group played as tiles break; empty for none.
        /// </summary>
        public static DestructionEntityLogic Spawn(Entity user, Vector3I location, EntityUniverseFacade facade, string hitSound)
        {
            var id = facade.AllocateNewEntityId();
            var entity = new Entity(id, false, KindCode, true);

            var blob = BlobAllocator.Blob(true);

            blob.SetString("kind", KindCode);
            blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            blob.SetLong("user", user == null ? EntityId.NullEntityId.Id : user.Id.Id);
            blob.SetString("hitSound", hitSound ?? "");

            entity.Construct(blob, facade);
            // The blob is freed once Construct has read it.
            Blob.Deallocate(ref blob);

            facade.AddEntity(entity);

            return (DestructionEntityLogic)entity.Logic;
        }

        public bool IsTileStateEntityKind()
        {
            return false;
        }
    }
}
