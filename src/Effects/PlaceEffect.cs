/*
 * Plays a one-off sound and a timed burst of particles, both set up from a data blob holding the
 * sound group code, particle code, RGB color and offset. The first Normal render records the start
 * time and fires the sound at the particle offset. Each Normal render draws the particles. The
 * effect reports completed once more than the spawn duration has passed since that start, and
 * Dispose releases the sound emitter.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Particles;
using Dornenor.Rendering;
using Dornenor.Sound;

namespace Dornenor.Effects
{
	internal sealed class PlaceEffect : IEffect
	{
		private Timestep _start;
		private ParticleSource _particles;
		private readonly SoundEmitter _soundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);
		private bool _soundPlayed;
		private readonly string _playCode;
		private bool _completed;

		public PlaceEffect(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
		{
			_playCode = data.GetString("placeSoundGroup");

			var color = data.GetBlob("color").GetVector3I();
			_particles = new ParticleSource(GameContext.ParticleDatabase.GetParticle(data.GetString("particleCode")).ParticleData)
			{
				Offset = data.GetBlob("offset").GetVector3D(),
				Color = new Microsoft.Xna.Framework.Color(color.X, color.Y, color.Z),
				EmitDuration = Constants.InteractionParticleSpawnDuration
			};
		}

		public void Dispose()
		{
			_soundEmitter.Dispose();
		}

		public void Pause()
		{
		}

		public void Resume()
		{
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
			if (renderMode == RenderMode.Normal)
			{
				// _start stays null until the first Normal render, so the duration is measured
				// from when drawing began rather than from construction.
				if (_start.IsNull()) _start = renderTimestep;
				if (!_soundPlayed){
					_soundPlayed = true;
					
					_soundEmitter.Render(_particles.Offset, renderOrigin, renderMode);
					_soundEmitter.EmitOneOfExclusive(_playCode);
				}

				_particles.Render(renderTimestep, renderMode);

				_completed = renderTimestep - _start > Constants.InteractionParticleSpawnDuration;
			}
		}
	}
}
