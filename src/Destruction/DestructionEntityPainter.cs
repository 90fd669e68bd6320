/*
 * Paints an entity that has no body of its own: it only shows the entity's effects. RenderUpdate
 * takes an EffectRenderer from the pool the first time the entity's effect queue reports effects.
 * After that it passes the entity's effects and position to that renderer on every update. Render
 * draws through the renderer only once it exists, so nothing appears before a RenderUpdate has
 * seen effects. Dispose gives the renderer back to the pool.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Effects;
using Dornenor.Logic;

namespace Dornenor.Destruction
{
	public sealed class DestructionEntityPainter : EntityPainter
	{
        /// <summary>
        /// Stays null until the entity first has effects. Once taken, it is kept even if the
        /// effects later run out, until Dispose returns it.
        /// </summary>
        private EffectRenderer _effectRenderer;

        /// <summary>
        /// Disposes the renderer before handing it back to the EffectRenderer pool. With no
        /// renderer there is nothing to free.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this._effectRenderer != null)
            {
                this._effectRenderer.Dispose();
                Allocator.EffectRenderer.Release(ref this._effectRenderer);
            }
        }

        #region UpdatesAndPhysics

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps)
		{
            // Allocation waits for the first effect, so an entity that never gets effects never
            // holds a renderer.
            if(this._effectRenderer == null && entity.Effects.HasEffects())
            {
                this._effectRenderer = Allocator.EffectRenderer.Allocate();
            }

            if (this._effectRenderer != null) this._effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
        }

		public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
		{
		}

		public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
		{
		}

        #endregion

        #region Graphics

        public override void BeforeRender(Draw.DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep)
		{ }

		public override void Render(Draw.DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, Rendering.RenderMode renderMode)
		{
            if (this._effectRenderer != null) this._effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
		}

        public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote)
        {
        }
        #endregion
    }
}
