/*
 * Draws an object tile-state entity purely through its effects, such as the interact effect that
 * ObjectTileStateEntityLogic starts and stops. A pooled EffectRenderer is taken when the painter
 * is created. It is advanced in RenderUpdate with the entity's effects and physics position, drawn
 * in Render, and disposed then returned to the pool on managed disposal. The client update,
 * before-render and emote hooks are empty.
 */
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.TileStates {
    internal sealed class ObjectTileStateEntityPainter : EntityPainter {
        /// <summary>
        /// Taken from a shared pool, so Dispose must release it back through the allocator, not
        /// only dispose it.
        /// </summary>
        private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();

        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (_effectRenderer != null) {
                    _effectRenderer.Dispose();
                    Allocator.EffectRenderer.Release(ref _effectRenderer);
                }
            }
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
            _effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
        }

        public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
        }

        public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
        }

        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep) {
        }

        /// <summary>
        /// Draws only the effects. The tile itself is not drawn by this painter.
        /// </summary>
        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode) {
            _effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
        }

        public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote) {
        }
    }
}
