/*
 * Draws a particle line entity purely through its effects. A pooled EffectRenderer is taken from
 * the allocator when the painter is created. It is updated from the entity's effects at the
 * current physics position in RenderUpdate, drawn in Render, and returned to the pool in Dispose.
 * The remaining client hooks are left empty.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Entities
{
    public sealed class ParticleLineEntityPainter : EntityPainter
    {
        private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();

        public ParticleLineEntityPainter()
        {
        }

        /// <summary>
        /// Disposes the pooled renderer and hands it back to the allocator. The null check skips
        /// both steps when the field holds no renderer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_effectRenderer != null)
            {
                _effectRenderer.Dispose();
                Allocator.EffectRenderer.Release(ref _effectRenderer);
            }
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps)
        {
            _effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
        }

        public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
        }

        public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
        }

        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep)
        {     
        }

        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode)
        {
            _effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
        }

        public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote)
        {
        }
    }
}
