/*
 * Central game state shared by server and client: it owns the entity set, tile access through the
 * world, the day/night cycle and a settings blob, and routes calls to the mail, pricing, weather,
 * interruption, living-world and fishing managers. The constructor branches on the server flag. On
 * the server it loads persisted universe settings, restores the managers and reserves an entity id
 * range. A client starts with an empty settings blob that later sync packets fill. Each tick,
 * Update drains queued packets, handles dialogue time stops, advances the clock and runs the
 * side-specific managers, and SendPackets pushes changes outward. Tile edits first resolve filler
 * cells of multi-cell tiles to their core before checking, removing or replacing, and the server
 * repairs fillers whose core is gone.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Items.Pricing;
using Dornenor.Mail;
using Dornenor.Player;
using Dornenor.Server;
using Dornenor.Sky;
using Dornenor.TileStates;
using Dornenor.Tiles;
using Dornenor.Tiles.TileComponents;
using Dornenor.Trace;
using Dornenor.WorldGen;
using Dornenor.LivingWorld;
using Dornenor.Modding;
using Dornenor.Behavior;
using Dornenor.WorldGen.Structures;
using Dornenor.Merchants;
using Dornenor.Behavior.Entities;
using Dornenor.Festivals;
using Dornenor.TileStates.Totems;
using Dornenor.Notifications;
using Dornenor.Effects;
using Dornenor.Farming;
using Dornenor.Entities;
using Dornenor.Behaviour;

namespace Dornenor.Logic {
	/// <summary>
	/// Several members are server-only and throw on a client. Others cast the world manager to
	/// ServerWorldManager directly, so they assume Server is true.
	/// </summary>
	public sealed class Universe : EntityUniverseFacade, IDisposable {
		/// <summary>
		/// Holds every entity known on this side. Dispose sets it to null, so no entity call is
		/// valid after disposal.
		/// </summary>
		private Entities _entities = new Entities();
		private readonly WorldManager _worldManager;
		private readonly LivingWorldManager _livingWorldManager;
		/// <summary>
		/// Fishing commands are queued here on both sides. On a client, FishingCommand packets feed
		/// it; on the server, SendPackets drains it toward viewports.
		/// </summary>
		private readonly FishingManager _fishingCommands = new FishingManager();

		private Timestep _step;

		/// <summary>
		/// The next entity id to hand out. AllocateNewEntityId post-increments it. On the server it
		/// is seeded from the saved settings and from the highest id the chunk entities manager
		/// knows.
		/// </summary>
		private long _localIdSource;

		/// <summary>
		/// Packets queued by EnquePacket. Only Update consumes them, in arrival order.
		/// </summary>
		private readonly Queue<DataPacket> _pendingInput = new Queue<DataPacket>();
		/// <summary>
		/// A shared 125-entry (5x5x5) buffer returned by both ReadTile125Region and
		/// ReadTile27Region. Every call overwrites it, so a caller must finish with the result
		/// before the next region read.
		/// </summary>
		private readonly Tile[] _tile125Temp = new Tile[125];
		/// <summary>
		/// A reusable fetch request used only by ChunkTags.
		/// </summary>
		private readonly ChunkFetch _tagNeighbourhood = new ChunkFetch();

		private readonly World _world;
		private readonly PricingManager _pricingManager;

		private readonly InterruptionManager _interruptionManager;
		private WeatherManager _weatherManager;
		private readonly InterruptionClient _interruptionClient;
		private WeatherClient _weatherClient;
		private readonly MailManager _mailManager;

		private readonly DayNightCycle _dayNightCycle;
		/// <summary>
		/// The live settings blob. On the server it carries clock and flag changes that
		/// SendEntityPackets pushes to clients while it has changes. On a client, universe sync
		/// packets overwrite it.
		/// </summary>
		private Blob _universeSettings;
		/// <summary>
		/// The server-only handle to the persisted settings file. It stays null on clients, and
		/// Dispose checks it to decide whether to flush.
		/// </summary>
		private readonly BlobBinding _universeSettingsStorage;
		private bool _creativeMode;
		private bool _witherPlants;
		private readonly bool _localServer;
		private string _serverName;
		/// <summary>
		/// Set only on the server, from the ServerWorldManager. GetWorldSeed, GetWorldSize and
		/// WriteServerInfo read it.
		/// </summary>
		private readonly WorldGenInfo _worldGenInfo;
		private readonly Dornenor.EntityStorage.EntityPersistenceManager _entityPersistence;
		/// <summary>
		/// After load, the server path in this class only ever sets this to true. Enabling creative
		/// mode also sets it.
		/// </summary>
		private bool _cheated;
		private string _dornenorNetAddress;
		private readonly bool _isPlayWithFriends;

		/// <summary>
		/// The season last pushed into the tile database. It starts at -1, so any real season
		/// compares unequal until one has been applied.
		/// </summary>
		private int _prevSeason = -1;
		/// <summary>
		/// Used only on the client. The first universe sync applies the season without showing the
		/// season loading screen.
		/// </summary>
		private bool _initial = true;

		/// <summary>
		/// Created only on the server. Update runs it against the chunk entities manager each tick.
		/// </summary>
		private readonly TileStateEntityPrefetcher _tileStateEntityPrefetcher;

		/// <summary>
		/// localServer is applied only on the server and only when given; otherwise _localServer
		/// stays false. On the server the order matters: the clock is read before seasons are
		/// applied to the tile database, and the id source is reserved and flushed before the
		/// server info file is written.
		/// </summary>
		public Universe(bool server, WorldManager worldManager, string serverName, bool? localServer = null, string dornenorNetAddress = null, bool isPlayWithFriends = false) {
			Server = server;
			_worldManager = worldManager;

			_dornenorNetAddress = dornenorNetAddress;
			_isPlayWithFriends = isPlayWithFriends;

			_world = new World(_worldManager);
			_dayNightCycle = new DayNightCycle();

			// Created on both sides. On a client it stays empty until the first
			// UniverseSettingsUpdate packet arrives.
			_universeSettings = BlobAllocator.Blob(server);

			if (server) {
				if(localServer.HasValue)
					_localServer = localServer.Value;

				_serverName = serverName;

				var file = Constants.UniverseSettingsFile;
				var fullpath = PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, file + ".bsdb"));
				_universeSettingsStorage = ServerContext.BlobStorage.Fetch(file, fullpath);

				// If the storage has no "universe" entry, the world is treated as fresh. That flag
				// goes to the day/night cycle so it knows the values are new rather than saved.
				var newFile = !_universeSettingsStorage.Get().Contains("universe");
				_universeSettings.AssignFrom(_universeSettingsStorage.Get().FetchBlob("universe"));

				_dayNightCycle.UpdateFromBlob(_universeSettings, newFile);
				// Seasonal tile variants are applied here. _prevSeason records the season so that
				// Update reapplies it only when the season changes.
				GameContext.TileDatabase.UpdateBasedOnSeasons(_dayNightCycle.GetSeason());
				_prevSeason = _dayNightCycle.GetSeason();

				// The defaults used when keys are missing are creative off and plant withering on.
				_creativeMode = _universeSettings.GetBool("creativeMode", false);
				_witherPlants = _universeSettings.GetBool("witherPlants", true);

				// Creative mode implies cheated, even if the saved cheated flag is false.
				_cheated = _creativeMode || _universeSettings.GetBool("cheated", false);
				_pricingManager = new PricingManager(server);
				_entityPersistence = new Dornenor.EntityStorage.EntityPersistenceManager(this);

				_tileStateEntityPrefetcher = new TileStateEntityPrefetcher();

				_interruptionManager = new InterruptionManager();
				_weatherManager = new WeatherManager();

				var sworldManager = (ServerWorldManager)worldManager;
				if (sworldManager != null) {
					_worldGenInfo = sworldManager.GetWorldGenInfo();
				}
				_mailManager = new MailManager(this);

				// Weather and the living world restore their own state from the same settings blob
				// that FlushServerUniverseSettings later writes back into.
				_weatherManager.Restore(_universeSettings);

				// The server clock starts paused. UnPauseGame resumes it from the current step.
				_dayNightCycle.PauseTime();

				_livingWorldManager = new LivingWorldManager(this);
				_livingWorldManager.Restore(_universeSettings);

				GameContext.FarmingDatabase.LoadSprinklers();

				// A missing key gives 0, so a fresh world then depends only on the highest known
				// entity id below.
				_localIdSource = _universeSettings.GetLong("localIdSource", 0);

				if (Server) {
					var settings = (ServerWorldManager)worldManager;
					settings.ChunkEntitiesManager.BindEntities(_entities);

					// Example: a saved value of 1000 with a highest known id of 1200 becomes 1201.
					// If the highest known id were 800, the saved 1000 stays.
					var highestKnown = settings.ChunkEntitiesManager.HighestKnownEntityId();
					// !(highest < source) means highest >= source. Ids at or above the saved value
					// already exist, so allocation must restart just after the highest one.
					if (!(highestKnown.Id < _localIdSource))
						_localIdSource = highestKnown.Id + 1;
				}

				// The persistence interval is added on top, and the result is saved straight away.
				// Ids handed out this session therefore start above both the previous saved value
				// and every known entity id.
				_localIdSource += Constants.EntityIdPersistenceInterval;

				// Passing true persists the bumped id source. In this class, only the constructor
				// passes true.
				FlushServerUniverseSettings(true, true);
				WriteServerInfo();

			} else {
				// Clients get receiving counterparts of the interruption and weather managers. The
				// pricing, persistence, mail, living-world and server-side manager fields stay
				// null on a client.
				_interruptionClient = new InterruptionClient();
				_weatherClient = new WeatherClient();

				_dayNightCycle.UpdateFromBlob(_universeSettings, false);
			}
		}
		/// <summary>
		/// The order matters. Server info is written first, while the clock and world gen info are
		/// intact. Settings are flushed before the weather manager is disposed and nulled, because
		/// the flush reads its current weather code. Entities are nulled, so a second Dispose skips
		/// them.
		/// </summary>
		public void Dispose() {
			if (Server)
				WriteServerInfo();

			if(_entityPersistence != null) {
				_entityPersistence.Dispose();
			}

			if (_entities != null) {
				_entities.Dispose();
				_entities = null;
			}

			if (_universeSettingsStorage != null) {
				FlushServerUniverseSettings(false, true);
			}

			if(_weatherManager != null) {
				_weatherManager.Dispose();
				_weatherManager = null;
			}

			if(_weatherClient != null) {
				_weatherClient.Dispose();
				_weatherClient = null;
			}

			if (_universeSettings != null)
				Blob.Deallocate(ref _universeSettings);
		}

		public override Timestep Step {
			get {
				return _step;
			}
		}

		public bool Server {
			get;
			private set;
		}

		public World World {
			get {
				return _world;
			}
		}

		/// <summary>
		/// Server-only. Clients hold an InterruptionClient instead, and this throws.
		/// </summary>
		public override InterruptionManager InterruptionManager() {
			if (!Server) {
				throw new Exception("InterruptionManager is a Server side feature");
			}

			return _interruptionManager;
		}

		/// <summary>
		/// Server-only, like InterruptionManager. The weather wrapper methods near the end of the
		/// class go through this property, so they throw on a client too.
		/// </summary>
		public WeatherManager WeatherManager {
			get {
				if (!Server) {
					throw new Exception("WeatherManager is a Server side feature");
				}

				return _weatherManager;
			}
		}

		/// <summary>
		/// Builds a fresh blob from live state instead of copying _universeSettings. It includes
		/// the paused flag, which FlushServerUniverseSettings does not persist.
		/// </summary>
		public Blob GetCurrentUniverseSettings() {
			var settings = BlobAllocator.Blob(true);
			_dayNightCycle.Store(settings, false);
			settings.SetBool("paused", _dayNightCycle.GamePaused());
			settings.SetBool("timeStopped", _dayNightCycle.TimeStopped());
			settings.SetBool("creativeMode", _creativeMode);
			settings.SetString("serverName", _serverName);
			settings.SetBool("cheated", _cheated);
			settings.SetString("dornenorNetAddress", _dornenorNetAddress ?? "");
			return settings;
		}
		/// <summary>
		/// Enabling creative mode also marks the universe cheated; disabling it leaves the cheated
		/// flag set. The in-memory blob is updated, then the settings are persisted and the server
		/// info file is rewritten.
		/// </summary>
		public override void SetCreativeMode(bool value) {
			if (!Server) {
				throw new Exception("Can only set CreativeMode on the Server");
			}
			if (value == _creativeMode) {
				return;
			}

			if (value)
				SetCheated();

			_creativeMode = value;
			_universeSettings.SetBool("creativeMode", _creativeMode);
			// The clock state is written into the same blob, next to the new flag, so the next
			// settings update carries both.
			_dayNightCycle.Store(_universeSettings, true);
			_universeSettings.SetBool("paused", _dayNightCycle.GamePaused());
			_universeSettings.SetBool("timeStopped", _dayNightCycle.TimeStopped());
			FlushServerUniverseSettings(false, true);

			if (Server)
				WriteServerInfo();
		}
		/// <summary>
		/// Every time-advance method follows one pattern. The cycle writes its advanced state into
		/// the settings blob, the paused and stopped flags are copied in, and the cycle then
		/// reloads from that blob. After that the settings are flushed and, on the server, the info
		/// file is rewritten.
		/// </summary>
		public override void AdvanceTime(double amount) {
			_dayNightCycle.StoreAndAdvanceBy(_universeSettings, amount);
			_universeSettings.SetBool("paused", _dayNightCycle.GamePaused());
			_universeSettings.SetBool("timeStopped", _dayNightCycle.TimeStopped());
			_dayNightCycle.UpdateFromBlob(_universeSettings, false);
			FlushServerUniverseSettings(false, true);

			if (Server)
				WriteServerInfo();
		}

		/// <summary>
		/// Reports cheated if either the field or the blob flag is set.
		/// </summary>
		public override bool GetCheated() {
			if (!Server) {
				throw new Exception("Attempting to see if cheated on client.");
			}
			return _cheated || _universeSettings.GetBool("cheated", false);
		}
		/// <summary>
		/// Sets the flag permanently for this world. It is persisted and written to the server info
		/// file at once, rather than waiting for the next flush.
		/// </summary>
		public override void SetCheated() {
			if (!Server) {
				throw new Exception("Attempting to set cheated on client.");
			}

			_cheated = true;
			_universeSettings.SetBool("cheated", _cheated);
			FlushServerUniverseSettings(false, true);
			WriteServerInfo();
		}

		/// <summary>
		/// Unlike GetCheated, this has no server guard and reads only the field.
		/// </summary>
		internal bool IsCheated() {
			return _cheated;
		}

		/// <summary>
		/// The phase-based form of the advance pattern described on AdvanceTime. advanceDay is
		/// passed through to the cycle.
		/// </summary>
		public override void AdvanceToTimePhase(float phase, bool advanceDay = true) {
			_dayNightCycle.StoreAndAdvanceToPhase(_universeSettings, phase, advanceDay);
			_universeSettings.SetBool("paused", _dayNightCycle.GamePaused());
			_universeSettings.SetBool("timeStopped", _dayNightCycle.TimeStopped());
			_dayNightCycle.UpdateFromBlob(_universeSettings, false);
			FlushServerUniverseSettings(false, true);

			if (Server)
				WriteServerInfo();
		}

		/// <summary>
		/// The minute-based form of the same pattern. advanceDay is passed through to the cycle.
		/// </summary>
		public override void AdvanceToTimeMinutes(int minutes, bool advanceDay = true) {
			_dayNightCycle.StoreAndAdvanceByMinutes(_universeSettings, minutes, advanceDay);
			_universeSettings.SetBool("paused", _dayNightCycle.GamePaused());
			_universeSettings.SetBool("timeStopped", _dayNightCycle.TimeStopped());
			_dayNightCycle.UpdateFromBlob(_universeSettings, false);
			FlushServerUniverseSettings(false, true);

			if (Server)
				WriteServerInfo();
		}

		public override DayNightCycle DayNightCycle() {
			return _dayNightCycle;
		}

		public override Entity FindPlayerByName(string name) {
			return _entities.FindPlayerByName(name);
		}

		public override void GetPlayers(Lyst<Entity> players) {
			_entities.GetPlayers(players);
		}

		public override int GetPlayerCount() {
			return _entities.GetPlayerCount();
		}

		/// <summary>
		/// Writes the current state into the persisted "universe" blob held by the storage binding,
		/// not into _universeSettings. The id source is written only when saveIdSource is true, and
		/// the storage is flushed only when flush is true. It reads the weather and living world
		/// managers, so it relies on the server-side state set up in the constructor.
		/// </summary>
		public override void FlushServerUniverseSettings(bool saveIdSource, bool flush) {
			var allCurrentSettings = _universeSettingsStorage.Get().FetchBlob("universe");

			if (saveIdSource) {
				allCurrentSettings.SetLong("localIdSource", _localIdSource);
			}

			_dayNightCycle.Store(allCurrentSettings, false);
			allCurrentSettings.SetBool("creativeMode", _creativeMode);
			allCurrentSettings.SetString("serverName", _serverName);
			allCurrentSettings.SetString("weather", _weatherManager.CurrentWeatherCode);
			allCurrentSettings.SetBool("timeStopped", _dayNightCycle.TimeStopped());
			allCurrentSettings.SetBool("cheated", _cheated);

			_livingWorldManager.Store(allCurrentSettings);

			if (flush) {
				_universeSettingsStorage.Flush();
			}
		}

		public override string GetWorldSeed() {
			return _worldGenInfo.WorldSeed;
		}

		public override float GetWorldSize() {
			return _worldGenInfo.WorldSize;
		}

		public override bool ServerIsLocal() {
			return _localServer;
		}

		/// <summary>
		/// The per-tick order is: mod hook, queued packets, dialogue time-stop bookkeeping, clock,
		/// entity caches, then side-specific work. Caches are rebuilt after packets, so creates and
		/// deletes from this tick are included. On the server, a season change reaches the tile
		/// database before the managers and entities update, and persistence runs last.
		/// </summary>
		public void Update(Timestep step) {
			using (new TraceScope(TraceKeys.Universe_Update)) {
				_step = step;

				GameContext.ModdingController.UniverseUpdateBefore(this, step);

				using (new TraceScope(TraceKeys.Universe_Update_Packets)) {
					// The switch is split by side. The server accepts only connection, say and
					// create packets; the client accepts create, delete, update, tile, sync, say,
					// interruption, weather, fishing and chunk-drop packets. Any other kind
					// throws, which stops the drain.
					while (_pendingInput.Count > 0) {
						var dataPacket = _pendingInput.Dequeue();

						if (Server) {
							switch (dataPacket.Kind) {
							case DataPacketKind.CreateConnectionEntity:
								HandleCreateConnectionEntity(dataPacket);
								break;
							case DataPacketKind.DestroyConnectionEntity:
								HandleDestroyConnectionEntity(dataPacket);
								break;
							case DataPacketKind.EntitySay:
								HandleEntitySay(dataPacket);
								break;
							case DataPacketKind.CreateEntity:
								HandleCreateEntity(dataPacket);
								break;
							default:
								throw new Exception("Unhandled server packet kind: " + DataPacketKindHelper.ToString(dataPacket.Kind));
							}
						} else {
							switch (dataPacket.Kind) {
							case DataPacketKind.CreateEntity:
								HandleCreateEntity(dataPacket);
								break;
							case DataPacketKind.DeleteEntity:
								HandleDeleteEntity(dataPacket);
								break;
							case DataPacketKind.UpdateEntity:
								HandleUpdateEntity(dataPacket);
								break;
							case DataPacketKind.UpdateTile:
								HandleTileUpdate(dataPacket);
								break;
							case DataPacketKind.UniverseSettingsUpdate:
								HandleUniverseSync(dataPacket);
								break;
							case DataPacketKind.EntitySay:
								HandleEntitySay(dataPacket);
								break;
							case DataPacketKind.InterruptionUpdate:
								HandleInterruptionUpdate(dataPacket);
								break;
							case DataPacketKind.WeatherUpdate:
								HandleWeatherUpdate(dataPacket);
								break;
							case DataPacketKind.FishingCommand:
								HandleFishingCommand(dataPacket);
								break;
							case DataPacketKind.DropChunks:
								HandleChunkDrops(dataPacket);
								break;
							default:
								throw new Exception("Unhandled client packet kind: " + DataPacketKindHelper.ToString(dataPacket.Kind));
							}
						}

						// Packets are recycled right after handling, so handlers must not keep a
						// reference to them.
						dataPacket.Recycle();
					}
				}

				// While any player has an open dialogue request, time is stopped once, on the
				// first such tick. If no new request arrives within DialogueTimeout of the last
				// one, the stop is released and every request is dropped. If the set empties
				// through CancelDialoguePause, the stop is released on the next tick.
				if (_playersRequestingDialoguePause.Count > 0) {
					if (_lastDialoguePauseRequest + Constants.DialogueTimeout < step) {
						RequestStopTime(false, step);
						_lastDialoguePauseRequest = Timestep.Null;
						_playersRequestingDialoguePause.Clear();
						_dialoguePauseActive = false;
					} else if (!_dialoguePauseActive) {
						RequestStopTime(true, step);
						_dialoguePauseActive = true;
					}
				} else if (_dialoguePauseActive) {
					RequestStopTime(false, step);
					_lastDialoguePauseRequest = Timestep.Null;
					_dialoguePauseActive = false;
				}

				// The clock updates after packets, so a settings sync received this tick takes
				// effect straight away.
				_dayNightCycle.Update(step);
				var season = _dayNightCycle.GetSeason();

				_entities.BuildCaches();

				if (Server) {
					// The tile database is touched only when the season actually changes, not
					// every tick.
					if (season != _prevSeason) {
						GameContext.TileDatabase.UpdateBasedOnSeasons(season);
						_prevSeason = season;
					}

					_livingWorldManager.Update(step, this);
					_interruptionManager.Update(step, this);
					_weatherManager.Update(step, this);

					// The tile-state prefetcher runs before entity updates, against the server's
					// chunk entities manager.
					_tileStateEntityPrefetcher.Update(this, ((ServerWorldManager)_worldManager).ChunkEntitiesManager);

					_entities.Update(step, this);
					_world.Update(step, this);

					_entityPersistence.Update(step);
				} else {
					_interruptionClient.Update(step, this);
					_weatherClient.Update(step, this);
				}

				GameContext.ModdingController.UniverseUpdateAfter();
			}
		}

		/// <summary>
		/// The fishing, weather and interruption handlers below are reached only from the client
		/// branch of the packet switch.
		/// </summary>
		private void HandleInterruptionUpdate(DataPacket dataPacket) {
			_interruptionClient.Handle(dataPacket);
		}

		private void HandleWeatherUpdate(DataPacket dataPacket) {
			_weatherClient.Handle(dataPacket);
		}

		private void HandleFishingCommand(DataPacket dataPacket) {
			_fishingCommands.Handle(dataPacket);
		}

		/// <summary>
		/// Client side: the packet is merged into the settings blob and the clock is reloaded from
		/// it. The first sync sets the season without a loading screen; later season changes
		/// reapply the seasonal tiles and request the season loading screen. Cached flags are then
		/// read back from the blob. Here a missing creativeMode key defaults to true.
		/// </summary>
		private void HandleUniverseSync(DataPacket dataPacket) {
			dataPacket.ApplyData(_universeSettings);
			_dayNightCycle.UpdateFromBlob(_universeSettings, false);

			var tseed = _dayNightCycle.GetSeason();

			if (_initial) {
				GameContext.TileDatabase.UpdateBasedOnSeasons(tseed);
				_prevSeason = tseed;
				_initial = false;
			} else if (_prevSeason != tseed) {
				GameContext.TileDatabase.UpdateBasedOnSeasons(tseed);
				_prevSeason = tseed;
				ClientContext.PlayerFacade.RequestSeasonLoadingScreen();
			}

			ClientContext.OverlayController.Clock.UpdateDate(_dayNightCycle.GetCalendarDayOfSeason(), _dayNightCycle.GetSeason());

			_creativeMode = _universeSettings.GetBool("creativeMode", true);
			_serverName = _universeSettings.GetString("serverName", "unknown"); ;
			_cheated = _universeSettings.GetBool("cheated", false);
			_dornenorNetAddress = _universeSettings.GetString("dornenorNetAddress", "");
		}

		/// <summary>
		/// A render-rate update that advances the clock again, then entity rendering and weather.
		/// The player facade is driven only when the local avatar has player logic; otherwise it is
		/// reset.
		/// </summary>
		public void RenderUpdate(Timestep step, AvatarController avatarController, int updateSteps) {
			using (new TraceScope(TraceKeys.Universe_RenderUpdate)) {
				_dayNightCycle.Update(step);
				_entities.RenderUpdate(step, this, avatarController, updateSteps);
				ClientContext.WeatherRenderer.RenderUpdate(step, avatarController);
				ClientContext.PlayerFacade.SetActiveDornenorNetAddress(_dornenorNetAddress);

				var hasControlLogic = false;

				var avatar = LocalAvatar();
				if (avatar != null) {
					var playerLogic = avatar.PlayerEntityLogic;
					if (playerLogic != null) {
						hasControlLogic = true;
						ClientContext.PlayerFacade.RenderUpdate(this, playerLogic, avatarController);
					}
				}

				if (!hasControlLogic)
					ClientContext.PlayerFacade.Reset();
			}
		}

		/// <summary>
		/// The player-list server name is refreshed only while the list is open. The clock display
		/// is updated only when a local player is present.
		/// </summary>
		public void ClientUpdate(Timestep step, AvatarController avatarController) {
			_entities.ClientUpdate(step, this, avatarController);

			var avatar = LocalAvatar();
			if (avatar != null) {
				var playerLogic = avatar.PlayerEntityLogic;
				if (playerLogic != null) {

					if (ClientContext.OverlayController.PlayerList.IsOpen()) {
						ClientContext.OverlayController.PlayerList.UpdateServerName(_serverName);
					}

					ClientContext.OverlayController.Clock.UpdateTime(_dayNightCycle.Phase);
				}
			}
		}

		public void ClientPostUpdate(Timestep step, AvatarController avatarController) {
			_entities.ClientPostUpdate(step, this, avatarController);
		}

		/// <summary>
		/// The packet's "near" and "far" corners become chunk keys bounding the region this client
		/// drops.
		/// </summary>
		private void HandleChunkDrops(DataPacket dataPacket) {
			if(Server) {
				throw new Exception("Should not handle ChunkDrops on the Server");
			}

			var near = dataPacket.Blob.GetBlob("near").GetVector3I();
			var far = dataPacket.Blob.GetBlob("far").GetVector3I();
			var region = new DroppedChunkRegion(new ChunkKey(near), new ChunkKey(far));
			_worldManager.HandleChunkDrops(region);
		}

		/// <summary>
		/// The tile value arrives as a long in the blob and is narrowed to uint for ChunkTile. The
		/// packet is parsed before the server check, but only clients apply it.
		/// </summary>
		private void HandleTileUpdate(DataPacket dataPacket) {
			var position = dataPacket.Blob.GetBlob("position").GetVector3I();
			var tile = new ChunkTile((uint)dataPacket.Blob.GetLong("tile"));

			if (Server)
				throw new Exception("Should not handle TileUpdate on the Server");

			_worldManager.HandleTileUpdate(position, tile);
		}

		private void HandleDeleteEntity(DataPacket dataPacket) {
			var id = dataPacket.Blob.GetLong("id");
			_entities.Remove(new EntityId(id), this);
		}

		/// <summary>
		/// The leaving player's data is saved while the entity still exists. Removal then happens
		/// even if the lookup failed.
		/// </summary>
		private void HandleDestroyConnectionEntity(DataPacket dataPacket) {
			var id = dataPacket.Blob.GetLong("id");

			Entity entity;
			if (_entities.TryGet(new EntityId(id), out entity))
				_entityPersistence.PlayerPersistance.SaveDisconnectingPlayer(entity);

			_entities.Remove(new EntityId(id), this);
		}

		/// <summary>
		/// The entity is built from the packet's id and kind and filled by HandleUpdate before
		/// AddEntity. It therefore arrives bound and registered with its full state.
		/// </summary>
		private void HandleCreateEntity(DataPacket dataPacket) {
			var id = dataPacket.Blob.GetLong("id");
			var kind = dataPacket.Blob.GetString("kind");

			var entity = new Entity(new EntityId(id), false, kind, Server);
			entity.HandleUpdate(dataPacket);

			AddEntity(entity);
		}

		/// <summary>
		/// Messages for ids not present on this side are dropped.
		/// </summary>
		private void HandleEntitySay(DataPacket dataPacket) {
			var id = dataPacket.Blob.GetLong("id");

			Entity entity;
			if (_entities.TryGet(new EntityId(id), out entity)) {
				entity.Say(dataPacket.Blob.GetString("message"));
			}
		}

		/// <summary>
		/// Updates for unknown ids are logged and discarded. No entity is created for them.
		/// </summary>
		private void HandleUpdateEntity(DataPacket dataPacket) {
			var id = new EntityId(dataPacket.Blob.GetLong("id"));

			Entity entity;
			if (_entities.TryGet(id, out entity)) {
				entity.HandleUpdate(dataPacket);
			} else {
				Logger.WriteLine("Update for unknown entity " + id);
			}
		}

		/// <summary>
		/// Server side: a new player entity is constructed from the connection blob and added,
		/// which binds it and registers it with the chunk entities manager. Its full player data is
		/// then saved.
		/// </summary>
		private void HandleCreateConnectionEntity(DataPacket dataPacket) {
			var id = dataPacket.Blob.GetLong("id");

			var entity = new Entity(new EntityId(id), Server, "player", Server);
			entity.Construct(dataPacket.Blob, this);
			AddEntity(entity);

			_entityPersistence.PlayerPersistance.SaveAllPlayerDataOnConnect(entity);
		}

		public bool TryGetAndAssignPlayerData(string uid, string username, out Blob data) {
			return _entityPersistence.PlayerPersistance.TryGetAndAssignPlayerData(uid, username, out data);
		}

		/// <summary>
		/// The mail members below forward to MailManager. The mutating ones pass this universe
		/// along.
		/// </summary>
		public void RegisterPlayerForMail(string uid, string username) {
			this._mailManager.RegisterPlayer(uid, username, this);
		}

		public void CountMailForPlayer(string uid, out int count, out int unread) {
			this._mailManager.CountMail(uid, out count, out unread);
		}

		public override void SendMail(string uid, MailItem mail, bool keepUnique) {
			this._mailManager.SendMail(uid, mail, this, keepUnique);
		}
		public override void SendMailToAll(MailItem mail, bool keepUnique) {
			this._mailManager.SendMailToAll(mail, this, keepUnique);
		}
		public override void FetchMail(string uid, MailItem[] inbox, int offset) {
			this._mailManager.FetchMail(uid, inbox, offset);
		}

		public override void MarkMailRead(string uid, int mail, int offset) {
			this._mailManager.MarkMailRead(uid, mail, offset, this);
		}

		public override void ClaimMailItems(string uid, int mail, int offset) {
			this._mailManager.ClaimItems(uid, mail, offset, this);
		}

		public override bool DoesUnclaimedMailItemsContainItem(string uid, Item item) {
			return this._mailManager.DoesUnclaimedMailContainItem(uid, item);
		}

		public override int CountItemsWithCodeInMail(string uid, string code) {
			return this._mailManager.CountItemsWithCodeInMail(uid, code);
		}

		public override void ClaimMailPetals(string uid, int mail, int offset) {
			this._mailManager.ClaimPetals(uid, mail, offset, this);
		}

		public override void DeleteMailItem(string uid, int mail, int offset) {
			this._mailManager.DeleteMail(uid, mail, offset, this);
		}

		public override bool IsMailRead(string uid, MailItem mail) {
			return this._mailManager.HasMailBeenRead(uid, mail);
		}

		public override bool IsMailSent(string uid, MailItem mail) {
			return this._mailManager.HasMail(uid, mail);
		}

		public override void UpdateMailPlayerDisplayName(string uid, string name) {
			this._mailManager.UpdateUsername(uid, name);
		}

		public override Dictionary<string, string> GetAllMailPlayers() {
			return this._mailManager.GetAllMailPlayers();
		}

		public override void GetMailCount(string uid, out int mailCount, out int unreadMailCount) {
			this._mailManager.CountMail(uid, out mailCount, out unreadMailCount);
		}

		/// <summary>
		/// Packets are only queued here. They are handled in the next Update.
		/// </summary>
		public void EnquePacket(DataPacket packet) {
			_pendingInput.Enqueue(packet);
		}

		/// <summary>
		/// Entity packets go out first. Then, if any settings key changed since the last send, the
		/// settings blob is sent to every viewport. ResetUpdated clears the change marks, so the
		/// same changes are not resent.
		/// </summary>
		private void SendEntityPackets(List<ClientViewport> views) {
			_entities.SendEntityPackets(Step, views);

			if (_universeSettings.HasChanges()) {
				foreach (var view in views) {
					view.SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.UniverseSettingsUpdate, null, _universeSettings, false));
				}

				_universeSettings.ResetUpdated();
			}
		}

		/// <summary>
		/// Clears the local-control flag on every entity that has a Controller, then sets it on the
		/// given entity. A null or unknown id leaves all of them unflagged.
		/// </summary>
		public void FlagControlledEntity(EntityId controlledEntityId) {
			foreach (var pair in _entities.AllEntities()) {
				if (pair.Value.Controller != null)
					pair.Value.Logic.IsLocallyControlled = false;
			}

			if (!controlledEntityId.IsNull()) {
				Entity entity;
				if (_entities.TryGet(controlledEntityId, out entity)) {
					entity.Logic.IsLocallyControlled = true;
				}
			}
		}

		public override bool ReadTileIds(Vector3I position, Vector3I size, uint[] tileIds, ChunkFetch chunkScratch, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			return _world.ReadTileIds(position, size, tileIds, chunkScratch, accessFlags, kind, entityId);
		}

		public override Entity FindNearestEntityInRange(Vector3D position, float range, Func<Entity, bool> filter) {
			return _entities.FindNearestEntityInRange(position, range, filter);
		}

		public override void FindAllEntitiesInRange(Lyst<Entity> entities, Vector3D position, float range, Func<Entity, bool> filter) {
			_entities.FindAllEntitiesInRange(entities, position, range, filter);
		}

		public override void ForAllEntitiesInRange(Vector3D position, float range, Action<Entity> item) {
			_entities.ForAllEntitiesInRange(position, range, item);
		}

		protected override bool ReadTiles(Lyst<Vector3I> positions, Lyst<Tile> tilesResult, ChunkFetch chunkScratch, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			return _world.ReadTiles(positions, tilesResult, chunkScratch, accessFlags, kind, entityId);
		}

		protected override bool InnerEntityRayIntersect(RayD ray, double rayLimit, Entity self, out Entity entity, out Vector3D hitPoint) {
			return _entities.FindInteractableCollidingEntity(ray, rayLimit, self, out entity, out hitPoint);
		}

		public override bool ReadTile(Vector3I position, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Tile result) {
			return _world.ReadTile(position, accessFlags, kind, entityId, out result);
		}

		public override bool ReadTileRegion(Vector3I position, Vector3I size, Tile[] tiles, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			return _world.ReadTiles(position, size, tiles, accessFlags, kind, entityId);
		}

		public bool ReadTileIds(Vector3I position, Vector3I size, uint[] tiles, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			return _world.ReadTileIds(position, size, tiles, accessFlags, kind, entityId);
		}

		public bool ReadTileIdsEagerly(Vector3I position, Vector3I size, uint[] tiles, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			return _world.ReadTileIdsEagerly(position, size, tiles, accessFlags, kind, entityId);
		}

		/// <summary>
		/// Reads a 5x5x5 region at position into the shared buffer. On failure the out array is
		/// null and the buffer may have been partly written.
		/// </summary>
		public override bool ReadTile125Region(Vector3I position, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Tile[] tempTiles) {
			tempTiles = null;

			if (!_world.ReadTiles(position, new Vector3I(5, 5, 5), _tile125Temp, accessFlags, kind, entityId))
				return false;

			tempTiles = _tile125Temp;
			return true;
		}

		/// <summary>
		/// Uses the same 125-entry buffer. The array stays 125 long, so callers must index it as
		/// 3x3x3 themselves.
		/// </summary>
		public override bool ReadTile27Region(Vector3I position, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Tile[] tempTiles) {
			tempTiles = null;

			if (!_world.ReadTiles(position, new Vector3I(3, 3, 3), _tile125Temp, accessFlags, kind, entityId))
				return false;

			tempTiles = _tile125Temp;
			return true;
		}

		public override bool ReadLighting(Vector3I position, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out TileLight tileLight, out TileLight tileEmissive) {
			return _world.ReadLighting(position, accessFlags, kind, entityId, out tileLight, out tileEmissive);
		}

		/// <summary>
		/// Writes a single cell. Compound components span several cells and must go through
		/// PlaceTile, so they are refused here.
		/// </summary>
		public override bool DirectWriteTile(Vector3I position, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			if (tile.Configuration.CompoundComponent)
				throw new Exception("Cannot DirectWriteTile compound tiles");

			return _world.PlaceTile(position, tile, accessFlags, kind, entityId);
		}

		public override void PriorityHintChunks(ChunkKey[] chunks, int count, ChunkFetchKind kind, EntityId id) {
			_world.HintChunks(chunks, count, kind, id);
		}

		/// <summary>
		/// Post-increment: this returns the current value and then advances it. A source of 1500
		/// yields id 1500 and leaves 1501.
		/// </summary>
		public override EntityId AllocateNewEntityId() {
			return new EntityId(_localIdSource++);
		}

		/// <summary>
		/// Binds the entity to this universe before adding it. On the server the chunk entities
		/// manager is also told about the new entity.
		/// </summary>
		public override void AddEntity(Entity entity) {
			entity.Bind(this);
			_entities.Add(entity);

			if (Server) {
				((ServerWorldManager)_worldManager).ChunkEntitiesManager.RegisterNewEntity(entity);
			}
		}

		/// <summary>
		/// Like AddEntity, but without registering the entity with the chunk entities manager.
		/// </summary>
		public override void RestoredPersistedEntity(Entity entity) {
			entity.Bind(this);
			_entities.Add(entity);
		}

		public FestivalManager FestivalManager() {
			return _livingWorldManager.FestivalManager;
		}

		/// <summary>
		/// Both prices depend on the current day from the clock, which PricingManager uses.
		/// </summary>
		public override int GetItemSellPrice(PlayerEntityLogic player, Item item) {
			return _pricingManager.GetItemSellPrice(player, item, _dayNightCycle.Day);
		}

		public override int GetItemBuyPrice(PlayerEntityLogic player, Item item) {
			return _pricingManager.GetItemBuyPrice(player, item, _dayNightCycle.Day);
		}

		/// <summary>
		/// A stack price is the unit price times the count: 12 per item and 5 items gives 60.
		/// </summary>
		public override int GetItemStackSellPrice(PlayerEntityLogic player, ItemStack stack) {
			return GetItemSellPrice(player, stack.Item) * stack.Count;
		}

		public override int GetItemStackBuyPrice(PlayerEntityLogic player, ItemStack stack) {
			return GetItemBuyPrice(player, stack.Item) * stack.Count;
		}

		/// <summary>
		/// Records the sale in pricing for the current day and adds the count to the server's
		/// items-sold statistic.
		/// </summary>
		public override void RegisterItemSale(ItemStack stack) {
			_pricingManager.RegisterSales(stack, _dayNightCycle.Day);
			ServerContext.Statistics.UpdateStatistic(stack.Item, Statistic.ItemsSold, stack.Count);
		}

		public override void RegisterItemPurchase(ItemStack stack) {
			_pricingManager.RegisterPurchase(stack, _dayNightCycle.Day);
			ServerContext.Statistics.UpdateStatistic(stack.Item, Statistic.ItemsBought, stack.Count);
		}

		public Entity LocalAvatar() {
			return _entities.LocalAvatar();
		}

		public override EntityIdMap<Entity> AllEntities() {
			return _entities.AllEntities();
		}

		/// <summary>
		/// Looks locally first. On the server a miss asks the chunk entities manager to force-load
		/// the entity, so a lookup can load an entity as a side effect.
		/// </summary>
		public override bool TryGetEntity(EntityId id, out Entity entity) {
			if (_entities.TryGet(id, out entity))
				return true;

			if (!Server)
				return false;

			return ((ServerWorldManager)_worldManager).ChunkEntitiesManager.TryForceLoadEntity(id, this, out entity);
		}

		public override bool TryGetEntityByGUID(string guid, out Entity entity) {
			return _entities.TryGetEntityByGUID(guid, out entity);
		}

		/// <summary>
		/// On the server, removal goes through the chunk entities manager. Clients remove from the
		/// local set directly.
		/// </summary>
		public override void RemoveEntity(EntityId entityId) {
			if (Server)
				((ServerWorldManager)_worldManager).ChunkEntitiesManager.RemoveEntity(entityId, this);
			else
				_entities.Remove(entityId, this);
		}

		/// <summary>
		/// Combines the Tag of each requested chunk into one order-sensitive value: for each chunk
		/// the accumulator is multiplied by 17 and then XORed with the tag. Example with tags 3 and
		/// 5: 0*17 XOR 3 = 3, then 3*17 = 51 and 51 XOR 5 = 54. A chunk that could not be fetched
		/// contributes only the multiply. The shared fetch is cleared afterwards, so this is not
		/// reentrant.
		/// </summary>
		public override long ChunkTags(ChunkKey[] localChunks, int count, ChunkFetchKind kind, EntityId entityId) {
			_tagNeighbourhood.PrepareScratch(count);
			_tagNeighbourhood.Count = count;

			for (var i = 0; i < count; i++) {
				_tagNeighbourhood.Keys[i] = localChunks[i];
				_tagNeighbourhood.Actives[i] = true;
			}

			// The known-lifetime mode is set only for this fetch and reset afterwards.
			_tagNeighbourhood.RequestWithKnownLifetime = true;
			_world.FetchChunks(_tagNeighbourhood, TileAccessFlags.None, kind, entityId);

			long accum = 0;
			var chunks = _tagNeighbourhood.Chunks;
			for (var i = 0; i < count; i++) {
				accum *= 17;
				var chunk = chunks[i].V;
				if (chunk != null) {
					accum ^= chunk.Tag;
				}
			}

			_tagNeighbourhood.Clear();
			_tagNeighbourhood.RequestWithKnownLifetime = false;

			return accum;
		}

		/// <summary>
		/// Resolves to the compound core first, so any cell of a multi-cell tile finds the same
		/// entity. On the server the core's chunk is activated before the lookup. Unlike
		/// FetchTileStateEntityLogic, this never creates a missing entity.
		/// </summary>
		public override bool TryFetchTileStateEntityLogic(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out TileStateEntityLogic tileStateEntityLogic) {
			if (!FindCompoundTileCore(location, accessFlags, kind, entityId, out location)) {
				tileStateEntityLogic = null;
				return false;
			}

			if (Server)
				((ServerWorldManager)_worldManager).ChunkEntitiesManager.ActivateChunk(new ChunkKey(location), this);

			var tse = _entities.FetchTileStateEntity(location, this);

			if (tse != null)
				tileStateEntityLogic = (TileStateEntityLogic)tse.Logic;
			else
				tileStateEntityLogic = null;

			return tileStateEntityLogic != null;
		}

		public override TileStateEntityLogic FetchTileStateEntityLogic(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			Tile act;
			return FetchTileStateEntityLogic(location, accessFlags, kind, entityId, out act);
		}

		/// <summary>
		/// Does the same lookup as TryFetchTileStateEntityLogic and also returns the core tile. On
		/// the server, when no entity exists and the tile declares a TileStateKind, one is created
		/// through the tile state database. Construction errors are logged and give null.
		/// </summary>
		public override TileStateEntityLogic FetchTileStateEntityLogic(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Tile tile) {
			if (!FindReadCompoundTileCore(location, accessFlags, kind, entityId, out location, out tile)) {
				return null;
			}

			if (Server)
				((ServerWorldManager)_worldManager).ChunkEntitiesManager.ActivateChunk(new ChunkKey(location), this);

			var tse = _entities.FetchTileStateEntity(location, this);

			if (tse != null) {
				return (TileStateEntityLogic)tse.Logic;
			}

			if (Server) {
				try {
					if (!tile.Configuration.TileStateKind.IsNullOrEmpty()) {
						var ctse = GameContext.TileStateDatabase.Get(tile.Configuration.TileStateKind);
						tse = ctse.Instance(location, tile, this);
					}
				} catch (Exception e) {
					Logger.LogException("Failed to construct TSE at :" + location + " for tile:" + tile.Configuration.Code, e);
				}
			}

			if (tse != null) {
				return (TileStateEntityLogic)tse.Logic;
			}

			return null;
		}

		/// <summary>
		/// Returns the position of the tile that owns location. A non-filler is its own core. A
		/// filler's CompoundOffset is followed once, and the result is accepted only if it is a
		/// compound component whose bounds cover the filler. Example: a filler at (10,5,3) with
		/// offset (-1,0,0) resolves to (9,5,3). A failed bounds check triggers server-side repair
		/// and returns false.
		/// </summary>
		public override bool FindCompoundTileCore(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Vector3I core) {
			core = location;
			Tile tile;
			if (!_world.ReadTile(location, accessFlags, kind, entityId, out tile))
				return false;

			if (!tile.Configuration.CompoundFiller) {
				core = location;
				return true;
			}

			location += tile.Configuration.CompoundOffset(tile);

			if (!_world.ReadTile(location, accessFlags, kind, entityId, out tile))
				return false;

			// core still holds the original filler position here, so the bounds check receives the
			// core tile, the filler position and the core position.
			if (tile.Configuration.CompoundComponent && tile.Configuration.CompoundTileWithinCompoundBounds(tile, core, location)) {
				core = location;
				return true;
			}

			// On this failure path core stays at the input location, which is the filler being
			// repaired.
			FixUpBrokenCompoundTile(core, kind, entityId);
			return false;

		}

		/// <summary>
		/// Like FindCompoundTileCore, but it also returns the tile. On success that is the core
		/// tile, which for a non-filler is the tile at location itself.
		/// </summary>
		public override bool FindReadCompoundTileCore(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Vector3I core, out Tile tile) {
			core = location;
			if (!_world.ReadTile(location, accessFlags, kind, entityId, out tile))
				return false;

			if (!tile.Configuration.CompoundFiller)
				return true;

			location += tile.Configuration.CompoundOffset(tile);

			if (!_world.ReadTile(location, accessFlags, kind, entityId, out tile))
				return false;

			if (tile.Configuration.CompoundComponent && tile.Configuration.CompoundTileWithinCompoundBounds(tile, core, location)) {
				core = location;
				return true;
			}

			FixUpBrokenCompoundTile(core, kind, entityId);
			return false;

		}

		public List<string> GetAllSalesItemKeys() {
			return _pricingManager.GetAllSalesKeys();
		}

		/// <summary>
		/// Calls on a client do nothing. When the given filler was broken and has been replaced,
		/// the surrounding area is scanned for more broken fillers.
		/// </summary>
		public override void FixUpBrokenCompoundTile(Vector3I location, ChunkFetchKind kind, EntityId entityId) {
			if (!Server)
				return;

			if (InnerFixUpBrokenCompoundTile(location, kind, entityId))
				ScanRegionForBrokenCompoundTiles(location, kind, entityId);
		}

		/// <summary>
		/// A flood fill. Each repaired position enqueues its 11x11x11 neighbourhood (offsets -5..5,
		/// 1331 positions) minus closed ones, and each dequeued position is closed and checked.
		/// Expansion continues only from positions that were actually repaired, so the scan ends
		/// once the neighbourhoods of all repaired positions contain no more broken fillers.
		/// </summary>
		private void ScanRegionForBrokenCompoundTiles(Vector3I location, ChunkFetchKind kind, EntityId entityId) {
			var open = new UniqueQueue<Vector3I>();
			var closed = new HashSet<Vector3I> { location };

			Action<Vector3I> addOpen = l => {
				for (var y = -5; y <= 5; y++) {
					for (var z = -5; z <= 5; z++) {
						for (var x = -5; x <= 5; x++) {
							var pos = l + new Vector3I(x, y, z);
							if (!closed.Contains(pos))
								open.Enqueue(pos);
						}
					}
				}
			};

			addOpen(location);

			while (open.Count > 0) {
				var scanPos = open.Dequeue();
				closed.Add(scanPos);
				if (InnerFixUpBrokenCompoundTile(scanPos, kind, entityId)) {
					addOpen(scanPos);
				}
			}
		}

		/// <summary>
		/// Returns true when location holds a filler whose offset does not lead to a non-filler
		/// compound component covering it; on the server the filler has then been overwritten with
		/// sky. Returns false when either read fails, when the tile is not a filler, or when the
		/// filler is valid.
		/// </summary>
		private bool InnerFixUpBrokenCompoundTile(Vector3I location, ChunkFetchKind kind, EntityId entityId) {
			var orig = location;
			Tile tile;
			if (!_world.ReadTile(location, TileAccessFlags.None, kind, entityId, out tile))
				return false;

			if (!tile.Configuration.CompoundFiller)
				return false;

			location += tile.Configuration.CompoundOffset(tile);

			if (!_world.ReadTile(location, TileAccessFlags.None, kind, entityId, out tile))
				return false;

			if (tile.Configuration.CompoundComponent) {
				if (!tile.Configuration.CompoundFiller) {
					if (tile.Configuration.CompoundTileWithinCompoundBounds(tile, orig, location))
						return false;
				}
			}

			// A client reports the broken filler without writing anything.
			if (!Server)
				return true;

			Logger.WriteLine("Detected compound meta tile without base tile at: " + orig);
			var sky = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.Sky").MakeTile();
			return _world.PlaceTile(orig, sky, TileAccessFlags.None, kind, entityId);
		}

		/// <summary>
		/// Wraps the detailed check. The effect and notification are produced only when
		/// NotifyPlayerOnTotemProtection is set, the actor is a player and a notification code was
		/// produced. Failures without a code, such as unbreakable tiles, stay silent.
		/// </summary>
		public override bool CanRemoveTile(Entity entity, Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			string notificationCode;
			if (!CanRemoveTile(entity, location, accessFlags, kind, entityId, out notificationCode)) {
				if (accessFlags.HasFlag(TileAccessFlags.NotifyPlayerOnTotemProtection)) {
					if (entity != null && entity.PlayerEntityLogic != null) {
						if (!notificationCode.IsNullOrEmpty()) {
							ProduceTotemUnbreakableEffect(entity, location, accessFlags, kind, entityId);
							var notification = GameContext.NotificationDatabase.CreateNotificationFromCode(notificationCode, entity.Step, NotificationParams.EmptyParams);
							entity.PlayerEntityLogic.ShowNotification(notification);
						}
					}
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// The effect thickness comes from the core tile's bounding box: the mean of its X and Z
		/// widths, clamped to 1..1.5. It defaults to 1 when the core cannot be read or is not
		/// solid. Widths 2 and 0.5 give 1.25; widths 0.4 and 0.4 give 0.4, which is raised to 1.
		/// </summary>
		public override void ProduceTotemUnbreakableEffect(Entity entity, Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {

			Vector3I origin;
			Tile original;
			var thickness = 1f;

			if (FindReadCompoundTileCore(location, accessFlags, kind, entityId, out origin, out original)) {
				if (original.Configuration.Solid) {
					Vector3D _;
					var aab = original.Configuration.FetchBoundingBox(original.Variant(), out _);
					var wdif = aab.Max - aab.Min;

					//Can't do X/Z separately since some things are weird :(
					thickness = ((wdif.X + wdif.Z) / 2).Clamp(1, 1.5f);
				}
			}

			BaseEffects.CantBreakTileEffect(entity, location, thickness);


			// If a village totem blocks this location, a particle line is drawn to it. The line
			// ends at the totem entity's tile center when that entity resolves, and otherwise at
			// the totem location's center.
			var blockingTotem = ServerContext.VillageDirector.Village.GetBlockingTotem(location);
			if (blockingTotem != null) {
				var totemTSE = FetchTileStateEntityLogic(blockingTotem.Location(), accessFlags, kind, entityId) as TotemTileStateEntityLogic;
				if (totemTSE != null) {
					ParticleLineEntityBuilder.SpawnLine(entity, this, location.ToTileCenterVector3D(), totemTSE.GetTileCenter(), 10f, 1f, "dornenor.effect.totem.BlockingLine");
				} else {
					ParticleLineEntityBuilder.SpawnLine(entity, this, location.ToTileCenterVector3D(), blockingTotem.Location().ToTileCenterVector3D(), 10f, 1f, "dornenor.effect.totem.BlockingLine");
				}
			}
		}

		/// <summary>
		/// The checks run in this order: resolve to the compound core; unbreakable check, over
		/// every occupied space for compound tiles; then, with CheckTotemProtection, village
		/// protection for players, the festival rule and the totem's own breakability; finally the
		/// modding controller. Only the totem and festival checks set notificationCode; every other
		/// failure leaves it empty.
		/// </summary>
		public override bool CanRemoveTile(Entity entity, Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out string notificationCode) {
			notificationCode = "";
			Tile tile;
			if (!FindReadCompoundTileCore(location, accessFlags, kind, entityId, out location, out tile))
				return false;


			if (tile.Configuration is null) {
				throw new Exception("original.Configuration is null");
			}

			if (tile.Configuration.CompoundComponent) {
				_spacesScrap.ClearDontZero();
				tile.Configuration.OccupiedSpaces(tile, location, _spacesScrap);
				foreach (var space in _spacesScrap) {
					Tile origSpace;
					if (!_world.ReadTile(space, accessFlags, kind, entityId, out origSpace))
						return false;

					if (origSpace.Configuration.Unbreakable && !accessFlags.HasFlag(TileAccessFlags.OverrideUnbreakable))
						return false;
				}
			} else {
				if (tile.Configuration.Unbreakable && !accessFlags.HasFlag(TileAccessFlags.OverrideUnbreakable)) {
					return false;
				}
			}
			if (accessFlags.HasFlag(TileAccessFlags.CheckTotemProtection)) {
				if (entity != null && entity.PlayerEntityLogic != null && !ServerContext.VillageDirector.Village.CanBreakTile(location)) {
					notificationCode = "dornenor.notifications.totem.UnbreakableTotemRegion";
					return false;
				}

				// OverrideUnbreakable skips the festival and totem-state checks, but not the
				// village protection check above.
				if (!accessFlags.HasFlag(TileAccessFlags.OverrideUnbreakable)) {
					// festival check for breaking festival totems
					FestivalDefinition def;
					// While any festival is active, tiles not flagged CanBreakDuringFestival
					// cannot be removed. A null entity skips this check.
					if (entity != null && TryGetFestival(out def)) {
						if (!tile.Configuration.CanBreakDuringFestival) {
							notificationCode = "dornenor.notifications.festival.UnbreakableFestivalTotem";
							return false;
						}
					}

					// The totem component is resolved through ResolveTileComponent, so a plant
					// stage or plant can also supply it.
					var totem = ResolveTileComponent<TotemComponent>(tile);
					if (totem != null) {
						TileStateEntityLogic tselogic;
						if (TryFetchTileStateEntityLogic(location, accessFlags, kind, entityId, out tselogic)) {
							if (tselogic is TotemTileStateEntityLogic activeTotem) {
								string ss;
								if (!activeTotem.IsBreakable(out ss)) {
									notificationCode = ss;
									return false;
								}
							}
						}
					}
				}
			}

			if (GameContext.ModdingController is null) {
				throw new Exception("GameContext.ModdingController is null");
			}
			return GameContext.ModdingController.CanRemoveTile(entity, location, accessFlags);
		}

		/// <summary>
		/// The float position is converted with Convert.ToInt32, which rounds to the nearest
		/// integer with ties to even (2.5 becomes 2, 3.5 becomes 4) instead of truncating.
		/// </summary>
		public override bool CanInteractWithTile(Entity entity, Vector3F location, ChunkFetchKind kind, EntityId entityId) {
			Tile tile;
			if (!ReadTile(new Vector3I(Convert.ToInt32(location.X), Convert.ToInt32(location.Y), Convert.ToInt32(location.Z)), TileAccessFlags.None, kind, entityId, out tile)) {
				return false;
			}
			return GameContext.ModdingController.CanInteractWithTile(entity, location, tile);
		}

		/// <summary>
		/// A null entity on either side is refused before the mods are consulted.
		/// </summary>
		public override bool CanInteractWithEntity(Entity entity, Entity lookedAtEntity) {
			if (entity == null || lookedAtEntity == null) {
				return false;
			}
			return GameContext.ModdingController.CanInteractWithEntity(entity, lookedAtEntity);
		}

		/// <summary>
		/// Removes the whole object that owns location by writing sky over it. For compound objects
		/// every occupied space of the core is cleared. A space other than the core is left alone
		/// if it is unreadable, is not a filler, or points to a different core, and each skip is
		/// logged. The totem and mod checks are not run here; they live in CanRemoveTile.
		/// </summary>
		public override void RemoveTile(Entity entity, Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			//the "removes tile" stuff
			Tile original;
			if (!FindReadCompoundTileCore(location, accessFlags, kind, entityId, out location, out original)) {
				Logger.WriteLine("Failed to remove unavailable tile at: " + location);
				return;
			}

			if (original.Configuration.Unbreakable && !accessFlags.HasFlag(TileAccessFlags.OverrideUnbreakable)) {
				Logger.WriteLine("Failed to remove unbreakable tile at: " + location + " of type: " + original.Configuration.Code);
				return;
			}

			var sky = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.Sky").MakeTile();

			if (original.Configuration.CompoundComponent) {
				_spacesScrap.ClearDontZero();
				original.Configuration.OccupiedSpaces(original, location, _spacesScrap);
				foreach (var space in _spacesScrap) {
					Tile origSpace;
					if (!_world.ReadTile(space, accessFlags, kind, entityId, out origSpace)) {
						Logger.WriteLine("Failed to remove all spaces while removing compound object at: " + space + " chunk unavailable.");
						continue;
					}

					if (space != location) {
						if (!origSpace.Configuration.CompoundFiller) {
							Logger.WriteLine("Failed to remove all spaces while removing compound object at: " + space + " missing compound filler.");
							continue;
						}

						// The filler's offset must lead back to this core. A filler at (11,5,3)
						// with offset (-2,0,0) snaps to (9,5,3).
						var snapLoc = space + origSpace.Configuration.CompoundOffset(origSpace);

						if (snapLoc != location) {
							Logger.WriteLine("Failed to remove all spaces while removing compound object at: " + space + " compound filler with incorrect offset.");
							continue;
						}
					}

					if (!_world.PlaceTile(space, sky, accessFlags, kind, entityId)) {
						Logger.WriteLine("Failed to remove all spaces while removing compound object at: " + space);
						continue;
					}
				}
			} else {
				if (!_world.PlaceTile(location, sky, accessFlags, kind, entityId))
					Logger.WriteLine("Failed to remove tile at: " + location);
			}
		}

		/// <summary>
		/// CompoundTiles expands the tile into (position, tile) pairs for its cells. Each pair is
		/// written on its own, so a failure leaves a partly placed object and is only logged. No
		/// checks run here; those are in CanPlaceTile. The pooled list is cleared and released at
		/// the end.
		/// </summary>
		public override void PlaceTile(Entity entity, Vector3I location, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			//the "places tile" stuff
			var compoundTiles = Allocator.Vector3ITileLystAllocator.Allocate();
			tile.Configuration.CompoundTiles(tile, location, compoundTiles);

			foreach (var compoundTile in compoundTiles) {
				if (!_world.PlaceTile(compoundTile.A, compoundTile.B, accessFlags, kind, entityId)) {
					Logger.WriteLine("Failed to place all tiles while placing compound object at: " + compoundTile.A);
				}
			}

			// Tiles marked PrefetchTileState get their tile-state entity fetched, or created on
			// the server, right away.
			if (tile.Configuration.PrefetchTileState)
				FetchTileStateEntityLogic(location, accessFlags, kind, entityId);

			compoundTiles.Clear();
			Allocator.Vector3ITileLystAllocator.Release(ref compoundTiles);
		}

		public override bool IsCreativeModeEnabled() {
			return _creativeMode;
		}

		/// <summary>
		/// Every cell the tile would occupy must resolve to an open, breakable tile that
		/// CanRemoveTile allows. Colliding tiles must not overlap any entity unless IgnoreEntities
		/// is set. Unless IgnorePlacementConstraints is set, at least one cell needs a neighbour
		/// that attaches back toward it. Mods get the final say.
		/// </summary>
		public override bool CanPlaceTile(Entity entity, Vector3I location, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			if (tile.Configuration == null)
				return false;

			// _spacesScrap holds the new footprint and is reused by the attachment scan below.
			_spacesScrap.ClearDontZero();
			tile.Configuration.OccupiedSpaces(tile, location, _spacesScrap);

			foreach (var space in _spacesScrap) {
				Tile prior;
				Vector3I priorLoc;
				if (!FindReadCompoundTileCore(space, accessFlags, kind, entityId, out priorLoc, out prior))
					return false;

				if (!prior.Configuration.Open)
					return false;

				if (prior.Configuration.Unbreakable && !accessFlags.HasFlag(TileAccessFlags.OverrideUnbreakable))
					return false;

				if (!CanRemoveTile(entity, space, accessFlags, kind, entityId))
					return false;
			}

			if (tile.Configuration.Collision && !accessFlags.HasFlag(TileAccessFlags.IgnoreEntities)) {
				Vector3F vec3F;
				CollisionBoxF[] boxes;
				CollisionBoxF cameraShake;
				tile.Configuration.FetchCollisionBoxes(tile.Variant(), out boxes, out vec3F, out cameraShake);
				// Collision boxes are placed at the tile position plus the configuration offset,
				// plus any per-tile offset that TileOffset reports.
				var vec3D = location.ToVector3D() + vec3F.ToVector3D();
				Vector3F off1;
				if (TileOffset(location, accessFlags, kind, entityId, out off1))
					vec3D += off1.ToVector3D();
				foreach (var collisionBox in boxes) {
					var shape = collisionBox.ToShape().Translate(vec3D);
					Entity collidingEntity;
					if (_entities.FindCollidingEntity(shape, out collidingEntity))
						return false;
				}
			}

			// Attachment uses opposite faces: placing with YN, the cell below, needs that tile to
			// allow YP, and the same holds for each axis. The first attachment found ends the
			// scan. An unreadable neighbour in any checked direction fails the whole check.
			if (!accessFlags.HasFlag(TileAccessFlags.IgnorePlacementConstraints)) {
				var placementDirections = tile.Configuration.PlacementDirections(tile);
				var attached = false;

				foreach (var pos in _spacesScrap) {
					if (placementDirections.YN) {
						Tile t;
						if (!FindReadCompoundTileCore(pos + new Vector3I(0, -1, 0), accessFlags, kind, entityId, out var nPos, out t))
							return false;
						if (t.Configuration.AttachmentDirections(t).YP) {
							attached = true;
							break;
						}
					}
					if (placementDirections.YP) {
						Tile t;
						if (!FindReadCompoundTileCore(pos + new Vector3I(0, 1, 0), accessFlags, kind, entityId, out var nPos, out t))
							return false;
						if (t.Configuration.AttachmentDirections(t).YN) {
							attached = true;
							break;
						}
					}
					if (placementDirections.XN) {
						Tile t;
						if (!FindReadCompoundTileCore(pos + new Vector3I(-1, 0, 0), accessFlags, kind, entityId, out var nPos, out t))
							return false;
						if (t.Configuration.AttachmentDirections(t).XP) {
							attached = true;
							break;
						}
					}
					if (placementDirections.XP) {
						Tile t;
						if (!FindReadCompoundTileCore(pos + new Vector3I(1, 0, 0), accessFlags, kind, entityId, out var nPos, out t))
							return false;
						if (t.Configuration.AttachmentDirections(t).XN) {
							attached = true;
							break;
						}
					}
					if (placementDirections.ZN) {
						Tile t;
						if (!FindReadCompoundTileCore(pos + new Vector3I(0, 0, -1), accessFlags, kind, entityId, out var nPos, out t))
							return false;
						if (t.Configuration.AttachmentDirections(t).ZP) {
							attached = true;
							break;
						}
					}
					if (placementDirections.ZP) {
						Tile t;
						if (!FindReadCompoundTileCore(pos + new Vector3I(0, 0, 1), accessFlags, kind, entityId, out var nPos, out t))
							return false;
						if (t.Configuration.AttachmentDirections(t).ZN) {
							attached = true;
							break;
						}
					}
				}

				if (!attached)
					return false;
			}

			return GameContext.ModdingController.CanPlaceTile(entity, location, tile, accessFlags);
		}

		/// <summary>
		/// There are two paths. A simple new tile replaces whatever is at location, first removing
		/// a compound original as a whole. A compound new tile clears the object under each of its
		/// cells before writing that cell. Afterwards, prefetching tiles have their tile-state
		/// entity told who placed them and given tselData, and totem scans are triggered.
		/// </summary>
		public override void ReplaceTile(Entity entity, Vector3I location, Tile tile, Blob tselData, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			//the "replace tile" stuff
			var alreadyRemoved = false;
			if (!tile.Configuration.CompoundComponent) {
				Tile original;
				if (!ReadTile(location, accessFlags, kind, entityId, out original)) {
					Logger.WriteLine("Failed to fetch original tile: " + location);
					return;
				}

				if (original.Configuration.Unbreakable && !accessFlags.HasFlag(TileAccessFlags.OverrideUnbreakable)) {
					Logger.WriteLine("Failed to remove unbreakable tile at: " + location + " of type: " + original.Configuration.Code);
					return;
				}

				// Removing the whole compound original keeps its other cells from being left as
				// fillers with no core.
				if (original.Configuration.CompoundComponent)
					RemoveTile(entity, location, accessFlags, kind, entityId);
				if (!_world.PlaceTile(location, tile, accessFlags, kind, entityId))
					Logger.WriteLine("Failed to place tile while placing at: " + location);

				alreadyRemoved = true;
			}

			if (!alreadyRemoved) {
				//placing things
				var compoundTiles = Allocator.Vector3ITileLystAllocator.Allocate();
				tile.Configuration.CompoundTiles(tile, location, compoundTiles);

				foreach (var compoundTile in compoundTiles) {
					Vector3I _location;
					Tile _tile;
					// The result is ignored. When the lookup fails, _location equals the cell
					// itself, so that cell is removed.
					FindReadCompoundTileCore(compoundTile.A, accessFlags, kind, entityId, out _location, out _tile);
					RemoveTile(entity, _location, accessFlags, kind, entityId);
					if (!_world.PlaceTile(compoundTile.A, compoundTile.B, accessFlags, kind, entityId)) {
						Logger.WriteLine("Failed to place all tiles while placing compound object at: " + compoundTile.A);
					}
				}

				compoundTiles.Clear();
				Allocator.Vector3ITileLystAllocator.Release(ref compoundTiles);
			}

			if (tile.Configuration.PrefetchTileState) {
				var tste = FetchTileStateEntityLogic(location, accessFlags, kind, entityId);
				if (tste != null) {
					tste.NotifyPlacedBy(entity);

					if (tselData != null)
						tste.UpdateWithData(tselData);
				}
			}

			// This runs for every replacement, even when the tile writes failed.
			ServerContext.VillageDirector.Village.TriggerTotemScansIfPlacementInRangeOf(location.ToVector3D(), entity);
		}

		/// <summary>
		/// Removal must be allowed first, with the same player notification as CanRemoveTile but
		/// without the effect. Open replacement tiles skip straight to the mods. Otherwise the
		/// original's footprint is remembered, no new cell may be unbreakable, and collisions fail
		/// only on entities that are not items or are items whose CanBlockPlacement is set.
		/// </summary>
		public override bool CanReplaceTile(Entity entity, Vector3I location, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			string notificationCode;
			if (!CanRemoveTile(entity, location, accessFlags, kind, entityId, out notificationCode)) {
				if (accessFlags.HasFlag(TileAccessFlags.NotifyPlayerOnTotemProtection)) {
					if (entity != null && entity.PlayerEntityLogic != null) {
						if (!notificationCode.IsNullOrEmpty()) {
							var notification = GameContext.NotificationDatabase.CreateNotificationFromCode(notificationCode, entity.Step, NotificationParams.EmptyParams);
							entity.PlayerEntityLogic.ShowNotification(notification);
						}
					}
				}
				return false;
			}

			Vector3I accessLocation;
			Tile original;
			if (!FindReadCompoundTileCore(location, accessFlags, kind, entityId, out accessLocation, out original))
				return false;

			if (!tile.Configuration.Open) {
				_spacesScrap.ClearDontZero();
				original.Configuration.OccupiedSpaces(original, accessLocation, _spacesScrap);

				// Copied into a set because _spacesScrap is refilled with the new tile's footprint
				// next.
				_occupiedSpacesScrap.Clear();
				foreach (var space in _spacesScrap)
					_occupiedSpacesScrap.Add(space);

				_spacesScrap.ClearDontZero();
				tile.Configuration.OccupiedSpaces(tile, location, _spacesScrap);

				//If the tiles protected, return false.
				foreach (var space in _spacesScrap) {
					if (!FindReadCompoundTileCore(space, accessFlags, kind, entityId, out var _, out original))
						return false;

					if (original.Configuration.Unbreakable && !accessFlags.HasFlag(TileAccessFlags.OverrideUnbreakable)) {
						return false;
					}
				}

				if (tile.Configuration.Collision && !accessFlags.HasFlag(TileAccessFlags.IgnoreEntities)) {
					Vector3F off;
					CollisionBoxF[] boxes;
					CollisionBoxF cameraShake;
					tile.Configuration.FetchCollisionBoxes(tile.Variant(), out boxes, out off, out cameraShake);

					var vec3D = location.ToVector3D() + off.ToVector3D();
					Vector3F off1;

					if (TileOffset(location, accessFlags, kind, entityId, out off1))
						vec3D += off1.ToVector3D();

					foreach (var collisionBox in boxes) {
						Entity cEntity;
						if (_entities.FindCollidingEntity(collisionBox.ToShape().Translate(vec3D), out cEntity)) {
							if (cEntity.ItemEntityLogic == null || cEntity.ItemEntityLogic.CanBlockPlacement) {
								return false;
							}
						}
					}
				}

				if (!accessFlags.HasFlag(TileAccessFlags.IgnorePlacementConstraints)) {
					var placementDirections = tile.Configuration.PlacementDirections(tile);
					var attached = false;

					// A neighbour inside the old footprint, which will be gone after replacement,
					// does not count. The continue moves on to the next cell, so the remaining
					// directions of this cell are not examined.
					foreach (var pos in _spacesScrap) {
						if (placementDirections.YN) {
							if (_occupiedSpacesScrap.Contains(pos + new Vector3I(0, -1, 0))) {
								continue;
							}
							if (!FindReadCompoundTileCore(pos + new Vector3I(0, -1, 0), accessFlags, kind, entityId, out var _, out original))
								return false;

							if (original.Configuration.AttachmentDirections(original).YP) {
								attached = true;
								break;
							}
						}
						if (placementDirections.YP) {
							if (_occupiedSpacesScrap.Contains(pos + new Vector3I(0, 1, 0))) {
								continue;
							}
							if (!FindReadCompoundTileCore(pos + new Vector3I(0, 1, 0), accessFlags, kind, entityId, out var _, out original))
								return false;

							if (original.Configuration.AttachmentDirections(original).YN) {
								attached = true;
								break;
							}
						}
						if (placementDirections.XN) {
							if (_occupiedSpacesScrap.Contains(pos + new Vector3I(-1, 0, 0))) {
								continue;
							}
							if (!FindReadCompoundTileCore(pos + new Vector3I(-1, 0, 0), accessFlags, kind, entityId, out var _, out original))
								return false;

							if (original.Configuration.AttachmentDirections(original).XP) {
								attached = true;
								break;
							}
						}
						if (placementDirections.XP) {
							if (_occupiedSpacesScrap.Contains(pos + new Vector3I(1, 0, 0))) {
								continue;
							}
							if (!FindReadCompoundTileCore(pos + new Vector3I(1, 0, 0), accessFlags, kind, entityId, out var _, out original))
								return false;

							if (original.Configuration.AttachmentDirections(original).XN) {
								attached = true;
								break;
							}
						}
						if (placementDirections.ZN) {
							if (_occupiedSpacesScrap.Contains(pos + new Vector3I(0, 0, -1))) {
								continue;
							}
							if (!FindReadCompoundTileCore(pos + new Vector3I(0, 0, -1), accessFlags, kind, entityId, out var _, out original))
								return false;

							if (original.Configuration.AttachmentDirections(original).ZP) {
								attached = true;
								break;
							}
						}
						if (placementDirections.ZP) {
							if (_occupiedSpacesScrap.Contains(pos + new Vector3I(0, 0, 1))) {
								continue;
							}
							if (!FindReadCompoundTileCore(pos + new Vector3I(0, 0, 1), accessFlags, kind, entityId, out var _, out original))
								return false;

							if (original.Configuration.AttachmentDirections(original).ZN) {
								attached = true;
								break;
							}
						}
					}

					if (!attached)
						return false;
				}
			}

			return GameContext.ModdingController.CanReplaceTile(entity, location, tile, accessFlags);
		}

		/// <summary>
		/// The server-side forms of placement and its check, with no acting entity.
		/// </summary>
		public override void ServerPlaceTile(Vector3I location, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			PlaceTile(null, location, tile, accessFlags, kind, entityId);
		}

		public override bool CanServerPlaceTile(Vector3I location, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			return CanPlaceTile(null, location, tile, accessFlags, kind, entityId);
		}

		public bool FetchChunks(ChunkKey[] keys, ChunkHolder[] chunks, int count, ChunkFetchKind kind, EntityId entityId) {
			return _world.FetchChunks(keys, chunks, count, kind, entityId);
		}

		public void FetchChunks(ChunkFetch fetches, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) {
			_world.FetchChunks(fetches, accessFlags, kind, entityId);
		}

		public void DropChunks(DroppedChunkRegion region) {
			_world.DropChunks(region);
		}

		/// <summary>
		/// When the entity's physics revision differs from the controller's, the entity's state
		/// wins: the controller restores from the entity's physics blob, drops avatar control and
		/// asks for a better standing position. Player logic then runs its client-mode update
		/// before the controller's physics step.
		/// </summary>
		public void UpdateAvatar(Timestep timestep, AvatarController avatarController, bool catchUpTick) {
			var avatar = LocalAvatar();
			if (avatar == null)
				return;

			if (avatar.Physics.Revision != avatarController.Physics.Revision) {
				avatarController.Physics.Restore(avatar.Blob.FetchBlob("physics"));
				Console.WriteLine("Restored avatar physics from remote.");
				avatarController.Physics.AvatarControl = false;
				avatarController.Physics.ImproveStandingPosition = true;
			}

			var playerLogic = avatar.PlayerEntityLogic;
			if (playerLogic != null)
				playerLogic.AvatarClientModeUpdate(timestep, avatarController, this, catchUpTick);

			avatarController.Physics.Update(timestep, this, avatar.Id, true);
		}

		/// <summary>
		/// An unknown entity is ignored here. HandleAvatarStateUpdate has a separate path for that
		/// case.
		/// </summary>
		public void PrepareAvatarStateUpdate(EntityId entityId, Blob avatarState) {
			Entity entity;

			if (!TryGetEntity(entityId, out entity))
				return;

			AvatarController.PrepareAvatarStateUpdate(avatarState, entity);
		}

		public void HandleAvatarStateUpdate(EntityId entityId, Blob avatarState, DataPacket packet) {
			Entity entity;

			if (!TryGetEntity(entityId, out entity)) {
				AvatarController.HandleAvatarStateUpdateWhenNoEntityBound(avatarState, packet);
				return;
			}

			AvatarController.HandleAvatarStateUpdate(avatarState, entity, packet);
		}

		/// <summary>
		/// Server-only views of active chunks, taken from the chunk entities manager.
		/// </summary>
		public bool IsInActiveChunk(ChunkKey key) {
			if (!Server)
				throw new Exception("Attempting to check active server chunks from a client!");

			return ((ServerWorldManager)_worldManager).ChunkEntitiesManager.IsInActiveChunk(key);
		}

		public ChunkKeySet GetAllActiveChunks() {
			if (!Server)
				throw new Exception("Attempting to check active server chunks from a client!");

			return ((ServerWorldManager)_worldManager).ChunkEntitiesManager.GetAllActiveChunks();
		}

		/// <summary>
		/// Merchant, pet and shipping box calls forward to the living world manager. The ones with
		/// a guard throw on a client before touching it.
		/// </summary>
		public override void RegisterMerchant(MerchantDefinition definition,
		 Entity merchant,
		 MerchantDockTileStateEntityLogic dockTSE,
		 Vector3I stallLocation,
		 Vector3I? sellBoxLocation,
		 bool Restored) {

			if (!Server)
				throw new Exception("Attempting to register a merchant from a client!");

			_livingWorldManager.MerchantManager.RegisterMerchantStall(merchant, dockTSE, stallLocation, sellBoxLocation, Restored, this, definition);
		}

		public override bool GetMerchantDefinition(Vector3I stallLocation, out MerchantDefinition definition) {
			if (!Server)
				throw new Exception("Attempting to get a merchant pool from a client!");

			return _livingWorldManager.MerchantManager.GetMerchantDefinition(stallLocation, out definition);
		}

		public override bool IsMerchantEntityRegistered(EntityId merchantEntityId) {
			if (!Server)
				throw new Exception("Attempting to check if a merchant entity is registered from a client!");

			return _livingWorldManager.MerchantManager.IsMerchantEntityRegistered(merchantEntityId);
		}

		public override void RemoveMerchant(Vector3I stallLocation, bool ignoreUnbreakable) {
			if (!Server)
				throw new Exception("Attempting to remove a merchant from a client!");

			_livingWorldManager.MerchantManager.RemoveMerchant(stallLocation, this, ignoreUnbreakable);
		}

		public override void NotifyMerchant(MerchantNotificationType notification, Entity player, Vector3I stallLocation) {
			if (!Server)
				throw new Exception("Attempting to remove a merchant from a client!");

			_livingWorldManager.MerchantManager.Notify(notification, stallLocation, player, this);
		}

		public override void RegisterPet(EntityId pet) {
			if (!Server)
				throw new Exception("Attempting to register a pet from a client!");

			_livingWorldManager.PetManager.RegisterPet(pet);
		}

		public override void RemovePet(EntityId pet) {
			if (!Server)
				throw new Exception("Attempting to remove a pet from a client!");

			_livingWorldManager.PetManager.RemovePet(pet, this);
		}

		public override bool HasRegisteredShippingBox(Entity owner) {
			if (!Server)
				throw new Exception("Attempting to check owner has registered shipping box from a client!");

			return _livingWorldManager.OrderShippingManager.HasRegisteredShippingBox(owner);
		}

		public bool HasOrderedItem(Entity owner, string itemCode) {
			return _livingWorldManager.OrderShippingManager.HasOrderedItem(owner, itemCode, this);
		}

		public bool ItemHasArrived(Entity owner, string itemCode) {
			return _livingWorldManager.OrderShippingManager.ItemOnShippingDock(owner, itemCode, this);
		}

		public void FreeExpediteOrders(Entity owner) {
			_livingWorldManager.OrderShippingManager.FreeExpedite(owner, this);
		}

		public override void RegisterShippingBox(Entity shippingBox, Entity owner) {
			if (!Server)
				throw new Exception("Attempting to register a shipping box from a client!");

			_livingWorldManager.OrderShippingManager.RegisterShippingBox(shippingBox, owner, this);
		}

		public override void RemoveShippingBox(string owner, EntityId shippingBox) {
			if (!Server)
				throw new Exception("Attempting to remove a shipping box from a client!");

			_livingWorldManager.OrderShippingManager.RemoveShippingBox(owner, shippingBox, this);
		}

		public override string HintUnclaimedShippingBox(EntityId shippingBox) {
			if (!Server)
				throw new Exception("Attempting to notify a shipping box from a client!");

			return _livingWorldManager.OrderShippingManager.HintUnclaimedShippingBox(shippingBox, this);
		}

		public override bool TryQueueItemsForOrder(ItemStack stack, Entity player) {
			return _livingWorldManager.OrderShippingManager.TryQueueItemsForOrder(stack, player, this);
		}

		public override void RequestPendingOrdersFor(Entity player) {
			_livingWorldManager.OrderShippingManager.RequestPendingOrdersFor(player);
		}

		public override void CancelAllOrders(Entity player) {
			_livingWorldManager.OrderShippingManager.CancelAllOrders(player, this);
		}

		public override void CancelOrderInSlot(Entity player, int slot) {
			_livingWorldManager.OrderShippingManager.CancelOrderInSlot(player, slot, this);
		}

		public override void ExpediteOrders(Entity player) {
			_livingWorldManager.OrderShippingManager.ExpediteOrders(player, this);
		}

		/// <summary>
		/// Records the clock state and the paused flag in the blob before pausing. Unlike StopTime,
		/// it neither flushes nor rewrites the server info.
		/// </summary>
		public override void PauseGame() {
			_dayNightCycle.Store(_universeSettings, true);
			_universeSettings.SetBool("paused", true);
			_dayNightCycle.PauseTime();
		}

		/// <summary>
		/// When atMidday is set, the clock reloads from the blob that StoreForMidday just wrote,
		/// and then stops. The stop is persisted immediately.
		/// </summary>
		public override void StopTime(bool atMidday) {
			_dayNightCycle.StoreForMidday(_universeSettings, atMidday);
			_universeSettings.SetBool("timeStopped", true);
			if (atMidday)
				_dayNightCycle.UpdateFromBlob(_universeSettings, false);
			_dayNightCycle.StopTime();
			FlushServerUniverseSettings(false, true);

			if (Server)
				WriteServerInfo();
		}

		/// <summary>
		/// The cycle keeps count of stop requests. The count is copied into the blob so it goes out
		/// with the next settings update.
		/// </summary>
		public override void RequestStopTime(bool request, Timestep newEpoch) {
			_dayNightCycle.RequestStopTime(request, newEpoch);
			_dayNightCycle.Store(_universeSettings, true);
			_universeSettings.SetLong("timeStopRequests", _dayNightCycle.StopTimeRequests);
		}

		/// <summary>
		/// Does nothing unless paused. Resumes from the timestep of the last Update.
		/// </summary>
		public override void UnPauseGame() {
			if (!_dayNightCycle.GamePaused())
				return;
			_dayNightCycle.UnPauseTime(_step);
			_universeSettings.SetBool("paused", false);
		}

		/// <summary>
		/// Does nothing unless stopped. Resumes from the last Update timestep and persists the
		/// change.
		/// </summary>
		public override void ResumeTime() {
			if (!_dayNightCycle.TimeStopped())
				return;
			_dayNightCycle.ResumeTime(_step);
			_universeSettings.SetBool("timeStopped", false);
			FlushServerUniverseSettings(false, true);
		}

		public override bool IsTimeStopped() {
			return _dayNightCycle.TimeStopped();
		}

		public override bool IsGamePaused() {
			return _dayNightCycle.GamePaused();
		}

		/// <summary>
		/// Starts at the compound core and follows each anchored tile's AnchorHelperTileComponent
		/// direction until it reaches a tile that is not anchored or has no helper. A failed read
		/// returns false, with location left at the unreadable position.
		/// </summary>
		public override bool FindTileAnchor(Vector3I start, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Vector3I location) {
			location = start;

			Tile tile;
			if (!FindReadCompoundTileCore(location, accessFlags, kind, entityId, out location, out tile))
				return false;

			while (tile.Configuration.Anchored) {
				var anchorHelper = tile.Configuration.Components.GetOrDefault<AnchorHelperTileComponent>();
				if (anchorHelper == null)
					break;

				location = location + anchorHelper.AnchorDirection(tile);
				if (!ReadTile(location, accessFlags, kind, entityId, out tile))
					return false;
			}
			return true;
		}

		public void QueryWorldGenVillageLocations(Lyst<Vector3I> locations) {
			((ServerWorldManager)_worldManager).QueryWorldGenVillageLocations(locations);
		}

		public void SparseQueryWorldGenMapData(Func<WorldGenConfiguration, WorldGenConfiguration.MapData, Vector3I, bool> findLocationFunc,
			Lyst<Vector3I> results, Vector3I resultOffset, int searchLimit) {
			((ServerWorldManager)_worldManager).SparseQueryWorldGenMapData(findLocationFunc, results, resultOffset, searchLimit);
		}

		public bool QueryWorldGenStructureData(string structure, out StructureTemplate template, out Vector3I location, out uint rotation) {
			return ((ServerWorldManager)_worldManager).QueryWorldGenStructureData(structure, out template, out location, out rotation);
		}

		/// <summary>
		/// Plant tiles look in the current growth stage first, then the plant, then the tile
		/// configuration; other tiles use the configuration only. A crop whose stage defines T
		/// returns the stage's component even if the plant also defines one.
		/// </summary>
		public override T ResolveTileComponent<T>(Tile tile) {

			if (tile.Configuration.Components.Contains<PlantComponent>()) {
				var plant = GameContext.PlantDatabase.GetByTile(tile.Configuration);

				var stage = plant.GetGrowthStage(tile);
				var stageComp = stage.Components.GetOrDefault<T>();
				if (stageComp != null)
					return stageComp;

				var plantComp = plant.Components.GetOrDefault<T>();
				if (plantComp != null)
					return plantComp;
			}

			return tile.Configuration.Components.GetOrDefault<T>();
		}

		/// <summary>
		/// The weather calls go through the WeatherManager property, so they throw on a client.
		/// </summary>
		public override bool WeatherWateringCrops(out string watersCropsNotificationCode) {
			return WeatherManager.WatersCrops(out watersCropsNotificationCode);
		}

		public override void SetWeather(string weatherId, bool failLoudly = false) {
			WeatherManager.SwitchWeather(weatherId, this, failLoudly);
		}

		public override void SetToSeasonalSunnyWeather() {
			WeatherManager.SetToSeasonalSunnyWeather(this);
		}

		public override string GetWeather() {
			return WeatherManager.CurrentWeatherCode;
		}

		/// <summary>
		/// Commands are keyed by player entity id. Polling returns false when that player has
		/// nothing queued.
		/// </summary>
		public override void AddFishingCommand(EntityId player, FishingManager.FishingData command) {
			_fishingCommands.AddFishingCommand(player, command);
		}

		public override bool PollFishingCommand(EntityId player, out FishingManager.FishingData command) {
			return _fishingCommands.PollFishingCommand(player, out command);
		}

		public override bool GetWitheringPlants() {
			return _witherPlants;
		}

		/// <summary>
		/// Changes only the in-memory flag. FlushServerUniverseSettings does not write it, while
		/// WriteServerInfo does.
		/// </summary>
		public override void SetWitheringPlants(bool witherPlants) {
			_witherPlants = witherPlants;
		}

		/// <summary>
		/// Both festival queries throw with a message when the living world or festival manager is
		/// missing, which is the case on a client.
		/// </summary>
		public override bool TryGetFestival(out FestivalDefinition definition) {
			if (_livingWorldManager == null) {
				throw new Exception("_livingWorldManager is null");
			}
			if (_livingWorldManager.FestivalManager == null) {
				throw new Exception("_livingWorldManager.FestivalManager is null");
			}
			return _livingWorldManager.FestivalManager.TryGetFestival(out definition);
		}

		public override bool TryGetQuestFestival(out FestivalDefinition definition) {
			if (_livingWorldManager == null) {
				throw new Exception("_livingWorldManager is null");
			}
			if (_livingWorldManager.FestivalManager == null) {
				throw new Exception("_livingWorldManager.FestivalManager is null");
			}
			return _livingWorldManager.FestivalManager.TryGetQuestFestival(out definition);
		}

		/// <summary>
		/// World data is saved and flushed before entity persistence.
		/// </summary>
		public void FlushAllPlayerData() {
			((ServerWorldManager)_worldManager).SaveAndFlushAllData();
			_entityPersistence.SaveAndFlushAllData();
		}

		public bool DatabaseSavesPending() {
			return ((ServerWorldManager)_worldManager).SaveRequestsPending();
		}

		public string ServerName() {
			return _serverName;
		}

		/// <summary>
		/// The outbound order per tick is: entities and settings, chunks, interruptions with the
		/// current season, weather, then fishing commands.
		/// </summary>
		public void SendPackets(List<ClientViewport> viewports) {
			SendEntityPackets(viewports);
			_world.SendChunkPackets(Step, viewports);
			_interruptionManager.SendPackets(viewports, SeasonHelper.FromInt(_dayNightCycle.GetSeason()));
			_weatherManager.SendPackets(viewports);
			_fishingCommands.SendPackets(viewports);
		}

		public override bool NightTransitionActive() {
			return _interruptionManager.IsInNightTransition();
		}

		public override bool IsServer() {
			return Server;
		}

		/// <summary>
		/// Builds a summary blob, serializes it to JSON in memory and writes it with AtomicFile.
		/// The creation date uses a yyyyMMddHHmmss stamp and lastPlayed uses the "r" (RFC 1123)
		/// format of the UTC time, both in the invariant culture.
		/// </summary>
		public void WriteServerInfo() {
			var defaultFile = Constants.ServerStateFile;
			var info = BlobAllocator.Blob(true);

			info.SetString("name", _serverName);
			info.SetBool("creative", _creativeMode);
			info.SetBool("witherPlants", _witherPlants);
			info.SetLong("day", _dayNightCycle.Day);
			info.SetString("worldGenVersion", _worldGenInfo.WorldGenVersion);
			info.SetString("worldSeed", _worldGenInfo.WorldSeed);
			info.SetString("worldDornenorVersion", _worldGenInfo.DornenorVersion);
			info.SetString("worldCreationDate", _worldGenInfo.CreationDate.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture));
			info.SetString("lastPlayed", DateTime.UtcNow.ToString("r", System.Globalization.CultureInfo.InvariantCulture));
			info.SetBool("cheated", _cheated);
			info.SetString("dornenorNetAddress", _dornenorNetAddress ?? "");
			info.SetBool("playWithFriends", _isPlayWithFriends);
			info.SetBool("dornenorNet", _dornenorNetAddress != "");

			using (var infoStream = new System.IO.MemoryStream()) {
				info.SaveJsonStream(infoStream);
				// The stream is rewound so that the write starts from the beginning of the JSON.
				infoStream.Seek(0, System.IO.SeekOrigin.Begin);
				AtomicFile.WriteStream(GameContext.ContentLoader.LocalContentDirectory + defaultFile, infoStream);
			}

			Blob.Deallocate(ref info);
		}

		public void UnloadEntityPainters() {
			_entities.UnloadEntityPainters();
		}

		public override WorldGenInfo GetWorldGenInfo() {
			return _worldGenInfo;
		}

		/// <summary>
		/// Each player name is kept once in a set. Every request restarts the timeout that Update
		/// checks.
		/// </summary>
		public override void RequestDialoguePause(string player, Timestep step) {
			_playersRequestingDialoguePause.Add(player);
			_lastDialoguePauseRequest = step;
		}

		/// <summary>
		/// Cancelling leaves the last request time alone. Update releases the stop once the set is
		/// empty.
		/// </summary>
		public override void CancelDialoguePause(string player) {
			_playersRequestingDialoguePause.Remove(player);
		}

		public void UpdateNightTransitionMode() {
			_worldManager.SetNightTransitionMode(NightTransitionActive());
		}

		public override bool CalendarUpdatePending() {
			return _dayNightCycle.CalendarUpdatePending;
		}

		public override void NotifyCalendarUpdated() {
			_dayNightCycle.NotifyCalendarUpdated();
		}

		public override void UpdateTotemsFromDock(Vector3D location, Entity entity) {
			ServerContext.VillageDirector.Village.TriggerTotemScansIfDockPlacementInRangeOf(location, entity);
		}

		/// <summary>
		/// Dialogue time-stop state driven by Update: whether a stop is currently requested, who is
		/// asking, and when the last request arrived.
		/// </summary>
		private bool _dialoguePauseActive = false;
		private readonly HashSet<string> _playersRequestingDialoguePause = new HashSet<string>();
		private Timestep _lastDialoguePauseRequest = Timestep.Null;
		/// <summary>
		/// A scratch footprint list shared by the tile checks and RemoveTile. Each use clears it
		/// with ClearDontZero and refills it, so its contents are valid only until another such
		/// method runs.
		/// </summary>
		private readonly Lyst<Vector3I> _spacesScrap = new Lyst<Vector3I>();
		/// <summary>
		/// Holds the original tile's cells for CanReplaceTile's attachment scan.
		/// </summary>
		private readonly HashSet<Vector3I> _occupiedSpacesScrap = new HashSet<Vector3I>();
	}
}
