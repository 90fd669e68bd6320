/*
 * Draws a bug entity only through its effects. A pooled EffectRenderer is updated on each render
 * update with the entity's effects at its physics position and draws them in Render, while the
 * other client hooks do nothing. The renderer is disposed and returned to its pool only when
 * Dispose is called with disposing true.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Gatherables
{
    internal class BugEntityPainter : EntityPainter
    {
        /// <summary>
        /// Taken from the pool when the painter is created; Dispose returns it.
        /// </summary>
        private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();

        protected override void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            _effectRenderer.Dispose();
            Allocator.EffectRenderer.Release(ref _effectRenderer);
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps)
        {
            _effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
        }

        public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {}

        public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {}

        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep) {}

        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode)
        {
            _effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
        }

        public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote){}
    }
}
