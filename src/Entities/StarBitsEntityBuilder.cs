/*
 * Registers the star bits logic and painter, builds the particle template they draw with, and
 * spawns star bits entities. Load must run before any painter is created, because the painter
 * reads ParticleSource in its constructor. SpawnStarBits builds the argument blob with the item,
 * position, velocity and the facade's current step as birth time.
 * StarBitsEntityLogic.StorePersistenceData writes the same keys, so a saved entity can be rebuilt
 * through Construct.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Particles;

namespace Dornenor.Entities
{
    public sealed class StarBitsEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2
    {
        public string Kind => KindCode;

        public static string KindCode => "dornenor.entity.StarBits";

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new StarBitsEntityLogic(entity);
        }

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new StarBitsEntityPainter(this);
        }

        internal ParticleSource ParticleSource;

        public void Load()
        {
            ParticleSource = new ParticleSource(GameContext.ParticleDatabase.GetParticle("dornenor.particle.generic.StarBits").ParticleData)
            {
                EmitDuration = 0
            };
        }

        public static void SpawnStarBits(EntityUniverseFacade facade, Item item, Vector3D position, Vector3D velocity)
        {
            var id = facade.AllocateNewEntityId();
            var entity = new Entity(id, false, KindCode, true);

            var blob = BlobAllocator.Blob(true);

            blob.SetString("kind", KindCode);
            item.Store(blob.FetchBlob("item"));
            blob.SetTimestep("birthTimestep", facade.Step);
            blob.FetchBlob("position").SetVector3D(position);
            blob.FetchBlob("velocity").SetVector3D(velocity);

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
