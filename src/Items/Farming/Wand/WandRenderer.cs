/*
 * Draws a wand in hand and, in normal render mode, drives its particle and sound effects from the
 * item's parameter animator. ReadyRenderer must run before Render: it stores the wand component
 * and builds a particle source from the component's particle code. It also records that source's
 * configured rate as the baseline that Render scales. The builder shares one renderer instance, so
 * these fields reflect the most recently readied wand.
 */
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Rendering;
using Dornenor.Sound;

namespace Dornenor.Items.Farming.Wand {
    internal sealed class WandRenderer : ItemRenderer {
        private ParticleSource _particleSource;
        private float _baseLineParticlesPerSecond;
        private WandComponent _component;

        private readonly SoundEmitter _soundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);

        /// <summary>
        /// Called on every FetchRenderer, so each call replaces the particle source and the
        /// baseline with new ones.
        /// </summary>
        public override ItemRenderer ReadyRenderer(Item item) {
            _component = item.Configuration.Components.Get<WandComponent>();

            _particleSource = new ParticleSource(GameContext.ParticleDatabase.GetParticle(_component.Particles).ParticleData) {
                EmitDuration = 0.0f,
            };

            _baseLineParticlesPerSecond = _particleSource.ParticlesPerSecond;
            return this;
        }

        public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatrix, Vector3D playerPosition, Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle, RenderMode renderMode, bool leftHanded) {
            // Positions are made relative to the render origin before being narrowed to single
            // precision.
            var localPosition = (playerPosition - renderOrigin).ToVector3F();
            Vector3F usageOffset = item.Configuration.UsageOffset;
            // Mirrors the hand offset across Z for left-handed use.
            if (leftHanded) {
                usageOffset.Z *= -1;
            }

            // The order matters: the offset comes first, then the configured rotation, then the
            // item matrix, then the move to the player's local position and last the outer matrix.
            Matrix4F buffer = Matrix4F.CreateTranslation(usageOffset)
                                .Multiply(ref item.Configuration.RotationMatrix)
                                .Multiply(ref itemMatrix).Translate(localPosition)
                                .Multiply(ref matrix);

            item.Configuration.InHandDrawable.Render(graphics, ref buffer);

            if (renderMode == RenderMode.Normal) {

                // Scales the baseline by the animator's value; for example, a baseline of 40 with
                // an animator value of 0.5 gives 20 particles per second.
                _particleSource.ParticlesPerSecond = _baseLineParticlesPerSecond
                    * item.Configuration.ParamAnimator.Read("particlesPerSecond", animation, animationCycle);

                _soundEmitter.Volume = item.Configuration.ParamAnimator.Read("soundVolume", animation, animationCycle);
                _soundEmitter.Render(playerPosition, renderOrigin, renderMode);
                _soundEmitter.EmitExclusive(_component.Sound);

                _particleSource.Offset = playerPosition;
                _particleSource.Matrix = itemMatrix;
                _particleSource.Render(renderTimestep, renderMode);
            }
        }

        /// <summary>
        /// The sound emitter is owned here and is disposed only on an explicit dispose.
        /// </summary>
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);

            if (disposing) {
                _soundEmitter.Dispose();
            }
        }
    }
}
