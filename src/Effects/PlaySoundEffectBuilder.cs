/*
 * Plays one sound code, read from the data blob, once at the entity's position, optionally at a
 * volume taken from the same blob. A missing or empty code logs a message and marks the effect
 * completed at once, so nothing is played. Otherwise the first Normal render sets the volume,
 * positions the emitter, starts the sound and completes.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Sound;

namespace Dornenor.Effects
{
	public sealed class PlaySoundEffectBuilder : IEffectBuilder
	{
		public void Dispose() {}
		public void Load() {}

		public static string KindCode()
		{
			return "dornenor.effect.PlaySoundEffect";
		}
		
		public string Kind()
		{
			return KindCode();
		}

		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode)
		{
			return new PlaySoundEffect(step, entity, painter, facade, data);
		}
		
		private sealed class PlaySoundEffect : IEffect
		{
			private readonly string _playCode;
			private bool _completed;
			private readonly SoundEmitter _soundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);
			/// <summary>
			/// -1 marks that no volume was given. In that case Render leaves the emitter's own
			/// volume unchanged.
			/// </summary>
			private readonly double _volume = -1;

			public PlaySoundEffect(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
			{
				_playCode = data.GetString("playCode");
				// A missing "volume" key reads as -1, the value that means "keep the emitter's
				// volume".
				_volume = data.GetDouble("volume", -1);
				_playCode = data.GetString("playCode");
				_completed = _playCode.IsNullOrEmpty();
				if (_completed) Logger.WriteLine("Missing sound code during sound effect.");
			}

			public void Dispose()
			{
				_soundEmitter.Dispose();
			}

			public bool Completed()
			{
				return _completed;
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

			public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, Draw.DeviceContext graphics, ref Plukit.Base.Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode)
			{
				if (_completed || renderMode != RenderMode.Normal) return;

				// A blob volume of 0.5, for example, sets the emitter volume to 0.5f before the
				// emitter is positioned and the sound is started.
				if (_volume != -1) _soundEmitter.Volume = (float)_volume;
				_soundEmitter.Render(entity.Physics.Position, renderOrigin, renderMode);
				_soundEmitter.EmitOneOfExclusive(_playCode);
				// Completion is set right after the sound is started, so Completed does not wait
				// for the sound to end.
				_completed = true;
			}
		}
	}
}
