/*
 * Holds the server's current weather specification and shares it with clients. Update copies the
 * weather code into a change-tracked state blob. SendPackets gives each viewport a full initial
 * packet the first time it is seen, and after that an update packet only when the village flag
 * asks for one or the state blob has changes. The weather comes from a festival override or a
 * random pick on each new day, or is set directly by code or by a seasonal sunny pick. Store and
 * Restore keep only its code.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Data;
using Dornenor.Festivals;
using Dornenor.Weather;

namespace Dornenor.Logic {
	public class WeatherManager {
		private Blob _state;
		private WeatherSpecification _currentWeather;

		/// <summary>
		/// Empty when no specification is held.
		/// </summary>
		public string CurrentWeatherCode => _currentWeather == null ? "" : _currentWeather.Code;

		public WeatherManager() {
			_state = BlobAllocator.Blob(true);
			_currentWeather = GameContext.WeatherDatabase.Get("dornenor.weather.Sunny.Spring");
		}

		private class WeatherViewState {
			public bool Initialized;
		}

		public void Dispose() {
			Blob.Deallocate(ref _state);
		}

		public void SendPackets(List<ClientViewport> viewports) {
			DataPacket initial = null;
			DataPacket update = null;
			Blob packetBlob = BlobAllocator.Blob(true);
			foreach(ClientViewport viewport in viewports) {
				// Reset for every viewport so one player's override does not carry into the next
				// viewport's packet.
				packetBlob.SetString("weather", _state.GetString("weather", "dornenor.weather.Sunny.Spring"));
				if(ServerContext.VillageDirector.Village.ShouldUpdateClientWeather || _state.HasChanges()) {
					EntityId playerId;
					Entity player;
					if(viewport.TryGetPlayerId(out playerId)) {
						if(ServerContext.VillageDirector.UniverseFacade.TryGetEntity(playerId, out player)) {
							var pelogic = player.PlayerEntityLogic;
							if(pelogic != null) {
								// A player's non-empty off-map override replaces the shared code
								// in the packets built for that viewport.
								if(!pelogic._offmapWeatherOverride.IsNullOrEmpty()) packetBlob.SetString("weather", pelogic._offmapWeatherOverride);
							}
						}
					}
					// Each rebuilt packet recycles the one before it, and the last ones are
					// recycled after the loop.
					if(update != null) update.Recycle();
					update = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.WeatherUpdate, null, packetBlob, false);
				}
				// Per-viewport state fetched from the viewport's components, which starts
				// uninitialised, so a new viewport always receives an initial packet whether or
				// not anything changed.
				WeatherViewState state = viewport.GetComponents().Fetch<WeatherViewState>();
				if(!state.Initialized) {
					if(initial != null) initial.Recycle();
					initial = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.WeatherUpdate, null, packetBlob, true);
					// Each viewport gets a clone, which leaves the original free to be recycled at
					// the end.
					viewport.SendPacket(initial.Clone());
					state.Initialized = true;
				}
				else {
					if(update != null) viewport.SendPacket(update.Clone());
				}
			}

			Blob.Deallocate(ref packetBlob);
			ServerContext.VillageDirector.Village.ShouldUpdateClientWeather = false;
			// Reset only after every viewport was served, so all of them see the same change in
			// this pass.
			if(_state.HasChanges()) _state.ResetUpdated();
			if(initial != null) initial.Recycle();
			if(update != null) update.Recycle();
		}

		public void Update(Timestep step, Universe universe) {
			_state.SetString("weather", _currentWeather.Code);
		}

		public void Store(Blob blob) {
			blob.SetString("weather", _currentWeather.Code);
		}

		public void Restore(Blob blob) {
			try {
				// If the lookup throws, the exception is logged and the previous weather stays.
				_currentWeather = GameContext.WeatherDatabase.Get(blob.GetString("weather", "dornenor.weather.Sunny.Spring"));
			}
			catch(Exception ex) {
				Logger.LogException("Failed to restore weather", ex);
			}
		}

		public void SwitchDay(Universe universe, FestivalManager festivalManager)
		{
			WeatherSpecification newWeather;
			// A festival's weather override takes precedence over the random pick for the day.
			if (festivalManager.TryGetWeatherOverride(out newWeather))
				_currentWeather = newWeather;
			else
				_currentWeather = GameContext.WeatherDatabase.PickRandomWeather(universe); 

			universe.FlushServerUniverseSettings(false, true);
		}

		public void SwitchWeather(string weatherCode, EntityUniverseFacade facade, bool failLoudly) {
			_currentWeather = GameContext.WeatherDatabase.PickFromCode(weatherCode, facade, failLoudly);
		}

		public void SetToSeasonalSunnyWeather(EntityUniverseFacade facade) {
			_currentWeather = GameContext.WeatherDatabase.PickRandomSeasonalSunnyWeather(facade);
		}

		public bool WatersCrops(out string watersCropsNotificationCode) {
			watersCropsNotificationCode = _currentWeather.WatersCropsNotificationCode;
			return _currentWeather.WatersCrops;
		}
	}
}
