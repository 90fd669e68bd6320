/*
 * Draws a farm animal as a character and, while it is eating, emits eat particles from its head.
 * ClientUpdate feeds each physics sample into a position history. RenderUpdate asks the animal's
 * logic for a client-side heading. ReadHistoricalData then serves the lag-delayed history sample,
 * with that heading laid over it. The particle source is built on the first default-mode render
 * that has animation parameters, because the constructor has no logic to read the template from.
 * Names, designs and animation parameters all come from the entity's FarmAnimalEntityLogic, which
 * every cast here assumes the entity carries.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Player;
using Dornenor.Rendering;
using Microsoft.Xna.Framework.Graphics;

namespace Dornenor.FarmAnimals
{
    public sealed class FarmAnimalEntityPainter : CharacterPainter
    {
        /// <summary>
        /// Physics samples are appended in ClientUpdate and read back at a delayed time in
        /// ReadHistoricalData.
        /// </summary>
        private readonly EntityPositionHistory _history;

        /// <summary>
        /// Set on each RenderUpdate. It is null when the logic reports no client-side heading, and
        /// then the historical heading is kept.
        /// </summary>
        private Heading? _headingOverride;
        private ParticleSource _particleSource;
        /// <summary>
        /// Guards Setup so the particle source is created once per painter.
        /// </summary>
        private bool _setup = false;

        public FarmAnimalEntityPainter()
        {
            _history = new EntityPositionHistory();
        }

        public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
            _history.UpdatePosition(timestep, entity.Physics.LatestUpdateTimestep, entity.Physics.Position, entity.Physics.Velocity, entity.Logic.Heading(), entity.Physics.StandingPosition, entity.Physics.Revision);
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps)
        {
            var logic = (FarmAnimalEntityLogic)entity.Logic;
            Heading heading;
            bool result = logic.DetermineClientSideHeading(facade, out heading);
            // Cleared to null on false so a heading from an earlier frame does not linger.
            _headingOverride = result ? heading : default(Heading?);

            base.RenderUpdate(timestep, entity, avatarController, facade, updateSteps);
        }

        protected override void SetupNameTag(Entity entity, Vector3D renderPosition, Vector3D screenOffset)
        {
            // Only the display name and the local-control flag vary; the remaining flags are false
            // and both strings are empty.
            _nameTag.Setup(renderPosition, screenOffset, DisplayName(entity), 
                entity.Logic.IsLocallyControlled, false, false, false, "", "");
        }

        private void Setup(FarmAnimalEntityLogic logic)
        {

            // Uses the template's eat particle id when one is set, otherwise the fixed medium eat
            // particle.
            if (!logic.Specification.Template.EatParticles.IsNullOrEmpty())
            {
                _particleSource = new ParticleSource(GameContext.ParticleDatabase.GetParticle(logic.Specification.Template.EatParticles).ParticleData){
                    EmitDuration = 0f
                };
            }
            else
            {
                _particleSource = new ParticleSource(GameContext.ParticleDatabase.GetParticle("dornenor.particle.farmAnimals.MediumEat").ParticleData)
                {
                    EmitDuration = 0f
                };
            }

            _setup = true;
        }

        protected override void DetermineAnimationFactors(out float movementFactor, out float idlenessFactor, bool swimming)
        {
            // Idleness is the complement of movement: a moving factor of 0.25 gives idleness 0.75,
            // and while swimming movement is 0 and idleness is 1.
            movementFactor = Swimming ? 0f : Animation.MovingFactor;
            idlenessFactor = 1f - movementFactor;
            // An active emote can zero either factor on its own, so both may end at 0.
            if (ActiveEmote != null)
            {
                if (ActiveEmote.SuppressMovementEmotes) movementFactor = 0f;
                if (ActiveEmote.SuppressIdleEmotes) idlenessFactor = 0f;
            }
        }

        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode)
        {
            base.Render(graphics, ref matrix, renderOrigin, entity, avatarController, renderTimestep, renderMode);
            // Without an animation query there is no head bone matrix, so the particles are
            // skipped.
            if (CharacterAnimationQuery == null) return;

            var logic = (FarmAnimalEntityLogic) entity.Logic;

            if (renderMode == RenderMode.Default && logic.ParamAnimation != null)
            {
                if (!_setup)
                {
                    Setup(logic);
                }

                // Particles are emitted only once the eat stage read for the active emote reaches
                // 1; any earlier stage returns here.
                if (logic.ParamAnimation.Read("eatStage", ActiveEmoteAnimation, ActiveEmoteCycle) < 1f) return;

                var bone = "Head";

                Matrix4F boneMatrix = CharacterAnimationQuery.BoneMatrix(bone);

                // Builds the emitter transform from the head bone: a half turn about Y, then the
                // body's yaw, then a shift down by the shoulder height.
                Matrix4F yawMatrix = Matrix4F.Multiply(boneMatrix, Matrix4F.CreateRotationY((float)Math.PI));
                yawMatrix = Matrix4F.Multiply(yawMatrix, Matrix4F.CreateRotationY(Animation.BodyHeading.X));
                yawMatrix = Matrix4F.Multiply(yawMatrix, Matrix4F.CreateTranslation(new Vector3F(0f, -BodyType.ShoulderHeight, 0f)));

                // The matrix is relative, so the entity's world position is supplied as the
                // offset.
                _particleSource.Offset = entity.Physics.Position;
                _particleSource.Matrix = yawMatrix;
                _particleSource.Render(renderTimestep, renderMode);
            }
        }

        /// <summary>
        /// Overridden with no body and no base call, so the base post-update step does not run for
        /// these animals.
        /// </summary>
        public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
        }

        protected override CharacterAnimationParameters GetAnimationParameters(Entity entity)
        {
            var logic = (FarmAnimalEntityLogic)entity.Logic;
            return logic.GetAnimationParameters();
        }

        protected override void ReadHistoricalData(Entity entity, AvatarController avatarController, Timestep step, out Vector3D position, out Vector3D velocity, out Heading heading, out Vector3I? standing, out bool camera)
        {
            // The history is sampled at the server lag estimate for this step. When it has no
            // data, the live physics values are used instead.
            if (!_history.ReadHistoricalData(ClientContext.ServerLagEstimator.Sample(step), out position, out velocity, out heading, out standing))
            {
                position = entity.Physics.Position;
                heading = entity.Logic.Heading();
                velocity = entity.Physics.Velocity;
                standing = entity.Physics.StandingPosition;
            }
            
            // The client-side heading from RenderUpdate wins over both the historical and the live
            // heading.
            if (_headingOverride.HasValue)
            {
                heading = _headingOverride.Value;
            }

            camera = false;
        }

        protected override string DisplayName(Entity entity)
        {
            var logic = (FarmAnimalEntityLogic) entity.Logic;
            return logic.DisplayName();
        }

        protected override CharacterDesign CharacterDesign(Entity entity)
        {
            var logic = (FarmAnimalEntityLogic)entity.Logic;
            return logic.CharacterDesign();
        }

        protected override CharacterOutfit CharacterOutfit(Entity entity)
        {
            // Always null, so no outfit is supplied for these characters.
            return null;
        }
    }
}
