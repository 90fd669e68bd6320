/*
 * Renders a mixer's particle effect at two points on either side of a dock entity. Both points are
 * turned with the dock's rotation around the vertical axis. The builder passes in the dock
 * painter, and the particle sources are taken from it. Each Normal-mode render made while not
 * paused repositions and draws the particles, then marks the effect completed.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Rendering;
using Dornenor.TileStates.Docks;

namespace Dornenor.Effects
{
	internal sealed class MixerEffect : IEffect
	{
		private ParticleSource _leftBeaterParticles;
		private ParticleSource _rightBeaterParticles;

		private bool _completed;
		private bool _paused;

		public MixerEffect(DockTileStateEntityPainter painter)
		{
			_leftBeaterParticles = painter.Builder.MixerParticles;
			_rightBeaterParticles = painter.Builder.MixerParticles;
		}

		public void Dispose()
		{
		}

		public void Pause()
		{
			_paused = true;
		}

		public void Resume()
		{
			_paused = false;
		}

		public void Stop()
		{
		}

		public bool Completed()
		{
			return _completed;
		}

		public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode)
		{
			// Only Normal-mode renders move or draw the particles. A paused effect skips the whole
			// block, so Completed stays false until a render happens after Resume.
			if (renderMode == RenderMode.Normal && !_paused)
			{
				// The cast requires the entity's logic to be a dock logic; any other logic type
				// throws here.
				var dockEntity = (DockTileStateEntityLogic)entity.Logic;
				float rotationInRadians = dockEntity.GetRotationInRadians();
				var rotationMatrix = Matrix4F.CreateRotationY(rotationInRadians);

				// The offsets of -0.1 and 0.1 on X are rotated by the dock's Y rotation before
				// being added to the position. At a rotation of pi/2 they therefore lie along the
				// Z axis instead of X.
				_leftBeaterParticles.Offset = position + Vector3D.Transform(new Vector3D(-0.1, 0, 0), ref rotationMatrix);
				_rightBeaterParticles.Offset = position + Vector3D.Transform(new Vector3D(0.1, 0, 0), ref rotationMatrix);

				_leftBeaterParticles.Render(renderTimestep, renderMode);
				_rightBeaterParticles.Render(renderTimestep, renderMode);

				_completed = true;
			}
		}
	}
}
