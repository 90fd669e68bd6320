/*
 * Draws a firework entity on the client. Each client tick records position, velocity and a
 * velocity-derived heading into an EntityPositionHistory. RenderUpdate and Render drive a pooled
 * EffectRenderer for the entity's effects. Render then draws the item model at a lag-corrected
 * historical position until the logic reports the explosion. The effect renderer is taken from an
 * allocator pool when the painter is created and handed back in Dispose.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.Draw;

namespace Dornenor.Entities
{
    public sealed class FireworkEntityPainter : EntityPainter
    {
        private readonly EntityPositionHistory _history;
        /// <summary>
        /// Comes from a shared allocator pool rather than new, and goes back through Release in
        /// Dispose.
        /// </summary>
        private EffectRenderer _effectRenderer = Dornenor.Allocator.EffectRenderer.Allocate();

        public FireworkEntityPainter()
        {
            _history = new EntityPositionHistory();
        }

        protected override void Dispose(bool disposing)
        {
            // The null check keeps a repeated Dispose from disposing or releasing the renderer
            // twice.
            if (_effectRenderer != null)
            {
                _effectRenderer.Dispose();
                Dornenor.Allocator.EffectRenderer.Release(ref _effectRenderer);
            }
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps)
        {
            _effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
        }

        public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
            // Heading comes from the velocity because FireworkEntityLogic.Heading() throws.
            _history.UpdatePosition(
                timestep, entity.Physics.LatestUpdateTimestep,
                entity.Physics.Position, entity.Physics.Velocity, Heading.FromVector(entity.Physics.Velocity),
                entity.Physics.StandingPosition, entity.Physics.Revision
            );
        }

        public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
        }

        private void ReadHistoricalData(
            Entity entity, Timestep step,
            out Vector3D position, out Vector3D velocity, out Heading heading, out Vector3I? standing
        )
        {
            // Estimated server lag at this render step; the history is read that far back.
            Timestep lag = ClientContext.ServerLagEstimator.Sample(step);

            bool havePositionValue = _history.ReadHistoricalData(lag, out position, out velocity, out heading, out standing);
            // When the history has no sample, the current physics state is used instead.
            if (!havePositionValue)
            {
                position = entity.Physics.Position;
                // Logic.Heading() throws for fireworks, so the heading comes from the velocity as
                // in ClientUpdate; Render discards the heading in any case.
                heading = Heading.FromVector(entity.Physics.Velocity);
                velocity = entity.Physics.Velocity;
                standing = entity.Physics.StandingPosition;
            }
        }

        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep)
        {

        }

        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode)
        {
            // Effects render first, before the visibility and explosion checks, so the explosion
            // effect keeps drawing after the model is hidden.
            _effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);

            // Visibility culling applies only in normal mode; other modes always draw the model.
            if (renderMode == RenderMode.Normal)
            {
                var position = entity.Physics.Position;
                if (!PlayerCanSee(position, avatarController, renderTimestep, Constants.BaseRendererRadius))
                {
                    return;
                }
            }

            // Assumes the entity's logic is FireworkEntityLogic; any other logic type makes this
            // cast throw.
            var logic = (FireworkEntityLogic)entity.Logic;

            // After the explosion only the effects above are drawn, not the item model.
            if (logic.IsExploding())
            {
                return;
            }

            Vector3D velocity;
            Heading heading;
            Vector3I? standing;
            Vector3D historicalPosition;
            ReadHistoricalData(
                entity, renderTimestep,
                out historicalPosition, out velocity, out heading, out standing
            );

            // The offset from renderOrigin is taken in double precision before converting to
            // float, so the float translation stays small.
            var itemMatrix = Matrix4F.CreateTranslationAndMultiply
                ((historicalPosition - renderOrigin).ToVector3F(), ref matrix);

            ClientContext.ItemRendererManager.RenderInWorldFullSized(logic.Item, graphics, ref itemMatrix, false, false);
        }

        public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote)
        {
        }
    }
}
