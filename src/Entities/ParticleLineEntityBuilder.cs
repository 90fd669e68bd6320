/*
 * Registers the logic and painter for a particle line entity and spawns one that travels from a
 * start point toward an end point. SpawnLine writes the start and end positions, speed, linger
 * time and effect name into a blob. ParticleLineEntityLogic.Construct reads that blob to set the
 * entity's motion, and the blob is released before the entity is added to the universe.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Entities
{
    public sealed class ParticleLineEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2
    {
        public string Kind => KindCode;

        public static string KindCode => "dornenor.entity.ParticleLine";

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new ParticleLineEntityLogic(entity);
        }

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new ParticleLineEntityPainter();
        }

        public void Load()
        {
        }

        public static void SpawnLine(Entity parent, EntityUniverseFacade facade, Vector3D startPos, Vector3D endPos, float speed, float lingerTime, string effect)
        {
            var id = facade.AllocateNewEntityId();
            var entity = new Entity(id, false, KindCode, true);

            var blob = BlobAllocator.Blob(true);

            blob.SetString("kind", KindCode);
            blob.SetTimestep("birthTimestep", parent.Step);
            // If the parent is a player looking at a tile, the start point becomes the centre of
            // that tile and startPos is ignored. For a non-player parent, or when no tile is
            // targeted, startPos is used.
            if(parent.PlayerEntityLogic != null)
            {
                Vector3I position = Vector3I.Zero;
                Vector3I face = Vector3I.Zero;
                if (parent.PlayerEntityLogic.LookingAtTile(out position, out face))
                    blob.FetchBlob("position").SetVector3D(position.ToTileCenterVector3D());
                else
                    blob.FetchBlob("position").SetVector3D(startPos);
            }
            else
                blob.FetchBlob("position").SetVector3D(startPos);
            blob.FetchBlob("endPosition").SetVector3D(endPos);
            blob.SetDouble("speed", speed);
            // Stored in seconds; the logic converts it to timesteps in Construct.
            blob.SetDouble("lingerTime", lingerTime);
            blob.SetString("effect", effect);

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
