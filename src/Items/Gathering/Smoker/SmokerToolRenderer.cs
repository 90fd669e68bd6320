/*
 * Draws the smoker in hand and emits smoke during use. ReadyRenderer precomputes two in-hand
 * matrices, a right-hand one and one with the usage offset mirrored across Z. Render picks one of
 * them each frame and chains it with the item, player and camera matrices. Because the instance is
 * shared, the cached matrices reflect the item passed to the most recent ReadyRenderer call.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Particles;
using Dornenor.Rendering;

namespace Dornenor.Items.Gathering.Smoker
{
    internal sealed class SmokerToolRenderer : ItemRenderer
    {
        private ParticleSource _particleSource;
        private Matrix4F _inHandMatrix;
        private Matrix4F _leftInHandMatrix;

        public SmokerToolRenderer(ParticleSource particles)
        {
            _particleSource = particles;
        }

        public override ItemRenderer ReadyRenderer(Item item)
        {
            var usageOffset = item.Configuration.UsageOffset;
            _inHandMatrix = Matrix4F.CreateTranslation(usageOffset).Multiply(ref item.Configuration.RotationMatrix).Scale(item.Configuration.InHandScale);
            // Mirroring Z gives the left-hand matrix, so an offset of (0.2, 0.1, 0.3) becomes
            // (0.2, 0.1, -0.3).
            usageOffset.Z *= -1f;
            _leftInHandMatrix = Matrix4F.CreateTranslation(usageOffset).Multiply(ref item.Configuration.RotationMatrix).Scale(item.Configuration.InHandScale);
            return this;
        }


        public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatrix, Vector3D playerPosition,
            Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep, string animation,
            float animationCycle, RenderMode renderMode, bool leftHanded)
        {
            var v3F = (playerPosition - renderOrigin).ToVector3F();
            var result = (leftHanded ? _leftInHandMatrix : _inHandMatrix)
                .Multiply(ref itemMatrix)
                .Translate(v3F)
                .Multiply(ref matrix);
            item.Configuration.InHandDrawable.Render(graphics, ref result);
            if (renderMode != RenderMode.Normal) return;
            // Smoke appears only once smokeStage reaches 1, not partway through the animation.
            if (item.Configuration.ParamAnimator.Read("smokeStage", animation, animationCycle) < 1.0f) return;
            _particleSource.Offset = playerPosition;
            // The particles follow itemMatrix alone, not the scaled in-hand matrix.
            _particleSource.Matrix = itemMatrix;
            _particleSource.Render(renderTimestep, renderMode);
        }
    }
}
