/*
 * Runs the server side of the game: it owns the world manager, the universe manager, the lighting
 * and LOD servers, the list of client connections, and a clock that is restored from stored
 * settings. An outside caller drives it. CheckTimeForUpdate reports whether a step is due, and
 * each Update advances the universe in fixed TimestepInterval steps until it catches up with the
 * clock, capped per call by loop limiters; it then sends step packets, drops closed connections
 * and sends periodic list updates. Incoming packets pass through ProcessPacket, which mostly
 * forwards them to the connection they came from. ReceiveHelloServer creates the player's entity
 * and announces the join. Broadcasts share one pattern: allocate one packet, send a clone to each
 * fully connected client, then recycle the original.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Plukit.Base;
using Dornenor.Auth;
using Dornenor.Commands;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Irc;
using Dornenor.Lighting;
using Dornenor.Logic;
using Dornenor.Lod;
using Dornenor.Sky;
using Dornenor.Trace;

namespace Dornenor.Server
{
    /// <summary>
    /// Implements ICommandsApi. The lookup, kick and messaging members near the end all work on the
    /// current connection list, and only count connections that are fully connected with valid
    /// credentials.
    /// </summary>
    public sealed class ServerMainLoop : ICommandsApi
    {
        /// <summary>
        /// Loaded from the "server.config" resource in the constructor. It supplies the "irc"
        /// settings and the "clientSettings" blob given to each new connection. Dispose deallocates
        /// it.
        /// </summary>
        public Blob Config { get; private set; }
        public ServerWorldManager WorldManager { get; private set; }
        /// <summary>
        /// Paused and resumed together with LodServer whenever the night transition starts or ends.
        /// </summary>
        public LightingServer LightingServer;
        public LodServer LodServer;

        /// <summary>
        /// Restored from the "clock" blob of the universeSettings storage at construction. Its
        /// epoch is stored back into that blob on each periodic settings save and in Dispose, so
        /// the next start reads it again.
        /// </summary>
        private readonly Clock _clock;
        private IrcConnector _ircBot;
        private UniverseManager _universeManager;

        /// <summary>
        /// Update broadcasts a ClockTick once the clock reaches this time. The next tick is
        /// scheduled from the time of sending, not from this value, so a late Update sends one tick
        /// and not a burst.
        /// </summary>
        private Timestep _nextClockTime;

        /// <summary>
        /// Simulation time of the next universe step. Each step advances it by TimestepInterval.
        /// Update returns false while it is still ahead of the clock.
        /// </summary>
        private Timestep _step;
        /// <summary>
        /// Time of the next village-director behaviour update. It moves in BehaviorTimestepInterval
        /// increments and is reset to the current time when Update jumps the clock.
        /// </summary>
        private Timestep _nextBehaviorTime;
        /// <summary>
        /// Becomes true after the first universe step. Until then, village-director work and
        /// per-connection updates are skipped, and UniverseInitialize reports false.
        /// </summary>
        private bool _multiverseTicked;
        private BlobBinding _settingsStorage;
        /// <summary>
        /// Time of the last universe-settings and clock flush; Update compares it against
        /// UniverseSettingsSaveFrequencyMilis.
        /// </summary>
        private Timestep _lastSettingsSave;
        /// <summary>
        /// Throttles mute expiry and the player-list broadcasts to one pass per minute of clock
        /// time.
        /// </summary>
        private Timestep _lastMuteAndPlayerListUpdate;
        private string _serverName;
        private readonly string _password;
        private readonly int _playerLimit;
        private readonly bool _isLocal;
        private readonly bool _startInCreative;
        private readonly bool _noPause;
        private bool _isDisposed;
        /// <summary>
        /// Not readonly, because Dispose sets it to null. Connections are added by Connect and
        /// removed by Update once they report Closed.
        /// </summary>
        private List<ClientServerConnection> _connections = new List<ClientServerConnection>();
        /// <summary>
        /// Reused by SendStepPackets so no new list is allocated each step. It is cleared before
        /// and after use, so it never holds stale viewports.
        /// </summary>
        private readonly List<ClientViewport> _viewportsScratch = new List<ClientViewport>();
        /// <summary>
        /// Built from a timeout and an iteration limit. Prepare runs before a catch-up loop and
        /// Check runs on each pass, which caps the work done in one Update. Any steps left over
        /// wait for the next call, because _nextBehaviorTime and _step stay behind the clock.
        /// </summary>
        private readonly LoopLimiter _behaviorLimiter;
        private readonly LoopLimiter _universeManagerLimiter;
        private int _lastFestivalUpdateSeason;
        /// <summary>
        /// Last value seen from NightTransitionActive, so Update acts only when that value changes.
        /// </summary>
        private bool _prevNightTransitionActive;

        private string _dornenorNetAddress;
        private bool _isPlayWithFriends;

        /// <summary>
        /// A null serverName becomes "local", and null isCreative and noPause become false. The
        /// world manager is initialised before the universe manager, LodServer and LightingServer
        /// are built, because each of them is given it.
        /// </summary>
        public ServerMainLoop(bool? isCreative, string serverName, string password, string seed, bool isLocal, int playerLimit, bool? noPause, float? worldSize, int? farmCount, string dornenorNetAddress, bool isPlayWithFriends)
        {
            if (PathFacade.FileExists("staxeltrace.on"))
            {
                // tracing enabled
            }

            // Config must be loaded before the IRC check below, and Connect reads it later for
            // client settings.
            Config = GameContext.Resources.FetchBlob("server.config");

            _clock = new Clock(false);

            _serverName = serverName ?? "local";
            _password = password;
            _playerLimit = playerLimit;
            _isLocal = isLocal;
            _startInCreative = isCreative ?? false;
            _isPlayWithFriends = isPlayWithFriends;
            _noPause = noPause ?? false;
            _dornenorNetAddress = dornenorNetAddress;

            WorldManager = new ServerWorldManager();
            WorldManager.Initialise(seed, worldSize, farmCount);
            // Receives the raw nullable isCreative, not the defaulted _startInCreative.
            _universeManager = new UniverseManager(true, WorldManager, isCreative, _serverName, _isLocal, _dornenorNetAddress, _isPlayWithFriends);

            LodServer = new LodServer(new World(WorldManager));
            LightingServer = new LightingServer(WorldManager);

            // The IRC connector exists only when an "irc" blob is present and its "enabled" flag
            // is true. Otherwise _ircBot stays null, and every IRC send or receive below is
            // skipped.
            if (Config.Contains("irc")) {
                Blob ircSettings = Config.GetBlob("irc");
                if (ircSettings.GetBool("enabled", false))
                    _ircBot = new IrcConnector(ircSettings.GetString("server"), (int)ircSettings.GetLong("port"), ircSettings.GetString("username"), ircSettings.GetString("channel"));
            }

            const string storageName = "universeSettings";
            // The settings file is "universeSettings.bsdb" in the local content directory,
            // resolved to a full path.
            string storagePath = PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, storageName + ".bsdb"));
            _settingsStorage = ServerContext.BlobStorage.Fetch(storageName, storagePath);
            // The clock resumes from the stored "clock" blob. Dispose and the periodic save in
            // Update write the epoch back to the same blob.
            _clock.RestoreFrom(_settingsStorage.Get().FetchBlob("clock"));

            // The behaviour loop and the universe-step loop each get their own limiter, so both
            // catch-up loops can make progress in the same Update.
            _behaviorLimiter = new LoopLimiter(Constants.BehaviorLoopTimeoutMS, Constants.BehaviourLoopLimit);
            _universeManagerLimiter = new LoopLimiter(Constants.UniverseLoopTimeoutMS, Constants.UniverseLoopLimit);
        }

        public bool isLocal()
        {
            return _isLocal;
        }

        public int GetConnectionCount()
        {
            return _connections.Count;
        }

        /// <summary>
        /// Counts every connection flagged as peer-to-peer, including ones that have not finished
        /// connecting.
        /// </summary>
        public int GetP2pConnectionCount()
        {
            int p2pConnectionCount = 0;
            foreach (ClientServerConnection connection in _connections)
            {
                if (connection.P2pConnection) p2pConnectionCount++;
            }

            return p2pConnectionCount;
        }

        /// <summary>
        /// Returns the entity of the first fully connected client whose username equals the
        /// argument (ordinal, case-sensitive). Returns NullEntityId when there is no match.
        /// </summary>
        public EntityId FindPlayerEntityId(string player)
        {
            foreach (var connection in _connections)
            {
                if (connection.IsFullyConnected()) if (connection.Credentials != null) if (connection.Credentials.Username == player)
                            return connection.ConnectionEntityId;
            }

            return EntityId.NullEntityId;
        }

        /// <summary>
        /// Nicknames are compared against DisplayName, so this can return several entities or none.
        /// Connections whose entity cannot be found, or that have no player logic, are skipped. A
        /// null or empty nickname throws before any search.
        /// </summary>
        public List<EntityId> FindPlayerEntitiesIdByNickname(string nickname)
        {
            var entityIds = new List<EntityId>();

            if (nickname.IsNullOrEmpty())
                throw new ArgumentException("Nickname was null or empty.", nameof(nickname));

            foreach (var connection in _connections)
            {
                if (connection.IsFullyConnected()) if (connection.Credentials != null)
                    {
                        if (!TryGetEntity(connection.ConnectionEntityId, out Entity _entity) || _entity.PlayerEntityLogic == null)
                        {
                            continue;
                        }

                        if (_entity.PlayerEntityLogic.DisplayName() == nickname)
                            entityIds.Add(_entity.Id);
                    }
            }

            return entityIds;
        }

        /// <summary>
        /// Evaluated lazily, so the names reflect the connection list at the time the caller
        /// enumerates the result.
        /// </summary>
        public IEnumerable<string> FetchPlayerNames()
        {
            return _connections.Where(connection => connection.IsFullyConnected() && connection.Credentials != null && connection.Credentials.Valid).Select(connection => connection.Credentials.Username);
        }

        /// <summary>
        /// Also lazy. KickPlayer, MessagePlayer and UpdateMutes enumerate it right away. One uid
        /// can match several connections, such as duplicate local connections.
        /// </summary>
        public IEnumerable<ClientServerConnection> FetchConnectionsByUid(string uid)
        {
            return _connections.Where(connection => connection.IsFullyConnected() && connection.Credentials != null && connection.Credentials.Valid && connection.Credentials.Uid == uid);
        }

        public bool TryGetEntity(EntityId id, out Entity entity)
        {
            return _universeManager.TryGetEntity(id, out entity);
        }

        /// <summary>
        /// Throws once the loop is disposed, and throws if the universe manager is null. Update
        /// calls it many times per tick.
        /// </summary>
        public EntityUniverseFacade Facade()
        {
            if (_isDisposed) throw new ObjectDisposedException("ServerMainLoop");
            if (_universeManager == null) throw new NullReferenceException(nameof(_universeManager));
            return _universeManager.Facade();
        }

        /// <summary>
        /// _isDisposed is set first, so Update, ProcessPacket, Facade and ReceiveHelloServer throw
        /// from then on. Connections are disposed before the world and universe. The clock epoch is
        /// saved after the universe manager is gone, and statistics are written last.
        /// </summary>
        public void Dispose()
        {
            _isDisposed = true;

            if (_connections != null)
            {
                foreach (var connection in _connections)
                {
                    connection.Dispose();
                }
                _connections = null;
            }

            if (LodServer != null)
            {
                LodServer.Dispose();
            }

            if (LightingServer != null)
            {
                LightingServer.Dispose();
            }

            if (WorldManager != null)
            {
                WorldManager.Dispose();
                WorldManager = null;
            }

            if (_ircBot != null)
            {
                _ircBot.Dispose();
                _ircBot = null;
            }

            if (_universeManager != null)
            {
                _universeManager.Dispose();
                _universeManager = null;
            }

            if (_settingsStorage != null)
            {
                // Final save of the clock epoch; the flush writes it to the settings file.
                _clock.StoreEpoch(_settingsStorage.Get().FetchBlob("clock"));
                _settingsStorage.Flush();
                _settingsStorage = null;
            }

            if (Config != null)
            {
                // Blob.Deallocate takes its argument by ref, and a property cannot be passed by
                // ref, so the blob is copied to a local first.
                var blob = Config; Blob.Deallocate(ref blob);
                Config = null;
            }

            ServerContext.Statistics.WriteFull();
        }

        /// <summary>
        /// Wraps the raw connection with this loop and the "clientSettings" blob from Config, and
        /// adds it to the list. Broadcasts reach it only after it reports IsFullyConnected.
        /// </summary>
        public void Connect(DataConnection connection, bool p2pConnection)
        {
            var cscon = new ClientServerConnection(this, connection, Config.FetchBlob("clientSettings"), p2pConnection);
            _connections.Add(cscon);
        }

        /// <summary>
        /// Uses the same test as the top of Update. It returns true when the step time has drifted
        /// beyond ServerTimeStepIntervalMargin in either direction, because Update will then jump
        /// the clock, or when a step is due.
        /// </summary>
        public bool CheckTimeForUpdate()
        {
            var newTime = ClockNow();
            if (Math.Abs(_step - newTime) > Constants.ServerTimeStepIntervalMargin)
            {
                return true;
            }

            return _step <= newTime;
        }

        /// <summary>
        /// Returns false without doing anything when the next step is still in the future, and true
        /// after a full pass. After Dispose it throws.
        /// </summary>
        public bool Update()
        {
            if (_isDisposed) throw new ObjectDisposedException("ServerMainLoop");

            var newTime = ClockNow();

            // Drift beyond the margin in either direction, including a _step far ahead of a
            // restored clock, moves _step to the last interval boundary at or before now. For
            // example, with an interval of 20 and newTime.Step of 1005, _step becomes 1000, so the
            // step loop below runs once instead of replaying the whole gap.
            if (Math.Abs(_step - newTime) > Constants.ServerTimeStepIntervalMargin)
            {
                Logger.WriteLine(
                    "Server is running behind, jumping clock " +
                    _step + ":" + newTime + ":" + Constants.ServerTimeStepIntervalMargin.ToString(CultureInfo.InvariantCulture) + ":" +
                    Constants.SimultationTickInterval.ToString(CultureInfo.InvariantCulture) + ":" + Constants.TimestepInterval.ToString(CultureInfo.InvariantCulture) + ":" +
                    Math.Abs(_step.Step - newTime.Step).ToString(CultureInfo.InvariantCulture));

                // Skip leaping into the future alter on, but keeps the step-time in the past.
                _step = newTime - (newTime.Step % Constants.TimestepInterval);
                // Prevents the behaviour loop from stepping through the skipped span one interval
                // at a time.
                _nextBehaviorTime = newTime;
            }

            if (_step > newTime) return false;

             // The recorder is flushed on every due Update, before any simulation work.
             using (new TraceScope(TraceKeys.Recorder_Flush))
            {
                GameContext.Recorder.Flush();
            }

            using (new TraceScope(TraceKeys.Server_Update))
            {
                // Flushes universe settings and the clock epoch once enough time has passed since
                // the last save, then records the time of this save.
                if (newTime - _lastSettingsSave > Constants.UniverseSettingsSaveFrequencyMilis * 1000)
                {
                    if (_universeManager.Facade() != null)
                        _universeManager.Facade().FlushServerUniverseSettings(false, false);
                    _clock.StoreEpoch(_settingsStorage.Get().FetchBlob("clock"));
                    _settingsStorage.Flush();
                    _lastSettingsSave = newTime;
                }

                // Sends the current clock to clients every ClockTickInterval.
                if (_nextClockTime <= newTime)
                {
                    SendClockUpdate(newTime);
                    _nextClockTime = newTime + Constants.ClockTickInterval;
                }

                using (new TraceScope(TraceKeys.Server_Update_Connections))
                {
                    // Randomises the order of MasterUpdate calls each tick, so no connection
                    // always goes first.
                    _connections.Shuffle(GameContext.RandomSource);
                    foreach (var connection in _connections)
                    {
                        connection.MasterUpdate(newTime);
                    }

                    // canPause survives only if _noPause is false and every fully connected client
                    // requests a pause. canSleepPause survives only if every such client is
                    // sleeping or fainted, and fainted is set if any of them has fainted. If
                    // connections exist but none is fully connected, both flags stay true, so the
                    // game pauses (unless _noPause) and no sleep transition starts.
                    if (_connections.Count > 0 && Facade() != null)
                    {
                        bool canPause = true; // If we should pause the game
                        bool canSleepPause = true; // If one player is not pausing, we shouldn't allow going to bed
                        bool fainted = false; // If we need to perform a faint transition

                        DayNightCycle dayNightCycle = Facade().DayNightCycle();

                        if (_noPause) canPause = false;
                        foreach (ClientServerConnection connection in _connections)
                        {
                            if (connection.IsFullyConnected())
                            {
                                if (!connection.IsRequestingPause())
                                {
                                    canPause = false;
                                }
                                if (!connection.IsSleeping() && !connection.IsFainted())
                                {
                                    canSleepPause = false;
                                }

                                if (connection.IsFainted())
                                {
                                    fainted = true;
                                }
                            }
                        }

                        if (canPause) Facade().PauseGame();
                        else Facade().UnPauseGame();

                        // A night transition starts only after sleep time, when the game is not
                        // pausing and everyone is asleep or fainted. One fainted player is enough
                        // to choose the faint transition over the sleep one.
                        if (dayNightCycle.PastSleepTime() && !canPause && canSleepPause)
                        {
                            if (fainted)
                                Facade().InterruptionManager().StartFaintTransition();
                            else
                                Facade().InterruptionManager().StartSleepTransition();
                        }
                    }
                }

                // Acts only when the night-transition state flips. LOD and lighting are paused for
                // the length of the transition, and a calendar update goes out on both edges.
                // Festival data is included only when a calendar update is pending, and that
                // pending state is then acknowledged.
                if (Facade() != null && _prevNightTransitionActive != Facade().NightTransitionActive())
                {
                    _prevNightTransitionActive = Facade().NightTransitionActive();
                    LodServer.SetPaused(_prevNightTransitionActive);
                    LightingServer.SetPaused(_prevNightTransitionActive);
                    if (Facade().CalendarUpdatePending())
                    {
                        SendCalendarUpdate(true);
                        Facade().NotifyCalendarUpdated();
                    }
                    else
                    {
                        SendCalendarUpdate(false);
                    }

                }

                bool work = false;

                using (new TraceScope(TraceKeys.Server_Update_Behavior))
                {
                    // The director facade is bound lazily, the first time behaviour runs after the
                    // universe has stepped.
                    if (_multiverseTicked)
                    {
                        if (!ServerContext.VillageDirector.HasDirectorFacade())
                            ServerContext.VillageDirector.BindDirectorFacade(_universeManager.DirectorFacade(this));

                        _behaviorLimiter.Prepare();
                        // The time is advanced before the director sees it. With a next time of
                        // 100, an interval of 50 and a clock of 180, the director is updated at
                        // 150 and then 200, ahead of the clock. With no connections, time still
                        // advances but the director is not called.
                        while (_nextBehaviorTime <= newTime && _behaviorLimiter.Check())
                        {
                            _nextBehaviorTime += Constants.BehaviorTimestepInterval;
                            if (_connections.Count > 0)
                                ServerContext.VillageDirector.Update(_nextBehaviorTime, _connections);
                        }
                    }
                }

                using (new TraceScope(TraceKeys.Server_Update_UniverseManager))
                {
                    _universeManagerLimiter.Prepare();
                    // Each pass runs one universe step at _step. Pathing and per-connection
                    // updates are skipped on the very first pass. Connections are updated with the
                    // wall-clock newTime, not the step time.
                    while (_step <= newTime && _universeManagerLimiter.Check())
                    {
                        if (_multiverseTicked)
                        {
                            ServerContext.VillageDirector.UpdatePathing(_step);
                            using (new TraceScope(TraceKeys.Server_Update_Connections))
                            {
                                foreach (var connection in _connections)
                                {
                                    connection.Update(newTime);
                                }
                            }
                        }

                        // StepStart, StepFinish and then Update run as one unit for each step;
                        // SendStepStart below later announces StepHorizon to clients.
                        _universeManager.StepStart(_step);
                        _universeManager.StepFinish();
                        _universeManager.Update(_step, EntityId.NullEntityId, null);

                        work = true;
                        // work tells the packet section below that at least one step ran.
                        _multiverseTicked = true;
                        _step += Constants.TimestepInterval;
                    }
                }

                using (new TraceScope(TraceKeys.Server_Update_ConnectionsClosed))
                {
                    // Closed connections are disposed inside the predicate, and RemoveAll then
                    // drops them from the list, so a disconnect only takes effect here.
                    _connections.RemoveAll(connection =>
                      {
                          if (connection.Closed())
                          {
                              connection.Dispose();
                              return true;
                          }
                        
                          return false;
                      });

                    // This runs after the pause decision above and overrides it. An empty server
                    // pauses unless _noPause is set, and _noPause forces the game to unpause on
                    // every Update.
                    if (Facade() != null)
                    {
                        if (_connections.Count < 1 && !_noPause)
                            Facade().PauseGame();
                        else if (_noPause)
                            Facade().UnPauseGame();
                    }
                }

                using (new TraceScope(TraceKeys.Server_Update_Packets))
                {
                    // Step packets go out only if at least one step ran. Clients receive them in a
                    // fixed order: StepStart with the step horizon, then the per-viewport packets,
                    // then StepFinish.
                    if (work)
                    {
                        SendStepStart(_universeManager.StepHorizon());
                        SendStepPackets();
                        SendStepFinish();
                        ServerContext.ChunkActivityDatabase.Update();
                    }
                }

                if (Facade() != null)
                {
                    // The world manager is updated with the current facade only while a facade
                    // exists.
                    WorldManager.Update(newTime, Facade());
                }

                // LOD and lighting update on every due Update, even when no universe step ran.
                LodServer.Update();
                LightingServer.Update(newTime);

                // About once a minute, expired mutes are lifted and both player lists are sent
                // again.
                if (newTime > _lastMuteAndPlayerListUpdate + System.TimeSpan.FromMinutes(1))
                {
                    _lastMuteAndPlayerListUpdate = newTime;
                    UpdateMutes(newTime);
                    SendPlayerListUpdate();
                    SendMailPlayerListUpdate();
                }

                // IRC messages and debug graphics are pumped once per due Update, after all
                // simulation and step traffic.
                PumpIrcMessages();
                PumpDebugGraphics();
            }

            return true;
        }

        /// <summary>
        /// Reports false until the first universe step has run, whatever the universe manager
        /// reports.
        /// </summary>
        public bool UniverseInitialize()
        {
            if (!_multiverseTicked) return false;
            return _universeManager.IsInitialized();
        }

        /// <summary>
        /// Builds a single "server.youAreUnmuted" response with zero parameters and sends a clone
        /// to each fully connected, valid connection of each expired uid. Unmuting waits until the
        /// whole expired set has been walked, so RightsManager is not changed while its result is
        /// still being enumerated.
        /// </summary>
        private void UpdateMutes(Timestep step)
        {
            IEnumerable<string> expiredMutes = ServerContext.RightsManager.GetExpiredMutes(step);
            Blob responseBlob = BlobAllocator.Blob(true);
            responseBlob.SetString("response", "server.youAreUnmuted");
            Blob responseParams = responseBlob.FetchBlob("responseParams");
            responseParams.SetLong("count", 0);
            var response = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ConsoleResponse, responseBlob, (Blob)null, true);
            var removeQueue= new List<string>();
            foreach (string uid in expiredMutes)
            {
                removeQueue.Add(uid);
                
                IEnumerable<ClientServerConnection>uidConnections = FetchConnectionsByUid(uid);
                foreach (ClientServerConnection connection in uidConnections)
                {
                    // Technically it's possible for a user to receive more than one packet, so we need to clone before sending
                    connection.SendPacket(response.Clone());
                }
            }

            foreach (string uid in removeQueue)
                ServerContext.RightsManager.UnmuteUser(uid);

            // The original packet is recycled after every connection has received its own clone.
            response.Recycle();
            Blob.Deallocate(ref responseBlob);
        }

        /// <summary>
        /// When debug graphics are pending, the stream is taken once and a clone is sent to each
        /// fully connected client.
        /// </summary>
        private void PumpDebugGraphics()
        {
            if (GameContext.DebugGraphics.HasPending())
            {
                var packet = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.DebugGraphics, GameContext.DebugGraphics.TakeStream(), true);
                foreach (var connection in _connections)
                    if (connection.IsFullyConnected())
                        connection.SendPacket(packet.Clone());
                packet.Recycle();
            }
        }

        /// <summary>
        /// Drains every queued IRC message in one call. Each one becomes a console response
        /// prefixed "irc&gt; " and goes to all fully connected clients.
        /// </summary>
        private void PumpIrcMessages()
        {
            if (_ircBot == null) return;
            string message;

            while (_ircBot.ReceiveMessage(out message))
            {
                var messageBlob = BlobAllocator.Blob(true);
                messageBlob.SetString("response", "irc> " + message);

                var packet = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ConsoleResponse, messageBlob, (Blob)null, true);
                foreach (var connection in _connections)
                    if (connection.IsFullyConnected())
                        connection.SendPacket(packet.Clone());
                packet.Recycle();

                Blob.Deallocate(ref messageBlob);
            }
        }

        /// <summary>
        /// Gathers the viewports of fully connected clients so the universe manager can send each
        /// client only the step packets its viewport needs.
        /// </summary>
        private void SendStepPackets()
        {
            using (new TraceScope(TraceKeys.ServerMainLoop_SendStepPackets))
            {
                var viewports = _viewportsScratch;
                viewports.Clear();

                foreach (var connection in _connections)
                    if (connection.IsFullyConnected())
                        viewports.Add(connection.ClientViewport);

                _universeManager.SendPackets(viewports);
                viewports.Clear();
            }
        }

        /// <summary>
        /// StepFinish closes the bracket opened by SendStepStart for this Update's steps.
        /// </summary>
        private void SendStepFinish()
        {
            var finish = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.StepFinish);
            foreach (var connection in _connections)
            {
                if (connection.IsFullyConnected())
                    connection.SendPacket(finish.Clone());
            }
            finish.Recycle();
        }

        /// <summary>
        /// Dispatches a client packet by kind. It returns true only when an AvatarUpdate handler
        /// reports work, throws for any kind not listed, and throws if the loop has been disposed.
        /// </summary>
        internal bool ProcessPacket(ClientServerConnection connection, DataPacket packet)
        {
            if (_isDisposed) throw new ObjectDisposedException("ServerMainLoop");
            var work = false;

            switch (packet.Kind)
            {
                case DataPacketKind.HandshakeBegin:
                    {
                        HandshakeBegin(connection, packet);
                        break;
                    }
                case DataPacketKind.HandshakeResponse:
                    {
                        HandshakeResponse(connection, packet);
                        break;
                    }
                case DataPacketKind.HelloServer:
                    {
                        ReceiveHelloServer(connection, packet);
                        break;
                    }
                case DataPacketKind.BundleActivated:
                    {
                        ReceiveBundleActivated(connection, packet);
                        break;
                    }
                case DataPacketKind.RequestBundle:
                    {
                        ReceiveRequestBundle(connection, packet);
                        break;
                    }
                case DataPacketKind.RequestResource:
                    {
                        ReceiveRequestResource(connection, packet);
                        break;
                    }
                case DataPacketKind.ClockBounce:
                    {
                        ReceiveClockBounce(connection, packet);
                        break;
                    }
                case DataPacketKind.AvatarUpdate:
                    {
                        work = ReceiveAvatarUpdate(connection, packet);
                        break;
                    }
                case DataPacketKind.Disconnect:
                    {
                        ReceiveConnectionDisconnect(connection, packet);
                        break;
                    }
                case DataPacketKind.ChunkSubscribe:
                    {
                        ReceiveChunkSubscribe(connection, packet);
                        break;
                    }
                case DataPacketKind.ChunkUnsubscribe:
                    {
                        ReceiveChunkUnsubscribe(connection, packet);
                        break;
                    }
                case DataPacketKind.ConsoleMessage:
                    {
                        ReceiveConsoleMessage(connection, packet);
                        break;
                    }
                case DataPacketKind.LodAck:
                    {
                        ReceiveLodAck(connection, packet);
                        break;
                    }
                case DataPacketKind.LodSettings:
                    {
                        ReceiveLodSettings(connection, packet);
                        break;
                    }
                case DataPacketKind.LodReset:
                    {
                        ReceiveLodReset(connection, packet);
                        break;
                    }
                default:
                    // Any packet kind not handled above is treated as an error, naming the kind,
                    // and is not silently dropped.
                    throw new Exception("Unhandled packet kind: " + DataPacketKindHelper.ToString(packet.Kind));
            }

            return work;
        }

        #region Receive
        /// <summary>
        /// Most receive handlers forward to the connection. The ones that depend on time pass the
        /// current clock reading.
        /// </summary>
        private static void ReceiveLodAck(ClientServerConnection connection, DataPacket packet)
        {
            connection.ReceiveLodAck(packet);
        }

        private static void ReceiveLodSettings(ClientServerConnection connection, DataPacket packet)
        {
            connection.ReceiveLodSettings(packet);
        }

        private static void ReceiveLodReset(ClientServerConnection connection, DataPacket packet)
        {
            connection.ReceiveLodReset(packet);
        }

        private void ReceiveRequestResource(ClientServerConnection connection, DataPacket packet)
        {
            connection.ReceiveRequestResource(packet, ClockNow());
        }

        private void ReceiveRequestBundle(ClientServerConnection connection, DataPacket packet)
        {
            connection.ReceiveRequestBundle(packet, ClockNow());
        }

        private void ReceiveBundleActivated(ClientServerConnection connection, DataPacket packet)
        {
            connection.ReceiveBundleActivated(packet, ClockNow());
        }

        private static void ReceiveConsoleMessage(ClientServerConnection connection, DataPacket packet)
        {
            connection.ConsoleMessage(packet);
        }

        private void HandshakeBegin(ClientServerConnection connection, DataPacket packet)
        {
            connection.HandshakeBegin(packet, ClockNow());
        }

        private void HandshakeResponse(ClientServerConnection connection, DataPacket packet)
        {
            connection.HandshakeResponse(packet, ClockNow());
        }

        private void ReceiveClockBounce(ClientServerConnection connection, DataPacket packet)
        {
            connection.ReceiveClockBounce(packet, ClockNow());
        }

        /// <summary>
        /// Clearing ConnectionEntityId before the broadcasts means a repeated Disconnect skips the
        /// destroy and the announcements. The entity is destroyed through the universe history, the
        /// others are told the player left, and the lists are refreshed. The connection is closed
        /// in every case, and Update removes it later.
        /// </summary>
        private void ReceiveConnectionDisconnect(ClientServerConnection connection, DataPacket packet)
        {
            if (connection.ConnectionEntityId != EntityId.NullEntityId)
            {
                long id = connection.ConnectionEntityId.Id;

                var blob = BlobAllocator.Blob(true);
                blob.SetLong("id", id);

                connection.ConnectionEntityId = EntityId.NullEntityId;

                if (_ircBot != null) _ircBot.SendMessage("# Client disconnected :" + connection.Credentials.Username);

                Logger.WriteLine("Removing disconnected client entity id " + id.ToString(CultureInfo.InvariantCulture));
                _universeManager.AddHistory(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.DestroyConnectionEntity, blob, (Blob)null, true));

                Blob.Deallocate(ref blob);

                //notice to all that a player left
                Blob responseBlob = BlobAllocator.Blob(true);
                responseBlob.SetString("response", "server.playerLeave");
                Blob responseParams = responseBlob.FetchBlob("responseParams");
                // Uses the same parameter layout as CreateResponseBlob: keys "0", "1" and so on,
                // each holding "param" and "type", plus a "count".
                Blob playerBlob = responseParams.FetchBlob(IntegerStrings.ToString(0));
                playerBlob.SetString("param", connection.Credentials.Username);
                playerBlob.SetString("type", "string");
                responseParams.SetLong("count", 1);

                var response = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ConsoleResponse, responseBlob, (Blob)null, true);
                foreach (var connections in _connections)
                {
                    if (connections.IsFullyConnected())
                    {
                        // Don't send the "x left" message to duplicate local connections (fly mode, etc)
                        if (connections.Credentials != null && connection.Credentials != null && connections.Credentials.Valid && connection.Credentials.Valid && connections.Credentials.Uid == connection.Credentials.Uid)
                            continue;

                        connections.SendPacket(response.Clone());
                    }
                }
                response.Recycle();
                Blob.Deallocate(ref responseBlob);

                SendPlayerListUpdate();
                SendMailPlayerListUpdate();
            }

            connection.ErrorAndClose("disconnected");
        }

        /// <summary>
        /// Lists every fully connected client whose entity can be found, with username, nickname
        /// and uid. Only connections with credentials present but invalid are excluded; connections
        /// with null credentials still count. The list goes to all fully connected clients.
        /// </summary>
        private void SendPlayerListUpdate()
        {
            var playerListResponseBlob = BlobAllocator.Blob(true);
            var playerList = playerListResponseBlob.FetchList("players");
            foreach (var connection in _connections)
            {
                if (connection.IsFullyConnected())
                {
                    if (connection.Credentials!=null && !(connection.Credentials.Valid))
                    {
                        continue;
                    }

                    EntityId entityId = connection.ConnectionEntityId;

                    if (Facade().TryGetEntity(entityId, out Entity player))
                    {
                        var playerBlob = BlobAllocator.ListEntry();
                        playerBlob.Blob().SetString("name", player.PlayerEntityLogic.GetUsername());
                        playerBlob.Blob().SetString("nickname", player.PlayerEntityLogic.GetNickname());
                        playerBlob.Blob().SetString("uid", player.PlayerEntityLogic.Uid());
                        playerList.Add(playerBlob);
                    }
                }
            }

            var response = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.PlayerListUpdate, playerListResponseBlob, (Blob)null, true);
            foreach (var connections in _connections)
            {
                if (connections.IsFullyConnected()) connections.SendPacket(response.Clone());
            }

            response.Recycle();
            Blob.Deallocate(ref playerListResponseBlob);
        }

        /// <summary>
        /// First refreshes each connected player's mail display name, using the nickname or the
        /// username when the nickname is empty. It then sends the facade's full uid-to-name mail
        /// list, which can include players who are not connected.
        /// </summary>
        private void SendMailPlayerListUpdate()
        {
            foreach (var connection in _connections)
            {
                if (connection.IsFullyConnected())
                {
                    if (connection.Credentials!=null && !(connection.Credentials.Valid))
                    {
                        continue;
                    }

                    EntityId entityId = connection.ConnectionEntityId;

                    if (Facade().TryGetEntity(entityId, out Entity player))
                    {
                        string displayName = player.PlayerEntityLogic.GetNickname().IsNullOrEmpty() ? player.PlayerEntityLogic.GetUsername() : player.PlayerEntityLogic.GetNickname();
                        Facade().UpdateMailPlayerDisplayName(player.PlayerEntityLogic.Uid(), displayName);
                    }
                }
            }

            var playerListResponseBlob = BlobAllocator.Blob(true);
            var mailPlayerList = playerListResponseBlob.FetchList("mailPlayers");
            Dictionary<string, string> players = Facade().GetAllMailPlayers();
            foreach (KeyValuePair<string, string> player in players)
            {
                var playerBlob = BlobAllocator.ListEntry();
                playerBlob.Blob().SetString("uid", player.Key);
                playerBlob.Blob().SetString("name", player.Value);
                mailPlayerList.Add(playerBlob);
            }

            var response = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.MailPlayerListUpdate, playerListResponseBlob, (Blob)null, true);
            foreach (ClientServerConnection connections in _connections)
            {
                if (connections.IsFullyConnected()) connections.SendPacket(response.Clone());
            }

            response.Recycle();
            Blob.Deallocate(ref playerListResponseBlob);
        }

        /// <summary>
        /// Sends the day of season, the season number and a "dornenor.season." code built from the
        /// season name. Festival data is added only when requested, which happens on join and when
        /// a pending calendar update is acknowledged.
        /// </summary>
        private void SendCalendarUpdate(bool includeFestivals)
        {
            var calendarBlob = BlobAllocator.Blob(true);

            var dayNight = this.Facade().DayNightCycle();
            var season = SeasonHelper.FromInt(dayNight.GetSeason());

            calendarBlob.SetLong("day", dayNight.GetCalendarDayOfSeason());
            calendarBlob.SetLong("season", dayNight.GetSeason());
            calendarBlob.SetString("seasonCode", "dornenor.season." + season.ToString());

            if (includeFestivals)
            {
                ServerContext.FestivalDatabase.GetCalendarFestivalData(calendarBlob, season);
            }

            var response = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.CalendarUpdate, calendarBlob, (Blob)null, true);
            foreach (var connections in _connections)
            {
                if (connections.IsFullyConnected()) connections.SendPacket(response.Clone());
            }

            response.Recycle();
            Blob.Deallocate(ref calendarBlob);
        }

        /// <summary>
        /// Its result becomes ProcessPacket's return value.
        /// </summary>
        private bool ReceiveAvatarUpdate(ClientServerConnection connection, DataPacket packet)
        {
            return connection.HandlerAvatarUpdate(packet);
        }

        private static void ReceiveChunkSubscribe(ClientServerConnection connection, DataPacket packet)
        {
            connection.ReceiveChunkSubscribe(packet);
        }

        private static void ReceiveChunkUnsubscribe(ClientServerConnection connection, DataPacket packet)
        {
            connection.ReceiveChunkUnsubscribe(packet);
        }

        /// <summary>
        /// HandleHello gets the password, the total connection count including unfinished ones, and
        /// the player limit. On acceptance, the same helloClients blob carries stored player data,
        /// identity, admin flag and mail counts into both the CreateConnectionEntity history packet
        /// and this client's SetControlledEntity packet. The new entity id is assigned only after
        /// those packets are queued.
        /// </summary>
        private void ReceiveHelloServer(ClientServerConnection connection, DataPacket packet)
        {
            if (_isDisposed) throw new ObjectDisposedException("ServerMainLoop");
            if (connection.HandleHello(packet.Blob, _password, GetConnectionCount(), _playerLimit))
            {
                var helloClients = BlobAllocator.Blob(true);
                var newEntityId = _universeManager.CreateEntityId();

                // Stored player data is merged into the hello only when it exists and is
                // non-empty.
                if (_universeManager.TryGetAndAssignPlayerData(connection.Credentials.Uid, connection.Credentials.Username, out Blob _logsBlob) && _logsBlob.KeyValueIteratable.Count > 0)
                {
                    helloClients.FetchBlob("storedData").MergeFrom(_logsBlob, false);
                    Blob.Deallocate(ref _logsBlob);
                }

                helloClients.SetLong("id", newEntityId.Id);
                helloClients.SetString("username", connection.Credentials.Username);
                helloClients.SetString("uid", connection.Credentials.Uid);
                helloClients.FetchBlob("accountAttributes").AssignFrom(connection.Credentials.Attributes);

                // We want the first player logging in to be a admin to assist with rights management
                if (ShouldGrantFirstPlayerFullRights()) ServerContext.RightsManager.CreateFullRights(connection.Credentials.Username, connection.Credentials.Uid);

                // Are we admin (full rights)?
                helloClients.SetBool("admin", ServerContext.RightsManager.HasRight(connection.Credentials.Username, connection.Credentials.Uid, "admin"));

                // Register the user in the rights system
                ServerContext.RightsManager.RegisterUser(connection.Credentials.Username, connection.Credentials.Uid);

                // Determine to player's mail status
                _universeManager.RegisterPlayerForMail(connection.Credentials.Uid, connection.Credentials.Username);
                // Mail counts are read after registering the player for mail.
                _universeManager.CountMailForPlayer(connection.Credentials.Uid, out int mailCount, out int unreadCount);
                helloClients.SetLong("mailCount", mailCount);
                helloClients.SetLong("unreadCount", unreadCount);

                if (_ircBot != null) _ircBot.SendMessage("# Client connected :" + connection.Credentials.Username);


                Logger.WriteLine("Assigning client '" + connection.Credentials.Username + "' new entity id " + newEntityId.ToString());
                // The history packet and the direct packet are both built from helloClients before
                // it is deallocated.
                _universeManager.AddHistory(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.CreateConnectionEntity, helloClients, (Blob)null, true));
                connection.SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.SetControlledEntity, helloClients, (Blob)null, true));
                Blob.Deallocate(ref helloClients);

                ServerContext.VillageDirector.SendUnlocksToJoiningPlayer(connection);

                connection.ConnectionEntityId = newEntityId;
                // Long timeouts and setup packets follow entity assignment; the setup itself is
                // left to the universe manager.
                connection.RequestLongTimeouts();
                _universeManager.SendSetupPackets(connection);

                //notice to all that a player joined
                Blob responseBlob = BlobAllocator.Blob(true);
                responseBlob.SetString("response", "server.playerJoin");
                Blob responseParams = responseBlob.FetchBlob("responseParams");
                Blob playerBlob = responseParams.FetchBlob(IntegerStrings.ToString(0));
                playerBlob.SetString("param", connection.Credentials.Username);
                playerBlob.SetString("type", "string");
                responseParams.SetLong("count", 1);

                var response = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ConsoleResponse, responseBlob, (Blob)null, true);
                // The joining connection and any other connection with the same valid uid are
                // skipped, so only other players see the join message.
                foreach (var connections in _connections)
                {
                    // Don't send the "x joined" message to duplicate local connections (fly mode, etc)
                    if (connections == connection)
                        continue;

                    if (connections.Credentials!=null && connection.Credentials!=null && connections.Credentials.Valid && connection.Credentials.Valid && connections.Credentials.Uid == connection.Credentials.Uid)
                        continue;

                    if (connections.IsFullyConnected())
                        connections.SendPacket(response.Clone());
                }
                response.Recycle();
                Blob.Deallocate(ref responseBlob);

                // Player lists and a calendar with festivals go to everyone, the new client
                // included.
                SendPlayerListUpdate();
                SendMailPlayerListUpdate();
                SendCalendarUpdate(includeFestivals: true);
            }
        }

        #endregion

        #region Send

        /// <summary>
        /// Stamps the current clock into a ClockTick packet and sends a clone to each fully
        /// connected client.
        /// </summary>
        private void SendClockUpdate(Timestep timestep)
        {
            var blob = BlobAllocator.Blob(true);
            blob.SetTimestep("timestep", timestep);
            var packet = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ClockTick, blob, (Blob)null, true);
            Blob.Deallocate(ref blob);

            foreach (var connection in _connections)
            {
                if (connection.IsFullyConnected())
                {
                    connection.SendPacket(packet.Clone());
                }
            }

            packet.Recycle();
        }

        /// <summary>
        /// Receives StepHorizon from Update, not _step.
        /// </summary>
        private void SendStepStart(Timestep timestep)
        {
            var blob = BlobAllocator.Blob(true);
            blob.SetTimestep("timestep", timestep);
            var packet = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.StepStart, blob, (Blob)null, true);
            Blob.Deallocate(ref blob);

            foreach (var connection in _connections)
            {
                if (connection.IsFullyConnected())
                {
                    connection.SendPacket(packet.Clone());
                }
            }

            packet.Recycle();
        }

        #endregion

        public Timestep ClockNow()
        {
            return _clock.Now();
        }

        /// <summary>
        /// Takes over the packet: it optionally queues a clone into universe history, sends a clone
        /// to each fully connected client except skip, and recycles the original. A client receives
        /// it only if its viewport already knows the entity, but EntitySay packets go to every
        /// client.
        /// </summary>
        internal void AddHistoryPacket(DataPacket packet, EntityId packetEntityId, ClientServerConnection skip = null, bool queueLocally = true)
        {
            if (queueLocally) _universeManager.AddHistory(packet.Clone());
            foreach (var connection in _connections)
            {
                if (connection.IsFullyConnected())
                {
                    if (skip == connection) continue;
                    if (connection.ClientViewport.EntityIdKnown(packetEntityId) || packet.Kind == DataPacketKind.EntitySay)
                        connection.SendPacket(packet.Clone());
                }
            }
            packet.Recycle();
        }

        /// <summary>
        /// Unlike AddHistoryPacket, the packet is handed to history without cloning and is not sent
        /// to any client.
        /// </summary>
        internal void AddServerOnlyHistoryPacket(DataPacket packet)
        {
            _universeManager.AddHistory(packet);
        }

        /// <summary>
        /// Messages starting with ConsoleCommandToken are parsed as commands. A parse failure
        /// answers "commands.invalidArgs" with the exception text. Non-public commands need the
        /// "console" right. Any other message is chat. Every exception is logged and swallowed, so
        /// a bad message never reaches the caller.
        /// </summary>
        public void HandleConsoleMessage(Blob blob, ClientServerConnection connection)
        {
            string response;
            try
            {
                string message = blob.GetString("message");

                if (message.StartsWith(Constants.ConsoleCommandToken))
                {
                    response = null;
                    object[] responseParams = null;
                    string[] commandArgs = null;

                    //Parse command
                    try
                    {
                        commandArgs = ConsoleCommandParser.Parse(message);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogUnimportantException("Failed to parse console command.", ex);
                        response = "commands.invalidArgs";
                        responseParams = new object[] { ex.Message };
                    }

                    //Command parsed okay:
                    if (response == null)
                    {
                        //Check rights
                        if (!ServerContext.CommandsManager.IsPublicCommand(commandArgs[0].Substring(1)) && !ServerContext.RightsManager.HasRight(connection.Credentials.Username, connection.Credentials.Uid, "console"))
                        {
                            response = "commands.noRights";
                            responseParams = new object[] { connection.Credentials.Username };
                        }
                        else
                        {
                            response = ServerContext.CommandsManager.Handle(message, commandArgs, blob, connection, this, out responseParams);
                        }
                    }

                    //Respond to command
                    Blob responseBlob = BlobAllocator.Blob(true);
                    CreateResponseBlob(responseBlob, response, responseParams);
                    connection.SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ConsoleResponse, responseBlob, (Blob)null, true));
                    Blob.Deallocate(ref responseBlob);
                }
                else
                {
                    // Chat from unmuted players goes to IRC, the connection's handler and the
                    // server console, stamped with the UTC time. Muted players' chat is only
                    // written to the console, and they get "server.youAreMuted".
                    if (!ServerContext.RightsManager.IsMuted(connection.Credentials.Uid))
                    {
                        if (_ircBot != null) _ircBot.SendMessage(connection.Credentials.Username + "> " + message);

                        connection.HandleConsoleMessage(message, ClockNow());
                        string dateString =  DateTime.UtcNow.ToLongTimeString();
                        Console.WriteLine("(" + dateString + ")<" + connection.Credentials.Username + ">: " + message);
                    }
                    else
                    {
                        string dateString = DateTime.UtcNow.ToLongTimeString();
                        Console.WriteLine("[muted](" + dateString + ")<" + connection.Credentials.Username + ">: " + message);
                        Blob responseBlob = BlobAllocator.Blob(true);
                        CreateResponseBlob(responseBlob, "server.youAreMuted", new object[0]);
                        connection.SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ConsoleResponse, responseBlob, (Blob)null, true));
                        Blob.Deallocate(ref responseBlob);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Replaces any old parameters. For { "bob", 3 } it writes "0" as param "bob" of type
        /// "string", "1" as param "3" of type "int", and a count of 2. Numbers are formatted with
        /// the current culture's ToString, and any other parameter type throws.
        /// </summary>
        private void CreateResponseBlob(Blob responseBlob, string response, object[] responseParams)
        {
            responseBlob.SetString("response", response);
            responseBlob.Delete("responseParams");
            Blob paramsBlob = responseBlob.FetchBlob("responseParams");
            for (int i = 0; i < responseParams.Length; ++i)
            {
                Blob paramBlob = paramsBlob.FetchBlob(IntegerStrings.ToString(i));
                if (responseParams[i] is string)
                {
                    paramBlob.SetString("param", (string)responseParams[i]);
                    paramBlob.SetString("type", "string");
                }
                else if (responseParams[i] is int)
                {
                    paramBlob.SetString("param", responseParams[i].ToString());
                    paramBlob.SetString("type", "int");
                }
                else if (responseParams[i] is float)
                {
                    paramBlob.SetString("param", responseParams[i].ToString());
                    paramBlob.SetString("type", "float");
                }
                else if (responseParams[i] is double)
                {
                    paramBlob.SetString("param", responseParams[i].ToString());
                    paramBlob.SetString("type", "double");
                }
                else
                {
                    throw new Exception("No handler for " + responseParams[i].GetType() + " in ServerMainLoop command response parameters!");
                }
            }
            paramsBlob.SetLong("count", responseParams.Length);
        }

        /// <summary>
        /// The header carries id, kind and timestep, and the entity blob is the body. Viewports
        /// that can see the entity register its id before AddHistoryPacket runs, so that method's
        /// EntityIdKnown check then sends the packet to exactly those clients. The packet is also
        /// queued in history.
        /// </summary>
        public void CreateAndSendEntityPacket(Entity entity, Timestep step)
        {
            var headerBlob = BlobAllocator.Blob(true);

            headerBlob.SetLong("id", entity.Id.Id);
            headerBlob.SetString("kind", entity.Kind);
            headerBlob.SetTimestep("timestep", step);

            var hasPhysics = entity.Blob.GetBlob("physics").GetBool("hasPhysics");
            var packet = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.CreateEntity, headerBlob, entity.Blob, true);

            foreach (var connection in _connections)
            {
                if (connection.IsFullyConnected())
                {
                    if (connection.ClientViewport.EntityWithinView(entity))
                        connection.ClientViewport.RegisterEntityId(entity.Id);
                }
            }

            AddHistoryPacket(packet, entity.Id, null, true);
        }

        public void PrepareAvatarStateUpdate(EntityId entityId, Blob avatarState)
        {
            _universeManager.PrepareAvatarStateUpdate(entityId, avatarState);
        }

        public void HandleAvatarStateUpdate(EntityId entityId, Blob avatarState, DataPacket packet)
        {
            _universeManager.HandleAvatarStateUpdate(entityId, avatarState, packet);
        }

        /// <summary>
        /// Closes every valid, fully connected connection for the uid with a kick message. It
        /// returns true even when none matched, and removal happens in a later Update.
        /// </summary>
        public bool KickPlayer(string uid)
        {
            var connections = FetchConnectionsByUid(uid);
            foreach (var connection in connections)
            {
                connection.ErrorAndClose("You have been kicked from the server.");
            }

            return true;
        }

        /// <summary>
        /// Builds the response with CreateResponseBlob, so unsupported parameter types throw before
        /// anything is sent. It returns true even when no connection matched.
        /// </summary>
        public bool MessagePlayer(string uid, string message, object[] parameters)
        {
            var connections = FetchConnectionsByUid(uid);
            var blob = BlobAllocator.Blob(true);
            CreateResponseBlob(blob, message, parameters);
            var packet = Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ConsoleResponse, blob, (Blob)null, true);
            foreach (var connection in connections)
            {
                connection.SendPacket(packet.Clone());
            }
            packet.Recycle();
            Blob.Deallocate(ref blob);

            return true;
        }

        /// <summary>
        /// True for any non-local server, and for a local one only when started in creative.
        /// </summary>
        public bool ShouldGrantFirstPlayerFullRights()
        {
            return !_isLocal || _startInCreative;
        }
    }
}
