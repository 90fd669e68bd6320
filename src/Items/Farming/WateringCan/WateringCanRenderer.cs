/*
 * Draws a watering can in hand and swaps to its empty model when the can is empty. In normal
 * render mode it scales the water particles and sound by the fraction of water left. ReadyRenderer
 * prepares each can once: it stores the particle source and empty model on the item and keeps the
 * baseline particle rate and size range in renderer fields. The component is refreshed on every
 * call. Render then reads the can's water level on each frame.
 */
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Rendering;
using Dornenor.Sound;
using Dornenor.Voxel;

namespace Dornenor.Items.Farming.WateringCan {

    internal sealed class WateringCanRenderer : ItemRenderer {

        private readonly SoundEmitter _soundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);

        private float _baseLineParticlesPerSecond;
        private WateringCanComponent _component;
        private float _maxParticleSize;
        private float _minParticleSize;

        public override ItemRenderer ReadyRenderer(Item item) {
            _component = item.Configuration.Components.Get<WateringCanComponent>();
            var waterCanItem = item as WateringCan;

            // Runs once per can until AssignFrom clears the ready flag; the renderer fields set
            // here hold the values of the last can prepared.
            if (waterCanItem != null && !waterCanItem.ItemDrawingReady) {
                waterCanItem.ParticleSource = new ParticleSource(GameContext.ParticleDatabase.GetParticle(_component.Particles).ParticleData) {
                    EmitDuration = 0.0f,
                };

                if (!_component.EmptyModel.IsNullOrEmpty()) {
                    waterCanItem.Empty = GameContext.Resources.FetchVoxelDrawableSync(_component.EmptyModel).Translate(item.Configuration.InHandOffset).CompressMatrix();
                }

                _baseLineParticlesPerSecond = waterCanItem.ParticleSource.ParticlesPerSecond;

                _maxParticleSize = waterCanItem.ParticleSource.Scale;
                // The smallest particle size is the configured scale times MinParticleScale; for
                // example, scale 2 and 0.5 give 1.
                _minParticleSize = waterCanItem.ParticleSource.Scale * _component.MinParticleScale;

                waterCanItem.ItemDrawingReady = true;
            }

            return this;
        }

        public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatrix, Vector3D playerPosition, Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle, RenderMode renderMode, bool leftHanded) {

            var waterCanItem = item as WateringCan;
            if (waterCanItem == null) {
                return;
            }

            var localPosition = (playerPosition - renderOrigin).ToVector3F();
            Vector3F usageOffset = item.Configuration.UsageOffset;
            if (leftHanded) {
                usageOffset.Z *= -1;
            }

            // The same transform chain as the wand's, with the configured in-hand scale applied
            // after the rotation.
            Matrix4F buffer = Matrix4F.CreateTranslation(usageOffset).Multiply(ref item.Configuration.RotationMatrix).Scale(item.Configuration.InHandScale).Multiply(ref itemMatrix).Translate(localPosition).Multiply(ref matrix);

            // The empty model is used only when the can is empty and the model was both configured
            // and loaded.
            if (waterCanItem.IsWateringCanEmpty() && !_component.EmptyModel.IsNullOrEmpty() && waterCanItem.Empty != null) {
                waterCanItem.Empty.Render(graphics, ref buffer);
            } else {
                item.Configuration.InHandDrawable.Render(graphics, ref buffer);
            }


            if (renderMode == RenderMode.Normal) {
                float perc = waterCanItem.GetRemainingWateringPercentage();

                // An empty can sets the volume and the particle rate to zero, and neither the
                // emitter nor the particle source is rendered this frame.
                if (waterCanItem.IsWateringCanEmpty()) {
                    waterCanItem.ParticleSource.ParticlesPerSecond = 0;
                    _soundEmitter.Volume = 0;
                } else {
                    // With a minimum of 1, a maximum of 2 and perc 0.25, the scale is 1.25; an
                    // unlimited can reports 1 and uses the full size.
                    waterCanItem.ParticleSource.Scale = Microsoft.Xna.Framework.MathHelper.Lerp(_minParticleSize, _maxParticleSize, perc);

                    // The rate factor runs from 0.05 when empty to 1 when full (perc 0.25 gives
                    // 0.2875) and is then multiplied by the animator value.
                    waterCanItem.ParticleSource.ParticlesPerSecond = _baseLineParticlesPerSecond * Microsoft.Xna.Framework.MathHelper.Lerp(0.05f, 1.0f, perc)
                        * item.Configuration.ParamAnimator.Read("particlesPerSecond", animation, animationCycle);


                    // The volume factor is perc times 4 plus 0.1, clamped to the range 0 to 1. For
                    // example, perc 0.1 gives 0.5, and any perc from 0.225 up gives full volume.
                    _soundEmitter.Volume = item.Configuration.ParamAnimator.Read("soundVolume", animation, animationCycle) * Microsoft.Xna.Framework.MathHelper.Lerp(0.0f, 1.0f, Plukit.Base.Extensions.Clamp(perc * 4 + 0.1f, 0.0f, 1.0f));
                    _soundEmitter.Render(playerPosition, renderOrigin, renderMode);
                    _soundEmitter.EmitExclusive(_component.Sound);

                    waterCanItem.ParticleSource.Offset = playerPosition;
                    waterCanItem.ParticleSource.Matrix = itemMatrix;
                    waterCanItem.ParticleSource.Render(renderTimestep, renderMode);

                }

            }
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);

            if (disposing) {
                _soundEmitter.Dispose();
            }
        }
    }
}
