/*
 * Holds one effect renderer, taken from the shared allocator when the painter is built and given
 * back in Dispose. RenderUpdate advances the entity's effects at its physics position, and Render
 * draws them with the supplied matrix and origin. The other painter hooks do nothing.
 */
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;

namespace Dornenor.TileStates {
    /// <summary>
    /// Draws only the effects queued on a goal entity; goal tiles have no model of their own.
    /// </summary>
    internal sealed class GoalTileStateEntityPainter : EntityPainter {
        /// <summary>
        /// Each painter owns its own renderer for its whole life. RenderUpdate and Render use it
        /// without a null check, so they must not run after Dispose.
        /// </summary>
        private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();

        /// <summary>
        /// Returns the effect renderer to the shared allocator; the null check stops a second
        /// dispose from releasing it twice.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (_effectRenderer != null) {
                    _effectRenderer.Dispose();
                    Allocator.EffectRenderer.Release(ref _effectRenderer);
                }
            }
        }

        public override void RenderUpdate(Plukit.Base.Timestep timestep, Entity entity, Client.AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
            // Effects are anchored to the entity's current physics position, which is read again
            // on every update.
            _effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
        }

        public override void ClientUpdate(Plukit.Base.Timestep timestep, Entity entity, Client.AvatarController avatarController, EntityUniverseFacade facade) {
        }

        public override void ClientPostUpdate(Plukit.Base.Timestep timestep, Entity entity, Client.AvatarController avatarController, EntityUniverseFacade facade) {
        }

        public override void BeforeRender(DeviceContext graphics, Plukit.Base.Vector3D renderOrigin, Entity entity, Client.AvatarController avatarController, Plukit.Base.Timestep renderTimestep) {
        }

        public override void Render(DeviceContext graphics, ref Plukit.Base.Matrix4F matrix, Plukit.Base.Vector3D renderOrigin, Entity entity, Client.AvatarController avatarController, Plukit.Base.Timestep renderTimestep, Rendering.RenderMode renderMode) {
            // This uses the same renderer as RenderUpdate, so it draws the effect state that the
            // last update left.
            _effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
        }

        public override void StartEmote(Entity entity, Plukit.Base.Timestep renderTimestep, EmoteConfiguration emote) {
        }
    }
}
