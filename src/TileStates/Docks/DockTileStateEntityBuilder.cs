/*
 * Supplies the dock entity's logic and painter, loads the mixer particle source from the cooking
 * config, and creates new dock entities. Spawn is the creation path used by the tile-state
 * builder. It describes the tile, variant and location in a blob, constructs the entity from that
 * blob, and adds it to the universe.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Docks {
    public class DockTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2 {

        public ParticleSource MixerParticles;

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server) {
            return new DockTileStateEntityLogic(entity);
        }

        /// <summary>
        /// Reads the particle code from the cooking config, builds the shared mixer particle
        /// source, and frees the config blob.
        /// </summary>
        public void Load() {
            var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, "dornenor/tileState/cooking.config");

            this.MixerParticles = new ParticleSource(GameContext.ParticleDatabase.GetParticle(blob.GetString("mixerParticles")).ParticleData);

            Blob.Deallocate(ref blob);
        }

        public string Kind {
            get {
                return KindCode;
            }
        }

        EntityPainter IEntityPainterBuilder.Instance() {
            return new DockTileStateEntityPainter(this);
        }

        public static string KindCode {
            get {
                return "dornenor.tileStateEntity.Dock";
            }
        }

        /// <summary>
        /// The construction blob carries the tile code, variant, location and zero velocity. It is
        /// freed right after Construct, so it serves only as construction input before the entity
        /// is added.
        /// </summary>
        public static Entity Spawn(EntityUniverseFacade facade, Tile tile, Vector3I location) {
            var entityId = facade.AllocateNewEntityId();
            var entity = new Entity(entityId, false, KindCode, true);
            var blob = BlobAllocator.Blob(true);
            blob.SetString("tile", tile.Configuration.Code);
            blob.SetLong("variant", tile.Variant());
            blob.FetchBlob("location").SetVector3I(location);
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            entity.Construct(blob, facade);
            Blob.Deallocate(ref blob);
            facade.AddEntity(entity);
            return entity;
        }

        public bool IsTileStateEntityKind() {
            return true;
        }
    }
}
