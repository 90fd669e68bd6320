/*
 * Plays one sound at a time per volume group, each group getting its own channel with its own
 * emitter. A channel is created the first time any public method names its group, including
 * IsPlaying, Stop and SetVolume. Update must be called every frame: it restarts looped sounds that
 * have finished and renders every channel as positionless stereo.
 */
using System;
using System.Collections.Generic;

namespace Dornenor.Sound {
	public class Jukebox : IDisposable {
		private readonly Dictionary<SoundEmitterVolumeGroup, Channel> _channels = new Dictionary<SoundEmitterVolumeGroup, Channel>();

		/// <summary>
		/// Lazily creates and caches the channel for a group, so each group maps to exactly one
		/// emitter for the jukebox's lifetime.
		/// </summary>
		private Channel FetchChannel(SoundEmitterVolumeGroup group) {
			Channel result;
			if (_channels.TryGetValue(group, out result)) {
				return result;
			}
			result = new Channel(group);
			_channels.Add(group, result);
			return result;
		}

		public void Dispose() {
			foreach (var e in _channels) {
				e.Value.Dispose();
			}
			_channels.Clear();
		}


		public void Start(SoundEmitterVolumeGroup group, SoundDefinition sound, bool looped) {
			var c = FetchChannel(group);
			c.Start(sound, looped);
		}

		public void Update() {
			foreach(var e in _channels) {
				e.Value.Update();
			}
		}

		public bool IsPlaying(SoundEmitterVolumeGroup group) {
			var c = FetchChannel(group);
			return c.IsPlaying();
		}

		public void Stop(SoundEmitterVolumeGroup group) {
			var c = FetchChannel(group);
			c.Stop();
		}

		public void SetVolume(SoundEmitterVolumeGroup group, float volume) {
			var c = FetchChannel(group);
			c.SetVolume(volume);
		}

		private class Channel : IDisposable {

			private SoundEmitter _emitter;
			private bool _looping;
			private SoundDefinition _sound;

			public Channel(SoundEmitterVolumeGroup group) {
				_emitter = new SoundEmitter(group);
			}

			/// <summary>
			/// Clearing the loop flag here keeps Update from re-emitting the sound on the next
			/// frame.
			/// </summary>
			public void Stop() {
				_emitter.StopAll();
				_looping = false;
			}
			
			public void Start(SoundDefinition sound, bool looped) {
				// Stopping first ensures a new start replaces whatever the channel was playing
				// instead of layering on top of it.
				Stop();
				_looping = looped;
				_sound = sound;
				_emitter.Emit(sound);
			}

			public void SetVolume(float volume) {
				_emitter.SetVolume(volume);
			}
			
			public bool IsPlaying() {
				// A sound that is still loading counts as playing, so Update does not emit it a
				// second time while the first emit is pending.
				return _emitter.IsEmitting || _emitter.IsLoading;
			}

			public void Dispose() {
				_emitter.Dispose();
				_emitter = null;
			}

			public void Update() {
				if(_looping && !IsPlaying()) _emitter.Emit(_sound);
				_emitter.RenderPositionLessStereo(Rendering.RenderMode.Normal);
			}
		}
	}
}
