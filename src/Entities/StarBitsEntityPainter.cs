/*
 * Draws a star bits entity on the client: its effects, the item model at a lag-compensated
 * position, and a particle cloud whose look changes once the entity has landed. ClientUpdate
 * records a position sample on each update into an EntityPositionHistory. Render reads the history
 * back at the step the server lag estimator returns for the render step, and falls back to live
 * physics data when the read fails. The particle values come from the template the builder created
 * in Load, and the Landed flag is read directly from StarBitsEntityLogic.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Player;
using Dornenor.Rendering;

namespace Dornenor.Entities
{
    public sealed class StarBitsEntityPainter : EntityPainter
    {
        private ParticleSource _particleSource;
        private StarBitsEntityBuilder _builder;
        private readonly EntityPositionHistory _history;
        /// <summary>
        /// Pooled renderer, returned to the allocator in Dispose.
        /// </summary>
        private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();

        public StarBitsEntityPainter(StarBitsEntityBuilder builder)
        {
            _history = new EntityPositionHistory();
            _builder = builder;
            _particleSource = _builder.ParticleSource;
        }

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
            this._effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
        }

        public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
            // Called on every client update so that ReadHistoricalData has samples to read.
            this._history.UpdatePosition(timestep, entity.Physics.LatestUpdateTimestep, entity.Physics.Position, entity.Physics.Velocity, Core.Heading.FromVector(entity.Physics.Velocity), entity.Physics.StandingPosition, entity.Physics.Revision);
        }

        public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
        }

        /// <summary>
        /// Returns the recorded state for the lag-adjusted step, or the entity's current physics
        /// state when the history read fails.
        /// </summary>
        private void ReadHistoricalData(Entity entity, Timestep step, out Vector3D position, out Vector3D velocity, out Core.Heading heading, out Vector3I? standing)
        {
            if (!this._history.ReadHistoricalData(ClientContext.ServerLagEstimator.Sample(step), out position, out velocity, out heading, out standing))
            {
                position = entity.Physics.Position;
                // Heading on this logic always throws, so the heading comes from the velocity as
                // in ClientUpdate.
                heading = Core.Heading.FromVector(entity.Physics.Velocity);
                velocity = entity.Physics.Velocity;
                standing = entity.Physics.StandingPosition;
            }
        }

        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep)
        {
        }

        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode)
        {
            this._effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
            Vector3D velocity;
            Core.Heading heading;
            Vector3I? standing;
            Vector3D position;
            this.ReadHistoricalData(entity, renderTimestep, out position, out velocity, out heading, out standing);

            // Assumes the entity carries star bits logic; the cast throws for any other logic
            // type.
            StarBitsEntityLogic logic = (StarBitsEntityLogic) entity.Logic;

            // The translation is relative to renderOrigin, which places the item at the historical
            // position in render space.
            Matrix4F worldMatrix = Matrix4F.CreateTranslationAndMultiply((position - renderOrigin).ToVector3F(), ref matrix);
            ClientContext.ItemRendererManager.RenderInWorldFullSized(logic.Item, graphics, ref worldMatrix, false, false);

            // Particles are drawn only in normal render mode; other modes get just the item and
            // its effects.
            if (renderMode == RenderMode.Normal)
            {
                // Once landed, the particles are much dimmer, smaller, slower and sparser, and
                // they live longer. EmitVelocity is halved and then its Y component is raised by
                // 1.25, so a template velocity of (2,4,2) becomes (1,2.5,1).
                if (logic.Landed)
                {
                    _particleSource.Emissive = _builder.ParticleSource.Emissive * 0.125f;
                    _particleSource.Scale = _builder.ParticleSource.Scale * 0.5f;
                    _particleSource.ScaleSpread = _builder.ParticleSource.ScaleSpread * 0.5f;
                    _particleSource.EmitVelocity = _builder.ParticleSource.EmitVelocity * 0.5f;
                    _particleSource.EmitVelocity.Y *= 1.25f;
                    _particleSource.EmitVelocitySpread = _builder.ParticleSource.EmitVelocitySpread * 0.1f;
                    _particleSource.PositionSpread = _builder.ParticleSource.PositionSpread * 0.2f;
                    // Five percent of the template rate; for example, 40 particles per second
                    // becomes 2.
                    _particleSource.ParticlesPerSecond = _builder.ParticleSource.ParticlesPerSecond * 0.05f;
                    _particleSource.LiveDuration = _builder.ParticleSource.LiveDuration * 2.0f;
                }
                else
                {
                    // While in flight, the emission values are taken directly from the template.
                    _particleSource.Emissive = _builder.ParticleSource.Emissive;
                    _particleSource.Scale = _builder.ParticleSource.Scale;
                    _particleSource.ScaleSpread = _builder.ParticleSource.ScaleSpread;
                    _particleSource.EmitVelocity = _builder.ParticleSource.EmitVelocity;
                    _particleSource.EmitVelocitySpread = _builder.ParticleSource.EmitVelocitySpread;
                    _particleSource.PositionSpread = _builder.ParticleSource.PositionSpread;
                    _particleSource.ParticlesPerSecond = _builder.ParticleSource.ParticlesPerSecond;
                }
                // The particles follow the live physics position, not the historical position the
                // item is drawn at.
                _particleSource.Offset = entity.Physics.Position;
                _particleSource.Matrix = matrix;
                _particleSource.Render(renderTimestep, renderMode);
            }
        }

        public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote)
        {
        }
    }
}
