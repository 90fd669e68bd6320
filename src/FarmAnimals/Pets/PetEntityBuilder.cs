/*
 * Registers the pet entity kind, pairing PetEntityLogic with the farm animal painter, and spawns
 * pets. Spawn allocates an id and writes the construction blob: the specification, optional stats,
 * totem id, owner and owner flags, position and wander centre. It then constructs the entity and
 * adds it to the universe.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals.Pets
{
    public class PetEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2
    {
        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) => new PetEntityLogic(entity);
        public string Kind => KindCode;
        public static string KindCode => "dornenor.entity.Pet";

        EntityPainter IEntityPainterBuilder.Instance() => new FarmAnimalEntityPainter();

        public void Load()
        {
        }

        public static EntityId Spawn(Entity totem, string owner, Vector3D position, PetSpecification specification, AnimalStatus stats, EntityUniverseFacade universe, bool ownedByPlayer, bool alwaysFollow)
        {
            Entity entity;
            // Overload for callers that do not need the created entity.
            return Spawn(totem, owner, position, specification, stats, universe, ownedByPlayer, alwaysFollow, out entity);
        }

        /// <summary>
        /// The spawn position and the wander centre both subtract the body type's bottom offset
        /// from the given point, so the two start out equal.
        /// </summary>
        public static EntityId Spawn(Entity totem, string owner, Vector3D position, PetSpecification specification, AnimalStatus stats, EntityUniverseFacade universe, bool ownedByPlayer, bool alwaysFollow, out Entity entity)
        {
            var id = universe.AllocateNewEntityId();
            var instance = new Entity(id, false, PetEntityBuilder.KindCode, true);

            var blob = BlobAllocator.Blob(true);
            blob.SetString("kind", KindCode);
            specification.Store(blob.FetchBlob("specification"));
            if (stats != null)
                stats.Store(blob.FetchBlob("stats"));
            blob.FetchBlob("position").SetVector3D(position - specification.CharacterDesign.ResolveBodyType().BottomOffset());
            // A null totem is stored as id 0.
            blob.SetLong("totemId", totem?.Id.Id ?? 0);
            blob.SetString("owner", owner);
            blob.SetBool("ownerIsPlayer", ownedByPlayer);
            blob.SetBool("alwaysFollowOwner", alwaysFollow);
            blob.FetchBlob("wanderCentre").SetVector3D(position - specification.CharacterDesign.ResolveBodyType().BottomOffset());
            blob.FetchBlob("velocity").SetVector3D(new Vector3D(0, 10, 0));
            instance.Construct(blob, universe);
            Blob.Deallocate(ref blob);
            universe.AddEntity(instance);
            entity = instance;
            return id;
        }

        public bool IsTileStateEntityKind()
        {
            return false;
        }
    }
}
