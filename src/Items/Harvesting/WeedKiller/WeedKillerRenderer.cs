/*
 * Draws the held weed killer and drives its spray. ReadyRenderer runs before each use and builds
 * the item's particle source once, recording its base emission rate. Render draws the model
 * through the usage matrix chain, then, in normal mode only, scales emission and sound volume from
 * animated parameters and moves the particles with the player.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Items.Farming.WeedKiller;
using Dornenor.Particles;
using Dornenor.Rendering;
using Dornenor.Sound;

namespace Dornenor.Items.Harvesting.WeedKiller {
    internal sealed class WeedKillerRenderer : ItemRenderer {
        /// <summary>
        /// Emission rate of the most recently built source; animated values multiply it, so a
        /// factor of 0.5 on a base of 40 gives 20 per second.
        /// </summary>
        private float _baseLineParticlesPerSecond;
        private readonly SoundEmitter _soundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);
        private WeedKillerComponent _component;

        public override ItemRenderer ReadyRenderer(Item item) {
            // Refreshed on every call, so Render uses the component of the item most recently
            // readied.
            this._component = item.Configuration.Components.Get<WeedKillerComponent>();
            var weedKiller = item as global::Dornenor.Items.Harvesting.WeedKiller.WeedKiller;

            if (weedKiller == null) return this;
            // Once built, a source is kept until AssignFrom clears the ready flag.
            if (weedKiller.ParticleSourceReady) return this;
            weedKiller.ParticleSource = new ParticleSource(GameContext.ParticleDatabase.GetParticle(this._component.Particles).ParticleData) { EmitDuration = 0.0f };
            this._baseLineParticlesPerSecond = weedKiller.ParticleSource.ParticlesPerSecond;

            weedKiller.ParticleSourceReady = true;
            return this;
        }

        public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatrix, Vector3D playerPosition, Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle, RenderMode renderMode, bool leftHanded) {
            var weedKiller = item as global::Dornenor.Items.Harvesting.WeedKiller.WeedKiller;
            if (weedKiller == null) return;

            var renderDelta = (playerPosition - renderOrigin).ToVector3F();

            Vector3F itemOffset = item.Configuration.UsageOffset;
            if (leftHanded) itemOffset.Z *= -1.0f;
            Matrix4F usageMatrix = Matrix4F.CreateTranslation(itemOffset);
            usageMatrix = usageMatrix.Multiply(ref item.Configuration.RotationMatrix);
            usageMatrix = usageMatrix.Scale(item.Configuration.InHandScale);
            usageMatrix = usageMatrix.Multiply(ref itemMatrix);
            usageMatrix = usageMatrix.Translate(renderDelta);

            Matrix4F localMatrix = usageMatrix.Multiply(ref matrix);
            item.Configuration.InHandDrawable.Render(graphics, ref localMatrix);

            if (renderMode != RenderMode.Normal) return;
            // Non-normal render modes return before this, so they draw the model but emit no
            // particles or sound.
            weedKiller.ParticleSource.ParticlesPerSecond = this._baseLineParticlesPerSecond * item.Configuration.ParamAnimator.Read("particlesPerSecond", animation, animationCycle);
            this._soundEmitter.Volume = item.Configuration.ParamAnimator.Read("soundVolume", animation, animationCycle);
            this._soundEmitter.Render(playerPosition, renderOrigin, renderMode);
            // Emitted exclusively each frame, so the looping sound plays while rendering
            // continues, at the animated volume.
            this._soundEmitter.EmitExclusive(this._component.Sound);
            // The source follows the player position and the hand's item matrix, so particles
            // leave from the nozzle as it moves.
            weedKiller.ParticleSource.Offset = playerPosition;
            weedKiller.ParticleSource.Matrix = itemMatrix;
            weedKiller.ParticleSource.Render(renderTimestep, renderMode);
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);

            if (disposing) {
                this._soundEmitter.Dispose();
            }
        }
    }
}
