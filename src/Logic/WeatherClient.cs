/*
 * Applies the server's weather on the client. Handle merges received packets into a local state
 * blob. Update compares that blob's "weather" code with the one in effect, and on a change swaps
 * ambience playlists, sets background ambience, resets weather components and updates the clock
 * display. Every Update also pushes the pause state and the current weather to the ambience
 * controller and renderer. It then refreshes day or night ambience and music when the weather
 * changed or day and night flipped. Dispose releases the state blob.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Draw;
using Dornenor.Sound;
using Dornenor.Weather;

namespace Dornenor.Logic {
	internal class WeatherClient {
		private Blob _state;
		private string _currentWeatherCode;
		/// <summary>
		/// Starts true so the first ambience update fills the playlist and music even before any
		/// weather change.
		/// </summary>
		private bool _changeWeather = true;
		/// <summary>
		/// Starts false, so the first Update at night counts as a day/night flip.
		/// </summary>
		private bool _nightSounds;
		private readonly string _dayPlaylist;
		private readonly string _nightPlaylist;

		public WeatherClient() {
			_state = BlobAllocator.Blob(false);
			_currentWeatherCode = "";
			ClientContext.SoundManager.AmbienceController.SetPausedState(false);
			Blob music = BlobResourceLoader.FetchBlob(GameContext.Resources, "defaultMusic.config");
			_dayPlaylist = music.GetString("day");
			_nightPlaylist = music.GetString("night");
			Blob.Deallocate(ref music);
		}

		public void Dispose() {
			Blob.Deallocate(ref _state);
		}

		public void Update(Timestep step, Universe universe) {
			// The received code is passed as the new weather and the held code as the previous
			// one. An empty received code leaves the held weather in place.
			if(_currentWeatherCode != _state.GetString("weather", "")) {
				var prevWeather = _state.GetString("weather", "");
				if(!prevWeather.IsNullOrEmpty()) {
					ChangeCurrentWeather(_currentWeatherCode, prevWeather);
				}
			}

			ClientContext.SoundManager.AmbienceController.SetPausedState(universe.IsGamePaused());
			WeatherSpecification currentWeather = GameContext.WeatherDatabase.Get(_currentWeatherCode);
			ClientContext.WeatherRenderer.SetWeather(currentWeather);
			ClientContext.WeatherRenderer.Update(step);

			UpdateAmbienceSounds(currentWeather, universe);
		}

		public void Handle(DataPacket dataPacket) {
			dataPacket.ApplyData(_state);
		}

		private static void InitialiseWeatherSounds(WeatherSpecification currentWeather) {
			InitialiseSounds(currentWeather.DayAmbienceSounds);
			InitialiseSounds(currentWeather.NightAmbienceSounds);
		}

		private static void InitialiseSounds(string[] sounds) {
			if(sounds == null) return;
			foreach(string s in sounds) {
				foreach(SoundDefinition def in GameContext.SoundDatabase.GetSoundDefinitions(s)) {
					if(def.Components != null) {
						AmbienceComponent a = def.Components.GetOrDefault<AmbienceComponent>();
						if(a != null) {
							AmbienceDefinition ambience = AmbienceComponentBuilder.FromComponent(a);
							ClientContext.SoundManager.AmbienceController.AddAmbience(s, ambience);
						}
					}
				}
			}
		}

		private static void AddToPlaylist(string[] sounds) {
			if(sounds == null) return;
			foreach(string s in sounds) ClientContext.SoundManager.AmbienceController.AddAmbienceToPlaylist(s);
		}

		private static void RemoveFromPlaylist(string[] sounds) {
			if(sounds == null) return;
			foreach(string s in sounds) ClientContext.SoundManager.AmbienceController.RemoveAmbienceFromPlaylist(s);
		}

		private void UpdateAmbienceSounds(WeatherSpecification currentWeather, EntityUniverseFacade universe) {
			bool night = universe.DayNightCycle().IsNight;
			bool changeNight = _nightSounds != night;
			// ChangeCurrentWeather sets _changeWeather earlier in the same Update, so a new
			// weather's sounds and music are applied on the same frame.
			if(_changeWeather || changeNight) {
				if(changeNight) {
					// The other period's list is removed only on a flip, since a weather change
					// already removed the old weather's lists in ChangeCurrentWeather.
					RemoveFromPlaylist(night ? currentWeather.DayAmbienceSounds : currentWeather.NightAmbienceSounds);
				}
				AddToPlaylist(night ? currentWeather.NightAmbienceSounds : currentWeather.DayAmbienceSounds);
				string newPlaylist = night ? currentWeather.NightMusic : currentWeather.DayMusic;
				// A weather without music for the period falls back to the default day or night
				// playlist from defaultMusic.config. Either way, the fade starts only if that
				// playlist is not already playing.
				if(newPlaylist.IsNullOrEmpty()) {
					string defPlaylist = night ? _nightPlaylist : _dayPlaylist;
					if(ClientContext.SoundManager.CurrentPlaylist != defPlaylist) ClientContext.SoundManager.FadeToPlaylist(defPlaylist, Constants.DayNightMusicFadeTime);
				}
				else {
					if(ClientContext.SoundManager.CurrentPlaylist != newPlaylist) ClientContext.SoundManager.FadeToPlaylist(newPlaylist, Constants.DayNightMusicFadeTime);
				}
				_changeWeather = false;
				_nightSounds = night;
			}
		}

		private void ChangeCurrentWeather(string prevWeatherCode, string newWeatherCode) {
			WeatherSpecification newWeather = GameContext.WeatherDatabase.Get(newWeatherCode);
			
			if(!prevWeatherCode.IsNullOrEmpty()) {
				WeatherSpecification prevWeather = GameContext.WeatherDatabase.Get(prevWeatherCode);
				RemoveFromPlaylist(prevWeather.DayAmbienceSounds);
				RemoveFromPlaylist(prevWeather.NightAmbienceSounds);
			}

			_currentWeatherCode = newWeatherCode;
			StartWeatherBackgroundAmbience(newWeather);
			// Registers an ambience for each sound definition that has an AmbienceComponent and
			// skips the others, covering both the day and night lists.
			InitialiseWeatherSounds(newWeather);
			_changeWeather = true;
            
			foreach(IWeatherComponent component in newWeather.WeatherComponents) {
				component.Reset();
			}

			ClientContext.OverlayController.Clock.UpdateWeather(newWeather);
		}

		private void StartWeatherBackgroundAmbience(WeatherSpecification spec) {
			ClientContext.SoundManager.AmbienceController.SetBackgroundAmbience(spec.BackgroundAmbienceSound);
		}
	}
}
