/*
 * Registers the logic and painter for one entity kind and provides a static helper that spawns
 * such an entity into the universe. SpawnFirework fills an argument blob with the kind code, the
 * stored item, the parent's current step as birth time, the position, the velocity and the flight
 * time. It runs Entity.Construct on that blob, releases the blob, and only then adds the entity to
 * the universe.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Entities
{
    public sealed class FireworkEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2
    {
        public string Kind => KindCode;

        /// <summary>
        /// Single source for the kind string: Kind returns it, and SpawnFirework writes it into the
        /// spawn blob.
        /// </summary>
        public static string KindCode => "dornenor.entity.Firework";

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new FireworkEntityLogic(entity);
        }

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new FireworkEntityPainter();
        }

        public void Load()
        {
        }

        public static void SpawnFirework(Entity parent, EntityUniverseFacade facade, 
                                     Item item, Vector3D position, Vector3D velocity, float flightSeconds)
        {
            var id = facade.AllocateNewEntityId();
            var entity = new Entity(id, false, KindCode, true);

            var blob = BlobAllocator.Blob(true);

            blob.SetString("kind", KindCode);
            item.Store(blob.FetchBlob("item"));
            blob.SetTimestep("birthTimestep", parent.Step);
            blob.FetchBlob("position").SetVector3D(position);
            blob.FetchBlob("velocity").SetVector3D(velocity);
            blob.SetDouble("flightSeconds", flightSeconds);

            entity.Construct(blob, facade);
            Blob.Deallocate(ref blob);

            facade.AddEntity(entity);
        }

        public bool IsTileStateEntityKind()
        {
            return false;
        }
    }
}
