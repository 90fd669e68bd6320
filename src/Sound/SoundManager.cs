/*
 * Runs game audio: it caches sounds by filename, loads them on a background thread, plays music
 * playlists through the jukebox, drives ambience, and finishes off emitters that were waiting to
 * be disposed. EnsureSound and FetchSoundAndQueueAction add new cache entries and queue them for
 * the loader thread. That thread builds a Sound from the file and passes the entry back through a
 * completed queue. Update, called once per frame on the main thread, completes those loads, runs
 * queued plays, advances music and fades, and unloads entries unused for Constants.SoundTimeOut.
 * Initialize must be called to start the loader, and Dispose stops it before freeing the cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Rendering;
using Dornenor.Trace;

namespace Dornenor.Sound {
	public sealed class SoundManager {
		public AmbienceManager AmbienceController = new AmbienceManager();
		public AudioListener[] Listener = new AudioListener[1];
		public AudioListener[] ListenerWithoutOrigin = new AudioListener[1];
		private float _masterVolume = Constants.InitialMasterVolume;
		private float _musicMasterVolume = Constants.InitialMusicMasterVolume;
		private float _ambienceMasterVolume = Constants.InitialAmbienceMasterVolume;
		private float _soundMasterVolume = Constants.InitialSoundMasterVolume;
		private SoundEmitter _localEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);
		public Jukebox JukeboxController = new Jukebox();
		/// <summary>
		/// Maps a SoundDefinition filename to its entry. It is read and written only from the
		/// main-thread methods here.
		/// </summary>
		private readonly Dictionary<string, SoundEntry> _soundCache = new Dictionary<string, SoundEntry>();
		/// <summary>
		/// These two queues are the only state shared with the loader thread. Each is touched only
		/// while holding its own lock.
		/// </summary>
		private readonly Queue<SoundEntry> _pendingLoads = new Queue<SoundEntry>();
		private readonly Queue<SoundEntry> _completedLoads = new Queue<SoundEntry>();
		/// <summary>
		/// Emitters waiting for their sounds to finish before their sounds are cleared. Update
		/// checks each one once per frame.
		/// </summary>
		private readonly Queue<SoundEmitter> _disposeOnCompletionList = new Queue<SoundEmitter>();
		/// <summary>
		/// Keys chosen for unloading during one Update. They are removed afterwards because a
		/// dictionary cannot be changed while it is being enumerated.
		/// </summary>
		private readonly List<string> _soundCacheTrash = new List<string>();
		private Event _soundLoadingWorkEvent = new Event();
		private const string DefaultPlaylist = "dornenor.music.Soundtrack";
		private string _currentPlaylist = DefaultPlaylist;
		private int _currentSong;
		private double _currentSongPauseTime;
		private bool _musicOn;
		/// <summary>
		/// The game time from the latest Update. It serves as the clock for LastUsed stamps and for
		/// fade timing.
		/// </summary>
		private TimeSpan _unloadTimer;
		private readonly Dictionary<string, List<SoundDefinition>> _songLists = new Dictionary<string, List<SoundDefinition>>();
		private bool _musicPauseStarted;
		private bool _enabled;
		private bool _failed;
		private bool _fadeInitiated;
		private TimeSpan _fadeStart;
		private float _fadeLength;
		private string _fadeTo;
		private TimeSpan _musicPauseTime;
		private Thread _soundLoader;
		private bool _stopSoundLoading;
		private bool _disposed;
		public string CurrentPlaylist { get { return _currentPlaylist; } }

		public float MasterVolume {
			get { return _masterVolume; }
			// Every volume setter clamps its value to the range 0 to 1.
			set { _masterVolume = value.Clamp(0.0f, 1.0f); }
		}

		public float MusicMasterVolume {
			get { return _musicMasterVolume; }
			set { _musicMasterVolume = value.Clamp(0.0f, 1.0f); }
		}

		public float AmbienceMasterVolume {
			get { return _ambienceMasterVolume; }
			set { _ambienceMasterVolume = value.Clamp(0, 1); }
		}

		public float SoundMasterVolume {
			get { return _soundMasterVolume; }
			set { _soundMasterVolume = value.Clamp(0, 1); }
		}


		public SoundManager() {
			Listener[0] = new AudioListener();
			ListenerWithoutOrigin[0] = new AudioListener();
			CheckAudioDevice();
		}
		
		/// <summary>
		/// Setting the XNA master volume is used as a probe of the audio device. If either
		/// assignment throws, all sound is disabled and the failure is logged.
		/// </summary>
		public void CheckAudioDevice() {
			try {
				SoundEffect.MasterVolume = 0.0f;
				SoundEffect.MasterVolume = 1.0f;
				_failed = false;
				_enabled = true;
			} catch(Exception error) {
				_failed = true;
				_enabled = false;
				Logger.WriteLine("Error checking audio device, disabling: " + error);
			}
		}

		private List<SoundDefinition> CurrentPlaylistSounds() {
			List<SoundDefinition> list;
			if(!_songLists.TryGetValue(_currentPlaylist, out list)) throw new Exception("Could not find playlist: " + _currentPlaylist);
			return list;
		}

		/// <summary>
		/// The first call for a filename creates an entry, queues it for loading and returns false.
		/// Later calls return true once the load has finished, whether it succeeded or failed.
		/// Every call refreshes the entry's last-use time, which keeps it from being unloaded.
		/// </summary>
		public bool EnsureSound(SoundDefinition soundDef) {
			SoundEntry sound;
			if (!_soundCache.TryGetValue(soundDef.Filename, out sound)) {
				sound = Allocator.SoundEntriesAllocator.Allocate();
				sound.Resource = soundDef.Filename;
				sound.ResourceWave= soundDef.FilenameWave;
				sound.ResourceWaveCompressed = soundDef.ResourceWaveCompressed;
				sound.ResourceOgg = soundDef.FilenameOgg;
				sound.SoundFileType = soundDef.SoundFileType;
				_soundCache.Add(sound.Resource, sound);
				lock (_pendingLoads) {
					_pendingLoads.Enqueue(sound);
				}
				// The entry is enqueued before the event is signalled, so the loader's drain loop
				// always finds it.
				_soundLoadingWorkEvent.Set();
			}
			sound.LastUsed = _unloadTimer;
			return sound.ReadyForUse();
		}

		/// <summary>
		/// Works like EnsureSound, but also asks the entry to play the definition on the emitter:
		/// at once if the sound is loaded, otherwise when its load completes. Error sounds are
		/// dropped entirely while they are muted.
		/// </summary>
		public void FetchSoundAndQueueAction(SoundDefinition soundDef, SoundEmitter emitter) {
			if(soundDef.IsErrorSound && Constants.ErrorSoundsMuted) return;
			SoundEntry sound;
			if (!_soundCache.TryGetValue(soundDef.Filename, out sound)) {
				sound = Allocator.SoundEntriesAllocator.Allocate();
				sound.Resource = soundDef.Filename;
				sound.ResourceWave = soundDef.FilenameWave;
				sound.ResourceWaveCompressed = soundDef.ResourceWaveCompressed;
				sound.ResourceOgg = soundDef.FilenameOgg;
				sound.SoundFileType = soundDef.SoundFileType;
				_soundCache.Add(sound.Resource, sound);
				lock (_pendingLoads) {
					_pendingLoads.Enqueue(sound);
				}
				_soundLoadingWorkEvent.Set();
			}
			sound.QueueAction(soundDef,emitter);
			sound.LastUsed = _unloadTimer;
		}

		public void Update(GameTime time) {
			if(_disposed) throw new ObjectDisposedException("SoundManager");
			using (new TraceScope(TraceKeys.SoundManager_Update)) {
				_localEmitter.UpdateListener();
				_localEmitter.RenderWithoutOrigin(Vector3D.Zero, RenderMode.Normal);
				JukeboxController.Update();
				_unloadTimer = time.TotalGameTime;
				// Completed loads are drained one at a time. The lock is held only to dequeue, so
				// CompleteLoad, which creates the SoundEffect, runs without blocking the loader
				// thread.
				while (true) {
					SoundEntry entry;
					lock (_completedLoads) {
						if (_completedLoads.Count == 0) {
							break;
						}
						entry = _completedLoads.Dequeue();
					}
					// Stamping the entry as just used prevents it from being unloaded later in
					// this same Update before its queued plays have had a chance to run.
					entry.LastUsed = _unloadTimer;
					entry.CompleteLoad();
				}
				if (_musicOn) {
					if (MusicEnabled()) {
						if (_fadeInitiated) {
							// Once the fade length has passed, the target playlist starts, and
							// StartPlaylist also resets the music volume to full.
							if (_unloadTimer > _fadeStart + TimeSpan.FromSeconds(_fadeLength)) {
								StartPlaylist(_fadeTo);
							} else {
								// The volume falls linearly from 1 to 0. For example, with a
								// 4-second fade and 1 second elapsed, it is set to 0.75.
								var fairy = 1.0 - (_unloadTimer - _fadeStart).TotalSeconds / _fadeLength;
								JukeboxController.SetVolume(SoundEmitterVolumeGroup.Music, (float)fairy);
							}
						}
						if (!JukeboxController.IsPlaying(SoundEmitterVolumeGroup.Music)) {
							// If the current song ends during a fade, the target playlist starts
							// immediately instead of waiting out the fade.
							if (_fadeInitiated) {
								StartPlaylist(_fadeTo);
							} else if (CurrentPlaylistSounds().Count > 0) {
								// When a song ends, the current song's PauseTime is recorded once,
								// and the next song only starts after that many seconds of
								// silence.
								if (!_musicPauseStarted) {
									_musicPauseStarted = true;
									_musicPauseTime = time.TotalGameTime;
									_currentSongPauseTime = CurrentPlaylistSounds()[_currentSong].PauseTime;
								}
								if (_musicPauseStarted && _musicPauseTime + TimeSpan.FromSeconds(_currentSongPauseTime) <= time.TotalGameTime) {
									_musicPauseStarted = false;
									// The index wraps around the playlist, and the list is
									// reshuffled on every wrap. For example, with 3 songs, index 2
									// becomes 0, the list is shuffled, and the new first song
									// plays.
									_currentSong = (_currentSong + 1) % CurrentPlaylistSounds().Count;
									if (_currentSong == 0)
										ShuffleMusic();
									JukeboxController.Start(SoundEmitterVolumeGroup.Music, CurrentPlaylistSounds()[_currentSong], false);
								}
							}
						}
					}
				}
				AmbienceController.Update(time);

				// Only the emitters present at the start of the loop are visited, so emitters that
				// are re-enqueued below are not checked again in the same frame.
				var max = _disposeOnCompletionList.Count;
				while(max>0) {
					max--;
					var emit = _disposeOnCompletionList.Dequeue();
					try {
						if (!emit.IsLoading && !emit.IsEmitting) emit.ClearAllSounds();
						else {
							emit.UpdateListener();
							// An emitter still loading or playing goes back into the queue only if
							// it is still flagged for disposal.
							if (emit.OnDisposeList) _disposeOnCompletionList.Enqueue(emit);
						}
					} catch (Exception e) {
						Logger.LogException("Failed to process emitter in the _disposeOnCompletionList", e);
					}
				}
				// Entries are unloaded once unused past the timeout and no longer holding live
				// instances. See ShouldUnload.
				foreach (var entry in _soundCache) {
					if (entry.Value.ShouldUnload(_unloadTimer)) {
						_soundCacheTrash.Add(entry.Key);
					}
				}
				if(_soundCacheTrash.Count>0) {
					foreach(var trash in _soundCacheTrash) {
						try {
                            SoundEntry entry;
                            if (!_soundCache.TryGetValue(trash, out entry)) throw new Exception("Did not find a _soundCache named " + trash + " which _soundCacheTrash requested to be removed.");
						    _soundCache.Remove(trash);

							// The entry is removed from the cache before it is disposed, so a
							// failed dispose still drops it from the cache. The failure is only
							// logged.
							entry.Dispose();
							Allocator.SoundEntriesAllocator.Release(ref entry);
						} catch (Exception e) {
							Logger.LogException("Failed to dispose SoundEntry", e);
						}
					}
					_soundCacheTrash.Clear();
				}
			}
		}

		private void ShuffleMusic() {
			CurrentPlaylistSounds().SongShuffle(GameContext.RandomSource);
		}

		public void StartPlaylist(string playlist) {
			if (!_songLists.ContainsKey(playlist))
				throw new Exception("Unknown playlist: " + playlist);
			_musicOn = true;
			_fadeInitiated = false;
			_currentPlaylist = playlist;
			var list = CurrentPlaylistSounds();
			// A playlist with no songs leaves music on but silent. Update skips song selection
			// while the count is zero.
			if (list.Count <= 0) return;
			_currentSong = 0;
			ShuffleMusic();
			var definition = list[_currentSong];
			// The volume is restored to full here because a preceding fade may have left it near
			// zero.
			JukeboxController.SetVolume(SoundEmitterVolumeGroup.Music,1.0f);
			JukeboxController.Start(SoundEmitterVolumeGroup.Music, definition, false);
		}

		public void FadeToPlaylist(string playlist, float fadeTimeSecs) {
			if (!_songLists.ContainsKey(playlist))
				throw new Exception("Unknown playlist: " + playlist);
			// If a fade is already running, only its target changes. The fade keeps its original
			// start time and length.
			if (_fadeInitiated) {
				_fadeTo = playlist;
			} else {
				_musicOn = true;
				_fadeInitiated = true;
				_fadeLength = fadeTimeSecs;
				_fadeTo = playlist;
				_fadeStart = _unloadTimer;
			}
		}

		public void AddToDisposeList(SoundEmitter emitterToDispose) {
			if(emitterToDispose == null) throw new ArgumentNullException("emitterToDispose");
			// An emitter may be on the list only once. Its OnDisposeList flag records membership.
			if(emitterToDispose.OnDisposeList) throw new Exception("Already on dispose list.");
			emitterToDispose.OnDisposeList = true;
			_disposeOnCompletionList.Enqueue(emitterToDispose);
		}


		internal void Dispose() {
			// The loader thread is told to stop and woken before its thread and event are
			// disposed, so no load runs while the cache is being torn down.
			_stopSoundLoading = true;
			if(_soundLoadingWorkEvent != null) _soundLoadingWorkEvent.Set();
			if(_soundLoader != null) ThreadHelper.Dispose(ref _soundLoader);
			if (_soundLoadingWorkEvent != null) _soundLoadingWorkEvent.Dispose();
			_soundLoadingWorkEvent = null;

			if (_localEmitter != null) {
				_localEmitter.Dispose();
				_localEmitter = null;
			}

			AmbienceController.Dispose();
			// RemoveAllMusic stops the jukebox's music channel, so it must run before the jukebox
			// is disposed and set to null.
			RemoveAllMusic();
			if (JukeboxController != null) {
				JukeboxController.Dispose();
				JukeboxController = null;
			}
			// Emitters still waiting at shutdown have their sounds cleared at once, whether or not
			// they have finished playing.
			while (_disposeOnCompletionList.Count > 0) {
				var emit = _disposeOnCompletionList.Dequeue();
				try {
					emit.ClearAllSounds();
				} catch (Exception e) {
					Logger.LogException("Exception trying to clear _disposeOnCompletionList", e);
				}
			}
			foreach (var entry in _soundCache) {
				try {
					var sound = entry.Value;
					sound.Dispose();
					Allocator.SoundEntriesAllocator.Release(ref sound);
				} catch (Exception e) {
					Logger.LogException("Failed to dispose SoundEntry", e);
				}
			}
			_soundCache.Clear();
			_disposed = true;
		}

		/// <summary>
		/// Appends the songs for a code to the named playlist, creating the playlist if needed.
		/// Songs already present are added again.
		/// </summary>
		public void AddMusicToQueue(string code, string playlistName) {
			var songs = GameContext.SoundDatabase.GetList(code);
			List<SoundDefinition> list;
			if (!_songLists.TryGetValue(playlistName, out list)) {
				list = new List<SoundDefinition>();
				_songLists.Add(playlistName, list);
			}
			foreach (var song in songs)
				list.Add(song);
		}

		/// <summary>
		/// Clears every playlist and resets to the default playlist name. Any StartPlaylist call
		/// must be preceded by AddMusicToQueue, or it throws.
		/// </summary>
		public void RemoveAllMusic() {
			_musicOn = false;
			JukeboxController.Stop(SoundEmitterVolumeGroup.Music);
			_songLists.Clear();
			_currentPlaylist = DefaultPlaylist;
			_fadeInitiated = false;
			_fadeTo = null;
		}

		/// <summary>
		/// These three checks each require audio to be enabled and both the master volume and the
		/// category's own master volume to be nonzero.
		/// </summary>
		public bool SoundEmitterEnabled() {
			if (!_enabled) return false;
			if (ClientContext.SoundManager.SoundMasterVolume == 0.0f) return false;
			if (ClientContext.SoundManager.MasterVolume == 0.0f) return false;
			return true;
		}

		public bool AmbienceEnabled() {
			if (!_enabled) return false;
			if (ClientContext.SoundManager.AmbienceMasterVolume == 0.0f) return false;
			if (ClientContext.SoundManager.MasterVolume == 0.0f) return false;
			return true;
		}

		public bool MusicEnabled() {
			if (!_enabled) return false;
			if (ClientContext.SoundManager.MusicMasterVolume == 0.0f) return false;
			if (ClientContext.SoundManager.MasterVolume == 0.0f) return false;
			return true;
		}

		/// <summary>
		/// Disables audio for the rest of the session unless CheckAudioDevice succeeds again.
		/// Sound.CompleteLoad stops creating sound effects once this has been called.
		/// </summary>
		public void Errored() {
			_failed = true;
			_enabled = false;
		}

		public bool IsErrored() {
			return _failed;
		}

		public void PlaySound(string soundEffect) {
			_localEmitter.EmitOneOf(soundEffect);
		}

		public void Initialize() {
			if(GameContext.AssetBundleManager == null) throw new InvalidOperationException("GameContext.AssetBundleManager == null");
			if(GameContext.ContentLoader == null) throw new InvalidOperationException("GameContext.ContentLoader == null");
			// Starts the loader thread. Until this is called, sounds that have been queued for
			// loading are never loaded.
			_soundLoader = new Thread(SoundLoaderWorker);
			_soundLoader.Start();
		}

		[HandleProcessCorruptedStateExceptions, System.Security.SecurityCritical]
		private void SoundLoaderWorker() {
			// The loader thread runs with the invariant culture.
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
			while(true) {
				_soundLoadingWorkEvent.Wait();
				// The event is reset before the drain. A signal that arrives during the drain
				// therefore causes one more pass, and enqueue-before-set means nothing is missed.
				_soundLoadingWorkEvent.Reset();
				if(_stopSoundLoading) return;
				while (!_stopSoundLoading) {
					SoundEntry entry;
					lock (_pendingLoads) {
						if (_pendingLoads.Count == 0) {
							break;
						}
						entry = _pendingLoads.Dequeue();
					}
					try {
						using (new TraceScope(TraceKeys.SoundManager_LoadSound)) {
							// Only file reading and decoding happen on this thread. The
							// SoundEffect itself is created later, on the main thread, through
							// CompleteLoad.
							entry.LoadedSound(new Sound(entry.Resource , entry.ResourceWave, entry.ResourceWaveCompressed, entry.ResourceOgg, entry.SoundFileType));
						}
					} catch (Exception error) {
						Logger.LogException("Exception while loading sound", error);
						entry.LoadFailed();
					}
					// Failed entries are also passed back, so the main thread can mark them failed
					// and release their waiting plays.
					lock (_completedLoads) {
						_completedLoads.Enqueue(entry);
					}
				}
			}
		}

		/// <summary>
		/// A cache slot for one sound file. It records when the sound was last used, the pending
		/// play requests, and the hand-off of the loaded Sound from the loader thread to the main
		/// thread. Instances come from and return to Allocator.SoundEntriesAllocator, so Dispose
		/// resets the fields for reuse.
		/// </summary>
		public class SoundEntry {
			private readonly Queue<Pair<SoundDefinition, SoundEmitter>> _afterLoadActionQueue = new Queue<Pair<SoundDefinition, SoundEmitter>>();
			internal string Resource;
			internal string ResourceWave;
			internal string ResourceWaveCompressed;
			internal string ResourceOgg;
			internal SoundFileType SoundFileType;
			internal TimeSpan LastUsed;
			internal Sound Sound;
			private bool _failed;
			/// <summary>
			/// Set by the loader thread and moved into Sound only by CompleteLoad on the main
			/// thread.
			/// </summary>
			private Sound _loadedSound;
			private bool _loadFailed;

			public void QueueAction(SoundDefinition definition, SoundEmitter emitter) {
				if(definition == null) throw new ArgumentNullException("definition");
				if(emitter == null) throw new ArgumentNullException("emitter");
				if (this.Sound != null) {
					emitter.PlayInstance(definition, Sound);
				} else {
					_afterLoadActionQueue.Enqueue(new Pair<SoundDefinition, SoundEmitter>(definition, emitter));
				}
			}

			public void LoadFailed() {
				_loadFailed = true;
			}

			public void LoadedSound(Sound sound) {
				_loadedSound = sound;
			}

			public bool ShouldUnload(TimeSpan time) {
				// An entry used within the timeout is kept. After the timeout, a failed entry is
				// unloaded, one still loading is kept, and a loaded one is unloaded only when no
				// instances are live.
				if (LastUsed + Constants.SoundTimeOut >= time) return false;
				if (_failed) return true;
				if (Sound == null) return false;
				return Sound.LiveInstances == 0;
			}

			public void CompleteLoad() {
				if (_loadFailed) {
					// On failure the queued plays are dequeued and dropped without being played.
					_failed = _loadFailed;
				} else {
					Sound = _loadedSound;
					Sound.CompleteLoad();
					_loadedSound = null;
				}
				while (_afterLoadActionQueue.Count > 0) {
					var action = _afterLoadActionQueue.Dequeue();
					if (!_loadFailed)
						action.B.PlayInstance(action.A, Sound);
				}
			}

			public void Dispose() {
				if (Sound != null) {
					Sound.Dispose();
					Sound = null;
				}
				if (_loadedSound != null) {
					_loadedSound.Dispose();
					_loadedSound = null;
				}
				// These fields are cleared because the allocator may hand this object out again
				// for another sound.
				if (_afterLoadActionQueue.Count > 0) _afterLoadActionQueue.Clear();

				Resource = null;
				LastUsed = TimeSpan.MinValue;
				_failed = false;
				_loadFailed = false;
			}

			/// <summary>
			/// A failed entry also counts as ready, so a caller polling EnsureSound stops waiting
			/// even though the sound will never play.
			/// </summary>
			public bool ReadyForUse() {
				return _failed || Sound != null;
			}
		}
	}
}
