/*
 * Draws the net in hand and shows woosh particles while it swings. One renderer instance is shared
 * by all nets. Each ReadyRenderer call overwrites the cached particle matrix with the current
 * item's translation and rotation. Render builds the draw matrix from scratch each frame.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Particles;
using Dornenor.Rendering;

namespace Dornenor.Items.Gathering.Net
{
    internal sealed class NetToolRenderer : ItemRenderer
    {
        private ParticleSource _particleSource;
        private Matrix4F _inHandMatrix;

        public NetToolRenderer(ParticleSource particles)
        {
            _particleSource = particles;
        }

        /// <summary>
        /// The cached matrix is translation times rotation, with no scale and no left-hand
        /// mirroring. Only the particles use it.
        /// </summary>
        public override ItemRenderer ReadyRenderer(Item item)
        {
            _inHandMatrix = Matrix4F
                .CreateTranslation(item.Configuration.UsageOffset)
                .Multiply(ref item.Configuration.RotationMatrix);
            return this;
        }

        public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatrix,
            Vector3D playerPosition, Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep,
            string animation, float animationCycle, RenderMode renderMode, bool leftHanded)
        {
            var v3F = (playerPosition - renderOrigin).ToVector3F();
            var usageOffset = item.Configuration.UsageOffset;
            // Left hand mirrors the offset across Z, so (0.2, 0.1, 0.3) becomes (0.2, 0.1, -0.3).
            if (leftHanded) usageOffset.Z *= -1f;
            var result = Matrix4F.CreateTranslation(usageOffset)
                .Multiply(ref item.Configuration.RotationMatrix)
                .Scale(item.Configuration.InHandScale)
                .Multiply(ref itemMatrix)
                .Translate(v3F)
                .Multiply(ref matrix);
            item.Configuration.InHandDrawable.Render(graphics, ref result);
            // Other render modes draw only the mesh and emit no particles.
            if (renderMode != RenderMode.Normal) return;
            // Particles show only while the swingStage animation value is above zero.
            if (item.Configuration.ParamAnimator.Read("swingStage", animation, animationCycle) <= 0.0) return;
            _particleSource.Matrix = _inHandMatrix.Multiply(ref itemMatrix);
            _particleSource.Offset = playerPosition;
            _particleSource.Render(renderTimestep, renderMode);
        }
    }
}
