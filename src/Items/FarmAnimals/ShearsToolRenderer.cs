/*
 * Draws held shears at the hand position and, in normal render mode only, emits particles at a
 * rate set by the animated shearsIntensity parameter. The particle source belongs to the builder,
 * so all shears share it, and each call rewrites its offset, matrix and rate.
 */
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Farming;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Rendering;
using Dornenor.Tiles;

namespace Dornenor.Items.FarmAnimals
{

    class ShearsToolRenderer : ItemRenderer
    {
        private ParticleSource _particleSource;
        private readonly float _particlesPerSecondMax;

        public ShearsToolRenderer(ShearsToolBuilder builder)
        {
            _particleSource = builder.ShearsParticles;
            // Capturing the original rate keeps the intensity scaling from compounding frame to
            // frame.
            _particlesPerSecondMax = _particleSource.ParticlesPerSecond;
        }

        public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatix, Vector3D playerPosition,
            Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle, RenderMode renderMode, bool leftHanded)
        {
            var offsetToRenderCenter = (playerPosition - renderOrigin).ToVector3F();
            var offset = item.Configuration.UsageOffset;
            if (leftHanded)
                offset.Z *= -1;
            // Order matters: offset, rotation and scale act in item space before the hand matrix
            // and the shift from render origin to player.
            var result = Matrix4F.CreateTranslation(offset);
            result = result.Multiply(ref item.Configuration.RotationMatrix);
            result = result.Scale(item.Configuration.InHandScale);
            result = result.Multiply(ref itemMatix);
            result = result.Translate(offsetToRenderCenter);
            var combined = result.Multiply(ref matrix);
            item.Configuration.InHandDrawable.Render(graphics, ref combined);

            if (renderMode != Dornenor.Rendering.RenderMode.Normal)
                return;
            // Intensity is read at the current animation cycle, so 0.5 halves the particle rate.
            var intensity = item.Configuration.ParamAnimator.Read("shearsIntensity", animation, animationCycle);
            _particleSource.Offset = playerPosition;
            _particleSource.Matrix = itemMatix;
            _particleSource.ParticlesPerSecond = _particlesPerSecondMax * intensity;
            _particleSource.Render(renderTimestep, renderMode);
        }
    }
}
