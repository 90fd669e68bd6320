/*
 * Plays a list of sound codes one after another at the entity's position. The codes are the values
 * of the "playCodes" blob, taken in its iteration order. Each Normal render moves the emitter to
 * the entity and, once the previous sound has stopped emitting, starts the next one. The effect
 * completes only after the last sound has finished.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Sound;

namespace Dornenor.Effects
{
	public sealed class PlayMultiSoundEffectBuilder : IEffectBuilder
	{
		public void Dispose() {}
		public void Load() {}

		public static string KindCode()
		{
			return "dornenor.effect.PlayMultiSoundEffect";
		}
		
		public string Kind()
		{
			return KindCode();
		}

		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode)
		{
			return new PlayMultiSoundEffect(step, entity, painter, facade, data);
		}
		
		private sealed class PlayMultiSoundEffect : IEffect
		{
			private readonly string[] _playCodes;
			private bool _completed;
			private int _finished;
			private readonly SoundEmitter _soundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);

			public PlayMultiSoundEffect(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
			{
				var playCodes = data.GetBlob("playCodes");
				_playCodes = new string[playCodes.KeyValueIteratable.Count];

				int i = 0;
				foreach (var e in playCodes.KeyValueIteratable) {
					_playCodes[i++] = e.Value.GetString();
				}

				// With no codes there is nothing to play, so the effect counts as complete from
				// the start.
				if (_playCodes.Length == 0) _completed = true;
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

			public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, Draw.DeviceContext graphics, ref Plukit.Base.Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode)
			{
				if (renderMode != RenderMode.Normal) return;

				_soundEmitter.Render(entity.Physics.Position, renderOrigin, renderMode);

				// _finished counts the sounds already started. With two codes it reaches 2 once
				// the second starts, and completion then still waits until the emitter stops
				// emitting that last sound.
				if (_finished >= _playCodes.Length && !_soundEmitter.IsEmitting) {
					_completed = true;
					return;
				}

				// The next code is started only once the emitter reports it is no longer emitting,
				// so the codes play in sequence rather than together.
				if (_soundEmitter.IsEmitting) return;
				if (_finished < _playCodes.Length) _soundEmitter.EmitOneOf(_playCodes[_finished]);
				_finished++;
			}
		}
	}
}
