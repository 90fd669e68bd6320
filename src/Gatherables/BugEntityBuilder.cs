/*
 * Registers the Bug entity kind, supplying its logic and painter through explicit interface
 * methods. Spawn refuses to create a second catchable at the config's tile location. Otherwise it
 * allocates an id, builds a temporary blob holding kind, position, zero velocity and a copy of the
 * config, constructs the entity from it, releases the blob and adds the entity to the universe.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Gatherables
{
    internal class BugEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2, IEntityLogicBuilder
    {
        public string Kind => KindCode;

        public static string KindCode => "dornenor.entity.Bug";

        /// <summary>
        /// Returns a new BugEntityLogic for the entity, without regard to the server flag.
        /// </summary>
        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new BugEntityLogic(entity);
        }

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new BugEntityPainter();
        }

        public void Load()
        {
        }

        public static EntityId Spawn(Vector3D position, Blob config, EntityUniverseFacade universe)
        {
            // The duplicate check uses the config's "tileLocation" blob, not the spawn position.
            // The position only appears in the exception message.
            if (GatheringDatabase.LocationHasCatchable(universe,
                config.GetBlob("tileLocation").GetVector3I(),
                    ChunkFetchKind.LivingWorld, EntityId.NullEntityId))
                throw new MultipleBugEntityException("Spawning multiple bugs at same location: " + position);

            var entityId = universe.AllocateNewEntityId();
            var entity = new Entity(entityId, false, KindCode, true);

            var blob = BlobAllocator.Blob(true);
            blob.SetString("kind", KindCode);
            blob.FetchBlob("position").SetVector3D(position);
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            // The caller's config is merged into a nested "config" blob, so the spawn blob carries
            // kind, position, velocity and config together.
            blob.FetchBlob("config").MergeFrom(config, false);

            entity.Construct(blob, universe);
            // The temporary blob is released once Construct has run. The entity is added to the
            // universe only after it is fully constructed.
            Blob.Deallocate(ref blob);

            universe.AddEntity(entity);

            return entity.Id;
        }

        public bool IsTileStateEntityKind()
        {
            return false;
        }
    }
}
