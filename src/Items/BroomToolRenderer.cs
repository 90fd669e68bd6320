/*
 * Draws the broom in the hand and, in regular render mode, emits broom particles once the
 * animation's sweepStage parameter reaches 1. ReadyRenderer must be called before Render to build
 * the right-hand and left-hand matrices from the item configuration. It returns the renderer
 * itself, so FetchRenderer can hand it out directly.
 */
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Particles;
using Dornenor.Draw;
using Dornenor.Rendering;

namespace Dornenor.Items {
	internal class BroomToolRenderer : ItemRenderer {
		private ParticleSource _particleSource;
		private Matrix4F _inHandMatrix;
		private Matrix4F _leftHandedMatrix;

		public BroomToolRenderer(ParticleSource particles) {
			_particleSource = particles;
		}

		public override ItemRenderer ReadyRenderer(Item item) {
			var offset = item.Configuration.UsageOffset;
			_inHandMatrix = Matrix4F.CreateTranslation(offset)
				.Multiply(ref item.Configuration.RotationMatrix)
				.Scale(item.Configuration.InHandScale);
			// The left-hand matrix uses the same offset with Z negated, which mirrors the broom to
			// the other side.
			offset.Z *= -1;
			_leftHandedMatrix = Matrix4F.CreateTranslation(offset)
				.Multiply(ref item.Configuration.RotationMatrix)
				.Scale(item.Configuration.InHandScale);
			return this;
		}

		public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatrix, Vector3D playerPosition, Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle, RenderMode renderMode, bool leftHanded) {
			var delta = (playerPosition - renderOrigin).ToVector3F();

			// The chosen hand matrix is applied first, then the item matrix, then the offset of
			// the player from the render origin, and finally the outer matrix.
			var finalMatrix = (leftHanded ? _leftHandedMatrix : _inHandMatrix)
				.Multiply(ref itemMatrix)
				.Translate(delta)
				.Multiply(ref matrix);

			item.Configuration.InHandDrawable.Render(graphics, ref finalMatrix);

			// Particles are drawn only in regular mode; other modes show just the model.
			if (renderMode != RenderMode.Regular)
				return;

			// Particles appear only while the animated sweepStage value is at least 1.
			if (item.Configuration.ParamAnimator.Read("sweepStage", animation, animationCycle) < 1f)
				return;

			// Particles always use the right-hand matrix, even when the broom is drawn
			// left-handed.
			_particleSource.Matrix = _inHandMatrix.Multiply(ref itemMatrix);
			_particleSource.Offset = playerPosition;
			_particleSource.Render(renderTimestep, renderMode);
		}
	}
}
