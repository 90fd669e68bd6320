/*
 * Speaks a text as a timed sequence of sound samples at the entity's position. The constructor
 * asks the text-to-speech database to fill a queue of samples for the given voice and text.
 * Rendering waits until every sample's sound is loaded, records that render's time as the start,
 * and from then on emits each queued sample once its timecode is reached. The effect completes
 * when the queue is empty.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Sound;

namespace Dornenor.Effects
{
	public sealed class TextToSpeechEffectBuilder : IEffectBuilder
	{
		public void Dispose() {}
		public void Load() {}
		
		public static string KindCode()
		{
			return "dornenor.effect.TextToSpeechEffect";
		}
		
		public string Kind()
		{
			return KindCode();
		}

		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode)
		{
			return new TextToSpeechEffect(step, entity, painter, facade, data);
		}

		private sealed class TextToSpeechEffect : IEffect
		{
			private bool _started;
			private bool _completed;
			private Timestep _startTime;
			private readonly SoundEmitter _soundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);
			private readonly Queue<SampleEntry> _bits = new Queue<SampleEntry>();

			public TextToSpeechEffect(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
			{
				string voice = data.GetString("voice");
				string text = data.GetString("text");
				ClientContext.TextToSpeechDatabase.Prepare(voice, text, _bits);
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

			public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, DeviceContext graphics, ref Plukit.Base.Matrix4F matrix, Vector3D renderOrigin, Vector3D position, RenderMode renderMode)
			{
				if (renderMode == RenderMode.Normal)
				{
					if (!_started)
					{
						bool allLoaded = true;

						// Every sample is checked rather than stopping at the first unloaded one,
						// so EnsureSound is called for each sample on every render until all of
						// them report loaded.
						foreach (SampleEntry bit in _bits)
						{
							if (!ClientContext.SoundManager.EnsureSound(bit.SoundDefinition))
							{
								allLoaded = false;
							}
						}

						if (!allLoaded)
						{
							return;
						}

						_started = true;
						_startTime = renderTimestep;
					}

					// delta is the time since the start. A sample with timecode 300 is emitted on
					// the first render where delta reaches at least 300. Several samples whose
					// timecodes have already passed are all emitted in the same render.
					long delta = renderTimestep - _startTime;
					
					while (true)
					{
						// An empty queue, including one the database left empty, completes the
						// effect on the first render after loading.
						if (_bits.Count == 0) 
						{
							_completed = true;
							break;
						}

						if (_bits.Peek().Timecode > delta)
						{
							break;
						}

						SampleEntry sample = _bits.Dequeue();
						_soundEmitter.Emit(sample.SoundDefinition);
					}
					
					
					_soundEmitter.Render(entity.Physics.Position, renderOrigin, renderMode);
				}
			}
		}
	}
}
