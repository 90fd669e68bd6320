/*
 * Registers the farm animal entity kind, creates its logic and painter, and offers Spawn to add a
 * new animal to the universe. Spawn writes the kind, specification, optional stats, start position
 * and velocity into a construction blob. It then constructs the entity from that blob, frees the
 * blob and adds the entity.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Entities;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals
{
    internal sealed class FarmAnimalEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2, IEntityLogicBuilder
    {
        public static string KindCode => "dornenor.entity.FarmAnimal";
        public string Kind => KindCode;
        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new FarmAnimalEntityLogic(entity);
        }

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new FarmAnimalEntityPainter();
        }

        public void Load()
        {
            
        }

        public bool IsTileStateEntityKind()
        {
            return false;
        }

        public static void Spawn(Entity parent, Vector3D position,FarmAnimalSpecification specification, AnimalStatus stats, EntityUniverseFacade universe)
        {
            var id = universe.AllocateNewEntityId();
            var character = new Entity(id, false, KindCode, true);
            var blob = BlobAllocator.Blob(true);
            blob.SetString("kind", KindCode);
            specification.Store(blob.FetchBlob("specification"));
            // Stats are optional; when they are null, no stats blob is written.
            stats?.Store(blob.FetchBlob("stats"));
            // Subtracting the body type's bottom offset puts the model's base at the requested
            // position.
            blob.FetchBlob("position").SetVector3D(position - specification.CharacterDesign.ResolveBodyType().BottomOffset());
            blob.FetchBlob("velocity").SetVector3D(new Vector3D(0, 8.5, 0));
            character.Construct(blob, universe);
            Blob.Deallocate(ref blob);
            universe.AddEntity(character);
        }
    }
}
