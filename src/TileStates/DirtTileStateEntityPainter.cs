/*
 * Draws a dirt tile-state entity only through its effects, such as the particle, watering, seed
 * and growth effects the dirt logic triggers. A pooled EffectRenderer is taken from the allocator
 * when the painter is created. That renderer is advanced in RenderUpdate with the entity's effects
 * and physics position, drawn in Render, and disposed then handed back to the pool when the
 * painter is disposed on the managed path. The client update, before-render and emote hooks do
 * nothing.
 */
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Rendering;

namespace Dornenor.TileStates {
    internal sealed class DirtTileStateEntityPainter : EntityPainter {
        /// <summary>
        /// Taken from a shared pool, so it has to go back through Allocator.EffectRenderer.Release
        /// as well as being disposed.
        /// </summary>
        private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();
        public ParticleSource GrownPlantParticles;

        public DirtTileStateEntityPainter(ParticleSource grownPlantParitcles) {
            GrownPlantParticles = grownPlantParitcles;
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (_effectRenderer != null) {
                    _effectRenderer.Dispose();
                    Allocator.EffectRenderer.Release(ref _effectRenderer);
                }
            }
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
            // Effects are placed at the entity's physics position, which Construct set from the
            // spawn arguments.
            _effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
        }
        public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
        }
        public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
        }
        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep) {
        }
        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode) {
            _effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
        }
        public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote) {
        }
    }
}
