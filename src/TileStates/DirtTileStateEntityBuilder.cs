/*
 * Builds dirt tile-state entities. Load reads a config blob and creates one particle source for
 * grown plants, which every painter made afterwards shares, while logic is created fresh for each
 * entity. Spawn fills a construction blob with the tile code, location, tile-centre position and
 * zero velocity, constructs the entity from it, then adds the entity to the universe.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    internal sealed class DirtTileStateEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2, IEntityLogicBuilder {
        ParticleSource _grownPlantParticles;

        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new DirtTileStateEntityLogic(entity);
        }

        public void Load() {
            Blob blob = BlobResourceLoader.FetchBlob(GameContext.Resources, "dornenor/tileState/dirt.config");
            // Load must run before the painter Instance, because each painter receives this field
            // as it is at that moment.
            _grownPlantParticles = new ParticleSource(GameContext.ParticleDatabase.GetParticle(blob.GetString("grownPlantParticles")).ParticleData);
            Blob.Deallocate(ref blob);
        }

        public string Kind {
            get { return KindCode; }
        }

        public static string KindCode {
            get { return "dornenor.tileStateEntity.Dirt"; }
        }

        EntityPainter IEntityPainterBuilder.Instance() {
            return new DirtTileStateEntityPainter(_grownPlantParticles);
        }

        public static Entity Spawn(EntityUniverseFacade facade, TileConfiguration tile, Vector3I location) {
            var entityId = facade.AllocateNewEntityId();
            var entity = new Entity(entityId, false, KindCode, true);
            var blob = BlobAllocator.Blob(true);
            blob.SetString("tile", tile.Code);
            blob.FetchBlob("location").SetVector3I(location);
            blob.FetchBlob("position").SetVector3D(location.ToTileCenterVector3D());
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero);
            entity.Construct(blob, facade);
            // The blob is released once Construct has read it and before the entity joins the
            // universe.
            Blob.Deallocate(ref blob);
            facade.AddEntity(entity);
            return entity;
        }

        public bool IsTileStateEntityKind()
        {
            return true;
        }
    }
}
