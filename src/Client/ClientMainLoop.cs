/*
 * Runs the in-game client session: it logs in to the server, downloads and activates asset
 * bundles, feeds received packets into the world and universe managers, steps the local avatar at
 * a fixed interval and sends its changes back. Update drives each frame: it drains the connection
 * through ProcessPackets, which pulls packets from FetchPacket so that entity, tile and other
 * world-step packets are released only once their StepFinish has arrived. It then updates input,
 * overlays, the world and the universe, and advances the avatar. The connection moves through the
 * ClientMode states Pre, Handshaking, HandshakingPhase2, Pending and Connected, and many receive
 * and send methods check that state first. Draw reuses the timestamp that Update captured, and
 * PollMode turns a closed connection into an error screen and a main-menu request into the start
 * menu.
 */
using System;
using System.Diagnostics;
using Plukit.Base;
using Plukit.Base.Crypto;
using Dornenor.Auth;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Lod;
using Dornenor.Modes;
using Dornenor.Platform;
using Dornenor.Platform.Steam;
using Dornenor.Rendering;
using Dornenor.Sound;
using Dornenor.Tiles;
using Dornenor.Trace;
using Dornenor.Translation;
using Dornenor.Weather;

namespace Dornenor.Client {
    /// <summary>
    /// Game mode for a live session; Initialize must be called once before Update or Draw, and
    /// Dispose releases the connection, managers and any packets still queued.
    /// </summary>
    public sealed class ClientMainLoop : IGameMode, IDisposable {
        private ClientAuth _clientAuth;
        private Clock _clock;
        private DataConnection _connection;
        private readonly DeviceContext _context;
        private EntityControllerDriver _controller;
        private LodClient _lodClient;
        private UniverseManager _universeManager;
        private ClientWorldManager _worldManager;
        private LoadingScreenLogic _loadingScreenLogic;
        private AvatarController _avatarController;

        /// <summary>
        /// Number of complete step batches in _pendingPackets, meaning queued batches whose
        /// StepFinish has already been read; FetchPacket serves from the queue only while this is
        /// above zero.
        /// </summary>
        private int _pendingBatches;
        /// <summary>
        /// Timestamp shared by one Update and the Draw after it; whichever of the two runs first
        /// while the lock is clear captures it.
        /// </summary>
        private Timestep _frameNow;
        /// <summary>
        /// Set by the first of Update or Draw to capture _frameNow and cleared at the end of Draw,
        /// so Draw uses the same time as the Update that came just before it.
        /// </summary>
        private bool _frameNowLocked;
        private float _secondCount;
        private long _lastDuration;
        /// <summary>
        /// Next fixed step at which the avatar controller will run; Update advances it by
        /// TimestepInterval until it passes the current clock.
        /// </summary>
        private Timestep _avatarStep;
        /// <summary>
        /// Resource requests already sent to the server and not yet answered by a BundleResource
        /// packet; capped at Constants.ConcurrentResourceRequests.
        /// </summary>
        private int _missingResourceHashPendingCount;
        /// <summary>
        /// True once a ConfigureClient packet has been applied, so later bundle activations re-run
        /// Configure against the stored Config.
        /// </summary>
        private bool _configured;
        /// <summary>
        /// Measures time since the bundle config was last stored, so ReceiveBundleResource stores
        /// it at most once per SecondsPerStoreBundleConfig while resources stream in.
        /// </summary>
        private readonly Stopwatch _storeBundleConfigStopwatch = Stopwatch.StartNew();
        private readonly bool _singlePlayer;

        /// <summary>
        /// Restarted on every packet read. It is created stopped, so its elapsed time stays zero
        /// and the no-packets warning cannot trigger until the first packet arrives.
        /// </summary>
        private readonly Stopwatch _packetTimer = new Stopwatch();
        /// <summary>
        /// Time since the ping warning was last shown or hidden; it enforces the minimum show and
        /// hide durations and the delay before the bad-connection prompt.
        /// </summary>
        private readonly Stopwatch _lagNotifTimer = Stopwatch.StartNew();
        /// <summary>
        /// Time since the overlay was last told the warning state, used to resend that state every
        /// LagNotifRefreshInterval.
        /// </summary>
        private readonly Stopwatch _lagNotifRefreshTimer = Stopwatch.StartNew();
        /// <summary>
        /// Starts true, so once the minimum show time has passed without a reason to warn,
        /// ManagePingWarning sends an initial hidePingWarning to the overlay.
        /// </summary>
        private bool _isPingWarningShowing = true;
        private bool _showPingWarning = false;
        private bool _showNoPacketsWarning = false;
        /// <summary>
        /// Set when the warning is shown and consumed by PollMode when the connection closes, where
        /// it decides whether the error screen offers the Discord link.
        /// </summary>
        private bool _hasBeenPingWarned = false;

        private ClientMode _mode = ClientMode.Pre;
        /// <summary>
        /// Forces the first avatar step after start to pass last as false, so the controller's
        /// first update is a full one even if it is also the final step of the frame.
        /// </summary>
        private bool _forceFullAvatarUpdate = true;
        public double Ping { get; private set; }
        private int _packetsReceivedCount;
        private bool _intialized;
        /// <summary>
        /// Resource hashes of the bundle being described that have not yet been requested; drained
        /// in groups by SendNextAssetBundleResourceRequestSequence.
        /// </summary>
        private readonly System.Collections.Generic.Queue<string> _missingResourceHashes = new System.Collections.Generic.Queue<string>();
        /// <summary>
        /// Holds world-step packets, which are held back until their batch is complete; Dispose
        /// recycles any that remain.
        /// </summary>
        private readonly System.Collections.Generic.Queue<DataPacket> _pendingPackets = new System.Collections.Generic.Queue<DataPacket>();
        /// <summary>
        /// Clock time at which a season loading screen was requested, or Timestep.Null when none is
        /// in progress.
        /// </summary>
        private Timestep _seasonChangeScreen = Timestep.Null;

        /// <summary>
        /// Kind of the packet read before the current one; it is reported only in the
        /// unhandled-kind exception message to help locate the failing stream position.
        /// </summary>
        private DataPacketKind _previousPacketKind = DataPacketKind.Invalid;

        /// <summary>
        /// Only stores the arguments and publishes the single-player flag to ClientContext; all
        /// other setup is deferred to Initialize.
        /// </summary>
        public ClientMainLoop(DeviceContext context, DataConnection connection, bool singlePlayer) {
            this._context = context;
            this._connection = connection;
            this._singlePlayer = singlePlayer;
            ClientContext.IsSinglePlayer = singlePlayer;
        }

        /// <summary>
        /// Builds the session objects and starts the handshake. It throws on a second call and
        /// throws AuthException, before anything is sent, if the stored credentials are not valid.
        /// </summary>
        public void Initialize() {
            if(this._intialized) {
                throw new Exception("Duplicate initialization");
            }
            this._intialized = true;

            ClientContext.PeripheralsManager.RequestRainbow();

            ClientContext.SoundManager.RemoveAllMusic();
            var preloadSounds = new System.Collections.Generic.List<SoundDefinition>();
            // The preload config lists sound list keys; each key is resolved through the sound
            // database and all resulting sounds are loaded before play begins.
            var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, "preloadSounds.config");
            foreach(var listKey in blob.FetchList("preloadSounds")) {
                preloadSounds.AddAll(GameContext.SoundDatabase.GetList(listKey.GetString()));
            }
            // The blob is released right after its lists have been copied into preloadSounds,
            // since only the resolved definitions are used afterwards.
            Blob.Deallocate(ref blob);

            foreach(var sound in preloadSounds) {
                ClientContext.SoundManager.EnsureSound(sound);
            }

            ClientContext.StartChunkRenderer();
            this._clock = new Clock(true);
            this._worldManager = new ClientWorldManager();
            // The world manager is shared with the universe manager; the remaining constructor
            // arguments are left null or false for this client-side universe.
            this._universeManager = new UniverseManager(false, this._worldManager, null, null, null, null, false);
            this._controller = new EntityControllerDriver();
            // Starts with an empty config so Configure and readers of Config have a blob before
            // the server sends ConfigureClient.
            this.Config = BlobAllocator.Blob(false);

            // Credentials are looked up in the parent of the content root directory, resolved to a
            // full path.
            var dataDir = PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.RootDirectory, ".."));
            this._clientAuth = new ClientAuth(dataDir);
            this._lodClient = new LodClient();
            this._loadingScreenLogic = new LoadingScreenLogic(this);
            this._avatarController = new AvatarController(this._universeManager);

            if(!this._clientAuth.ValidCredentials()) {
                throw new AuthException("Not logged in.");
            }

            // Sends HandshakeBegin and moves the mode from Pre to Handshaking; the rest of the
            // handshake proceeds as packets arrive in ProcessPackets.
            this.SendHandshakeBegin();
        }

        public Blob Config { get; private set; }

        /// <summary>
        /// Releases session state and every owned object. Each member is null-checked and then set
        /// to null, so members already released are skipped on a later call.
        /// </summary>
        public void Dispose() {
            ClientContext.CleanupOldSession();
            ClientContext.ClearCaches();
            // Queued step packets were never handed to a handler, so they are recycled here rather
            // than left in the queue.
            if (this._pendingPackets != null) {
                while (this._pendingPackets.Count > 0) this._pendingPackets.Dequeue().Recycle();
            }

            if(this._universeManager != null) {
                this._universeManager.Dispose();
                this._universeManager = null;
            }
            if(this._lodClient != null) {
                this._lodClient.Dispose();
                this._lodClient = null;
            }
            if(this._connection != null) {
                this._connection.Dispose();
                this._connection = null;
            }
            if(this._worldManager != null) {
                this._worldManager.Dispose();
                this._worldManager = null;
            }

            if(this._controller != null) {
                this._controller.Dispose();
                this._controller = null;
            }

            if(this._clientAuth != null) {
                this._clientAuth.Dispose();
                this._clientAuth = null;
            }

            if(this._avatarController != null) {
                this._avatarController.Dispose();
                this._avatarController = null;
            }
            // Config is copied to a local because Blob.Deallocate takes a ref and cannot take a
            // property.
            if(this.Config != null) {
                var config = this.Config;
                Blob.Deallocate(ref config);
                this.Config = null;
            }
        }

        /// <summary>
        /// Uses the frame time captured by the preceding Update when there is one, otherwise reads
        /// the clock now, and always clears the lock so the next Update captures a fresh time.
        /// </summary>
        public void Draw(ref Matrix4F matrix, DeviceContext context) {
            if(!this._frameNowLocked) {
                this._frameNowLocked = true;
                this._frameNow = this.ClockNow();
            }
            this._frameNowLocked = false;

            using(new TraceScope(TraceKeys.ClientMainLoop_Draw)) {
                this._context.ApplyRenderState();
                // Camera heading comes from the current look input, so the view follows input even
                // between fixed avatar steps.
                var heading = Heading.FromControl(ClientContext.UserInput.LookControlValues());
                this._universeManager.Draw(this._context, ref matrix, this._frameNow, heading, this._avatarController, this._lodClient);
            }

            // Debug shapes are drawn after the universe with the renderer's debug view and
            // projection, using the context passed in rather than _context.
            DebugGraphicsRenderer.Render(context, ClientContext.UniverseRenderer.DebugViewMatrix, ClientContext.UniverseRenderer.ProjectionMatrix);
        }

        /// <summary>
        /// Per-frame step. The order matters: packets are processed before input and overlays so
        /// controls act on the latest server state, and avatar steps run after the universe update
        /// and before world and console requests are sent.
        /// </summary>
        public void Update(Microsoft.Xna.Framework.GameTime gameTime) {
            var now = this.ClockNow();
            if(!this._frameNowLocked) {
                this._frameNowLocked = true;
                this._frameNow = now;
            }

            using(new TraceScope(TraceKeys.Recorder_Flush)) {
            }

            using(new TraceScope(TraceKeys.ClientMainLoop_Update)) {
                // Resynchronises when the avatar step and the clock differ by more than
                // ServerTimeStepIntervalMargin in either direction, for example after a long stall
                // or a clock correction, so the catch-up loop below does not replay a long run of
                // steps.
                if (Math.Abs(this._avatarStep - now) > Constants.ServerTimeStepIntervalMargin) {
                    Logger.WriteLine(
                        "Client is running behind, jumping clock "
                        + this._avatarStep
                        + ":" + now
                        + ":" + Constants.ServerTimeStepIntervalMargin.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + ":" + Constants.SimultationTickInterval.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + ":" + Constants.TimestepInterval.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + ":" + Math.Abs(this._avatarStep.Step - now.Step).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // Snaps to the current time rounded down to a multiple of TimestepInterval;
                    // with now at step 1050 and an interval of 100, the avatar step becomes 1000.
                    this._avatarStep = now - (now.Step % Constants.TimestepInterval);
                }

                if(this._loadingScreenLogic == null)
                    throw new NullReferenceException("_loadingScreenLogic");
                this._loadingScreenLogic.Update(gameTime);

                // Handles everything the connection has delivered so far; this can change the
                // mode, the controlled entity or the active bundle before the rest of this update
                // runs.
                this.ProcessPackets();

                if(ClientContext.UserInput != null) {
                    ClientContext.UserInput.Update(this._context, gameTime);
                    ClientContext.UserInput.UpdateDriver(this._controller);
                }

                if(ClientContext.OverlayController == null)
                    throw new NullReferenceException("ClientContext.OverlayController");

                ClientContext.OverlayController.Update(now);
                ClientContext.OverlayController.Control(this._controller);

                if(ClientContext.PlayerFacade == null)
                    throw new NullReferenceException("ClientContext.PlayerFacade");
                ClientContext.PlayerFacade.Control(this._controller);

                // A season change shows the loading screen at once; the heavy reset below waits
                // until the clock has moved on by 1000000 so the screen is visible first.
                if(ClientContext.PlayerFacade.SeasonLoadingScreenRequested) {
                    _loadingScreenLogic.Start(true);
                    ClientContext.PlayerFacade.ClearSeasonLoadingScreenRequest();
                    this._seasonChangeScreen = now;
                }

                // Runs once per season change: _seasonChangeScreen is set back to null after the
                // caches are cleared and the chunk renderer is restarted.
                if((!this._seasonChangeScreen.IsNull()) && (now > this._seasonChangeScreen + 1000000L)) {

                    ClientContext.ClearCaches();
                    ClientContext.StartChunkRenderer();
                    this._seasonChangeScreen = Timestep.Null;
                    this._loadingScreenLogic.SeasonLoadingStarted();
                    ClientContext.OverlayRenderer.ClearCursorDrawableCache();
                }

                if(this._worldManager == null)
                    throw new NullReferenceException("_worldManager");
                this._worldManager.Update(now);

                if(this._universeManager == null)
                    throw new NullReferenceException("_universeManager");
                this._universeManager.Update(now, this._controller.ControlledEntityId, this._avatarController);
                // The no-packets flag is true when no packet has been read for more than
                // PacketTimeBeforeWarning milliseconds; ManagePingWarning combines it with the
                // ping flag.
                this._showNoPacketsWarning = this._packetTimer.ElapsedMilliseconds > Constants.PacketTimeBeforeWarning;
                this.ManagePingWarning();

                // Runs the avatar at fixed intervals until it passes the clock. With the avatar
                // step at 1000, now at 1250 and an interval of 100, steps run at 1000 and 1100
                // with last false and at 1200 with last true, because 1300 is past now, which
                // leaves the avatar step at 1300.
                while(this._avatarStep <= now) {
                    using(new TraceScope(TraceKeys.Client_Update_AvatarController)) {
                        var following = this._avatarStep + Constants.TimestepInterval;
                        var last = following > now;
                        if(this._forceFullAvatarUpdate) {
                            this._forceFullAvatarUpdate = false;
                            last = false;
                        }

                        // Controller input is applied before the update for the same step, so the
                        // changes built afterwards include this step's input.
                        this._avatarController.HandleController(this._avatarStep, this._controller);
                        this._avatarController.Update(this._avatarStep, last);
                        this._avatarStep = following;

                        // Sent once per step so the server receives one avatar update per fixed
                        // step, not one per frame.
                        this.SendAvatarPackets();
                    }
                }

                using(new TraceScope(TraceKeys.ClientMainLoop_Update_SendPackets)) {
                    this.SendClientWorldPackets(now);
                    this.SendConsolePackets(now);
                }

                // The LOD client gets the connection so it can issue its own requests each frame.
                this._lodClient.Update(now, this._connection);
            }

            // Runs after the trace scope so locally queued debug graphics reach the renderer every
            // frame, whatever the connection state.
            this.PumpDebugGraphics();
        }

        /// <summary>
        /// Wraps the locally produced debug graphics stream in a packet so it takes the same
        /// DebugGraphicsRenderer.Handle path as debug graphics from the server; the packet is
        /// recycled at once because Handle is done with it on return.
        /// </summary>
        private void PumpDebugGraphics() {
            if(GameContext.DebugGraphics.HasPending()) {
                var packet = Allocator.DataPacketAllocator.Allocate().Initialize
                    (DataPacketKind.DebugGraphics, GameContext.DebugGraphics.TakeStream(), true);
                DebugGraphicsRenderer.Handle(packet);
                packet.Recycle();
            }
        }

        /// <summary>
        /// Also called after each bundle activation, which restarts the loading screen with false,
        /// in addition to showing the overlays on first load.
        /// </summary>
        public void LoadContent(DeviceContext context) {
            ClientContext.WebOverlayRenderer.Show(context);
            ClientContext.NameTagRenderer.Show(context);
            this._loadingScreenLogic.Start(false);
        }

        public bool ReadyToChangeMode(DeviceContext context) {
            return true;
        }

        /// <summary>
        /// Returns the next game mode or null to stay. A closed connection yields an ErrorScreen,
        /// and a main-menu request from the escape menu resets the overlays and player state and
        /// yields the start menu.
        /// </summary>
        public IGameMode PollMode(DeviceContext context) {
            if(this._connection.Closed()) {
                bool showDiscord = false;
                bool exitingFromSteamInvite = false;
                bool shouldShowPingWarning = false;

                // The earlier-warned flag is read once and cleared, so it affects only this
                // disconnect.
                if (_hasBeenPingWarned) {
                    shouldShowPingWarning = true;
                    _hasBeenPingWarned = false;
                }
                // Leaving a session joined through a Steam invite clears that status here;
                // together with an earlier ping warning it enables the Discord link on multiplayer
                // errors.
                if (PlatformManager.Client == PlatformManager.PlatformClient.Steam) {
                    var steamNet = ClientContext.PlatformManager.Networking as SteamNetwork;
                    if (steamNet != null && steamNet.IsInSteamGame) {
                        exitingFromSteamInvite = true;
                        steamNet.ClearInSteamGameStatus();
                    }
                }

                var failure = this._connection.GetFailure();
                if(failure != null) {
                    // Socket errors and join rejections are expected disconnect causes and are not
                    // logged; every other failure is logged before it is shown.
                    if((failure is System.Net.Sockets.SocketException) == false && (failure is JoinException) == false) {
                        Logger.LogException(failure);
                    }

                    if (this._singlePlayer) {
                        // In single player the failure is passed through the local server manager,
                        // and a remaining socket error is replaced by a translated local-game
                        // message.
                        failure = ClientContext.LocalServerManager.GetServerCrashException(failure);
                        if(failure is System.Net.Sockets.SocketException) {
                            failure = new Exception(ClientContext.LanguageDatabase.GetTranslationString("error.startGame.localGame"));
                        }
                    } else if (exitingFromSteamInvite && shouldShowPingWarning) {
                        showDiscord = true;
                    }

                    return new ErrorScreen(failure, showDiscord);
                } else {
                    // Closed without a recorded failure: single player reports an unexpected
                    // local-game end passed through the local server manager, multiplayer a plain
                    // connection-closed message.
                    if (this._singlePlayer) {
                        failure = new Exception(ClientContext.LanguageDatabase.GetTranslationString("error.startGame.localGameUnexpected"));
                        failure = ClientContext.LocalServerManager.GetServerCrashException(failure);
                    }
                    else {
                        failure = new Exception(ClientContext.LanguageDatabase.GetTranslationString("error.startGame.connectionClosed"));
                        if (exitingFromSteamInvite && shouldShowPingWarning)
                            showDiscord = true;
                    }
                    return new ErrorScreen(failure, showDiscord);
                }
            } else if(ClientContext.OverlayController.EscapeMenu.GoingToMainMenu()) {
                ClientContext.OverlayController.EscapeMenu.OnWentToMainMenu();
                ClientContext.OverlayController.ActiveRecipe.RemoveActiveRecipe();
                ClientContext.OverlayController.Reset();
                ClientContext.PlayerFacade.Reset();
                return new StartMenu(false);
            }
            return null;
        }

        public bool ExitRequested() {
            return ClientContext.OverlayController.EscapeMenu.ExitRequested();
        }

        /// <summary>
        /// First handshake step; it is valid only in Pre and throws otherwise, which Initialize
        /// relies on by calling it once.
        /// </summary>
        private void SendHandshakeBegin() {

            if(this._mode != ClientMode.Pre) {
                throw new Exception();
            }

            this._connection.Write(Allocator.DataPacketAllocator.Allocate().Initialize
                (DataPacketKind.HandshakeBegin, this._clientAuth.Handshake1(), false));
            this._mode = ClientMode.Handshaking;
        }

        /// <summary>
        /// Returns the next packet to handle, or null when the connection has nothing more. Packets
        /// that must be handled at once are returned as read; world-step packets are queued and
        /// released in arrival order only after a StepFinish closes their batch, so handlers never
        /// see half of a server step.
        /// </summary>
        private DataPacket FetchPacket() {
            while(true) {
                // While a complete batch is queued, nothing new is read; the queue is drained
                // first, and reaching its StepFinish marks that batch as consumed.
                if(this._pendingBatches > 0) {
                    var packet = this._pendingPackets.Dequeue();
                    if(packet.Kind == DataPacketKind.StepFinish) {
                        this._pendingBatches--;
                    }
                    return packet;
                }

                var read = this._connection.Read();

                if(read == null) {
                    break;
                }

                // Any packet, whether returned or queued, restarts the no-packets timer and counts
                // toward the total used in error messages.
                this._packetTimer.Restart();
                this._packetsReceivedCount++;
                var previousPacketKind = this._previousPacketKind;
                this._previousPacketKind = read.Kind;
                switch(read.Kind) {
                    case DataPacketKind.ClockTick:
                    case DataPacketKind.ClockEcho:
                    case DataPacketKind.HandshakeChallenge:
                    case DataPacketKind.HandshakeResult:
                    case DataPacketKind.HelloClient:
                    case DataPacketKind.BadPassword:
                    case DataPacketKind.SetControlledEntity:
                    case DataPacketKind.Disconnect:
                    case DataPacketKind.ChunkDenied:
                    case DataPacketKind.ChunkData:
                    case DataPacketKind.ConsoleResponse:
                    case DataPacketKind.ActivateBundle:
                    case DataPacketKind.DescribeBundle:
                    case DataPacketKind.BundleResource:
                    case DataPacketKind.ConfigureClient:
                    case DataPacketKind.UniverseSettingsUpdate:
                    case DataPacketKind.LodChunk:
                    case DataPacketKind.EntitySay:
                    case DataPacketKind.DebugGraphics:
                    case DataPacketKind.BadGameVersion:
                    case DataPacketKind.ServerFull:
                    case DataPacketKind.Congested:
                    case DataPacketKind.UnlockDatabaseStart:
                    case DataPacketKind.UnlockDatabaseUpdate:
                        // These kinds bypass the queue and can therefore be handled ahead of an
                        // incomplete batch that is still waiting for its StepFinish.
                        return read;

                    case DataPacketKind.UpdateEntity:
                    case DataPacketKind.CreateEntity:
                    case DataPacketKind.DeleteEntity:
                    case DataPacketKind.StepStart:
                    case DataPacketKind.UpdateTile:
                    case DataPacketKind.InterruptionUpdate:
                    case DataPacketKind.WeatherUpdate:
                    case DataPacketKind.PlayerListUpdate:
                    case DataPacketKind.FishingCommand:
                    case DataPacketKind.DropChunks:
                    case DataPacketKind.MailPlayerListUpdate:
                    case DataPacketKind.CalendarUpdate:
                        {
                            break;
                        }

                    case DataPacketKind.StepFinish: {
                            // The StepFinish itself is queued at the end of its batch, and on the
                            // next loop pass the batch starts to be served from its head.
                            this._pendingBatches++;
                            break;
                        }

                    default: {
                            // An unknown kind aborts reading; ProcessPackets catches the exception
                            // and fails the connection with it.
                            throw new Exception("Unhandled packet kind: " + DataPacketKindHelper.ToString(read.Kind) +
                                " packetsSoFar:" + this._packetsReceivedCount + " previousPacketKind:" + previousPacketKind);
                        }
                }
                // Batched kinds and StepFinish reach this line; immediate kinds have already
                // returned.
                this._pendingPackets.Enqueue(read);
            }

            return null;
        }


        /// <summary>
        /// Drains FetchPacket until it returns null or the connection closes, sending each packet
        /// to its handler. Any exception from fetching or handling is logged and fails the
        /// connection instead of escaping to Update.
        /// </summary>
        private void ProcessPackets() {
            using(new TraceScope(TraceKeys.ClientMainLoop_ProcessPackets)) {
                if(this._connection == null)
                    throw new NullReferenceException("_connection");

                while(!this._connection.Closed()) {
                    try {

                        var packet = this.FetchPacket();
                        if(packet == null) {
                            break;
                        }

                        // Marks packets whose handler passes them on to another owner, such as the
                        // universe history; those are not recycled here.
                        var weSentPacketToSomeone = false;
                        switch(packet.Kind) {
                            case DataPacketKind.ClockTick: {
                                    this.ReceiveClockTick(packet);
                                    break;
                                }

                            case DataPacketKind.ClockEcho: {
                                    this.ReceiveClockEcho(packet);
                                    break;
                                }

                            case DataPacketKind.HandshakeChallenge: {
                                    this.ReceiveHandshakeChallenge(packet);
                                    break;
                                }

                            case DataPacketKind.HandshakeResult: {
                                    this.ReceiveHandshakeResult(packet);
                                    break;
                                }

                            case DataPacketKind.HelloClient: {
                                    this.ReceiveHelloClient();
                                    break;
                                }

                            case DataPacketKind.BadPassword: {
                                    this.ReceiveBadPassword();
                                    break;
                                }

                            case DataPacketKind.ServerFull: {
                                    this.ReceiveServerFull();
                                    break;
                                }

                            case DataPacketKind.Congested: {
                                    this.ReceiveCongested(packet);
                                    break;
                                }

                            case DataPacketKind.BadGameVersion: {
                                    this.ReceiveBadGameVersion(packet);
                                    break;
                                }

                            case DataPacketKind.ConfigureClient: {
                                    this.ReceiveConfigureClient(packet);
                                    break;
                                }

                            case DataPacketKind.ActivateBundle: {
                                    this.ReceiveActivateBundle(packet);
                                    break;
                                }

                            case DataPacketKind.DescribeBundle: {
                                    this.ReceiveDescribeBundle(packet);
                                    break;
                                }

                            case DataPacketKind.BundleResource: {
                                    this.ReceiveBundleResource(packet);
                                    break;
                                }

                            case DataPacketKind.SetControlledEntity: {
                                    this.ReceiveSetControlledEntity(packet.Blob);
                                    break;
                                }

                            case DataPacketKind.ConsoleResponse: {
                                    ReceiveConsoleResponse(packet.Blob);
                                    break;
                                }

                            case DataPacketKind.StepStart: {
                                    this.ReceiveStepStart(packet);
                                    break;
                                }

                            case DataPacketKind.StepFinish: {
                                    this.ReceiveStepFinish();
                                    break;
                                }

                            case DataPacketKind.CreateEntity: {
                                    this.ReceiveCreateEntity(packet);
                                    weSentPacketToSomeone = true;
                                    break;
                                }

                            case DataPacketKind.EntitySay: {
                                    this.ReceiveEntitySay(packet);
                                    weSentPacketToSomeone = true;
                                    break;
                                }

                            case DataPacketKind.UniverseSettingsUpdate: {
                                    this.ReceiveUniverseSync(packet);
                                    weSentPacketToSomeone = true;
                                    break;
                                }

                            case DataPacketKind.DeleteEntity: {
                                    this.ReceiveDeleteEntity(packet);
                                    weSentPacketToSomeone = true;
                                    break;
                                }

                            case DataPacketKind.UpdateEntity: {
                                    this.ReceiveUpdateEntity(packet);
                                    weSentPacketToSomeone = true;
                                    break;
                                }

                            case DataPacketKind.ChunkData: {
                                    this.ReceiveChunkData(packet);
                                    break;
                                }

                            case DataPacketKind.ChunkDenied: {
                                    this.ReceiveChunkDenied(packet);
                                    break;
                                }

                            case DataPacketKind.UpdateTile: {
                                    this.ReceiveTileUpdate(packet);
                                    weSentPacketToSomeone = true;
                                    break;
                                }

                            case DataPacketKind.DropChunks: {
                                    this.ReceiveDropChunks(packet);
                                    weSentPacketToSomeone = true;
                                    break;
                                }

                            case DataPacketKind.LodChunk: {
                                    this.ReceiveLodChunk(packet);
                                    break;
                                }

                            case DataPacketKind.DebugGraphics: {
                                    ReceiveDebugGraphics(packet);
                                    break;
                                }

                            case DataPacketKind.InterruptionUpdate: {
                                    this.ReceiveInterruptionUpdate(packet);
                                    weSentPacketToSomeone = true;
                                    break;
                                }

                            case DataPacketKind.WeatherUpdate: {
                                    this.ReceiveWeatherUpdate(packet);
                                    weSentPacketToSomeone = true;
                                    break;
                                }

                            case DataPacketKind.FishingCommand:{
                                    this.ReceiveFishingCommand(packet);
                                    weSentPacketToSomeone = true;
                                    break;
                                }

                            case DataPacketKind.PlayerListUpdate:{
                                    this.ReceivePlayerListUpdate(packet);
                                    break;
                                }

                            case DataPacketKind.MailPlayerListUpdate: {
                                    this.ReceiveMailPlayerListUpdate(packet);
                                    break;
                                }

                            case DataPacketKind.UnlockDatabaseStart: {
                                    ClientContext.UnlockDatabase.RecieveShippingUnlockPacket(packet);
                                    break;
                                }

                            case DataPacketKind.UnlockDatabaseUpdate: {
                                    ClientContext.UnlockDatabase.RecieveShippingUnlockUpdatePacket(packet);
                                    break;
                                }

                            case DataPacketKind.CalendarUpdate:
                            {
                                ReceiveCalendarUpdate(packet);
                                break;
                            }
                            case DataPacketKind.Disconnect: {
                                    // The server's error text is shown either as a translation key
                                    // or as plain text, depending on its translate flag.
                                    if(packet.Blob.GetBool("translate", false)) {
                                        this._connection.Fail(new TranslateException(packet.Blob.GetString("error"), null));
                                    } else {
                                        this._connection.Fail(new Exception(packet.Blob.GetString("error")));
                                    }
                                    break;
                                }
                        }

                        // Only packets that no handler kept are returned to the pool here.
                        if(!weSentPacketToSomeone) packet.Recycle();

                    }
                    catch(Exception e) {
                        Logger.LogException(e);
                        this._connection.Fail(e);
                    }
                }

                // Adds the real time since the previous call, in seconds. For example, a timestamp
                // difference of 166667 with a Stopwatch.Frequency of 10000000 adds about 0.0167.
                var time = Stopwatch.GetTimestamp();
                var duration = time - this._lastDuration;
                this._lastDuration = time;

                this._secondCount += (float)duration / Stopwatch.Frequency;
            }

            // Called once per ProcessPackets, after all clock echoes of this batch have been
            // passed to the clock.
            this._clock.FlushServerTimestamp();
        }

        /// <summary>
        /// Interruption, weather and fishing packets are not applied here; they go into the
        /// universe history, which then owns the packet.
        /// </summary>
        private void ReceiveInterruptionUpdate(DataPacket packet) {
            this._universeManager.AddHistory(packet);
        }

        private void ReceiveWeatherUpdate(DataPacket packet) {
            this._universeManager.AddHistory(packet);
        }

        private void ReceiveFishingCommand(DataPacket packet) {
            this._universeManager.AddHistory(packet);
        }

        /// <summary>
        /// Player list packets update the overlay directly and are recycled by ProcessPackets
        /// afterwards.
        /// </summary>
        private void ReceivePlayerListUpdate(DataPacket packet){
            ClientContext.OverlayController.PlayerList.UpdatePlayers(packet);
        }

        private void ReceiveMailPlayerListUpdate(DataPacket packet){
            ClientContext.OverlayController.MailCounterController.UpdatePlayers(packet);
        }

        private void ReceiveCalendarUpdate(DataPacket packet)
        {
            ClientContext.OverlayController.CalendarController.UpdateCalendar(packet.Blob);
        }


        private static void ReceiveDebugGraphics(DataPacket packet) {
            DebugGraphicsRenderer.Handle(packet);
        }

        private void ReceiveUniverseSync(DataPacket packet) {
            this._universeManager.AddHistory(packet);
        }

        /// <summary>
        /// The LOD client receives the connection as well as the packet so it can send follow-up
        /// traffic while handling it.
        /// </summary>
        private void ReceiveLodChunk(DataPacket packet) {
            using(new TraceScope(TraceKeys.ClientMainLoop_ProcessPackets_ReceiveLodChunk)) {
                this._lodClient.Receive(packet, this._connection);
            }
        }

        private static void ReceiveConsoleResponse(Blob blob) {
            ClientContext.OverlayController.Chat.ReceiveConsoleResponse(blob);
        }

        /// <summary>
        /// Second handshake step: valid only in Handshaking. The challenge data is copied out of
        /// the packet before the packet is recycled, and the client's answer is sent as
        /// HandshakeResponse.
        /// </summary>
        private void ReceiveHandshakeChallenge(DataPacket packet) {
            if(this._mode != ClientMode.Handshaking) {
                throw new Exception();
            }

            this._connection.Write(Allocator.DataPacketAllocator.Allocate().Initialize
                (DataPacketKind.HandshakeResponse, this._clientAuth.Handshake3(packet.CopyData()), false));
            this._mode = ClientMode.HandshakingPhase2;
        }

        /// <summary>
        /// Final handshake step. On success the mode becomes Pending and HelloServer is sent with
        /// the active bundle hash, a BCrypt hash of the configured server password and the content
        /// version; on failure the server's error is thrown and ProcessPackets fails the connection
        /// with it.
        /// </summary>
        private void ReceiveHandshakeResult(DataPacket packet) {
            if(this._mode != ClientMode.HandshakingPhase2) {
                throw new Exception();
            }

            if(packet.Blob.GetBool("success")) {
                this._mode = ClientMode.Pending;
                this._loadingScreenLogic.Authenticated();

                var blob = BlobAllocator.Blob(true);

                blob.SetString("bundle", GameContext.AssetBundleManager.ActiveBundleHash());

                var passwordHash = BCrypt.HashPassword
                (Constants.ServerPassword, Constants.ServerPasswordSalt);

                blob.SetString("password", passwordHash);

                // An empty content version is rejected before HelloServer is sent, so the server
                // never receives a blank gameVersion from this path.
                if(Properties.ContentRootVersion.IsNullOrEmpty())
                    throw new Exception(ClientContext.LanguageDatabase.GetTranslationString("error.invalidClientVersion"));
                blob.SetString("gameVersion", Properties.ContentRootVersion);

                this._connection.Write(Allocator.DataPacketAllocator.Allocate().Initialize
                    (DataPacketKind.HelloServer, blob, (Blob)null, true));
                // Longer timeouts are requested once the server has accepted the handshake, before
                // any bundle downloads begin.
                _connection.RequestLongTimeouts();

                Blob.Deallocate(ref blob);
            } else {
                if(packet.Blob.GetBool("translate", false)) {
                    throw new TranslateException(packet.Blob.GetString("error"), null);
                } else {
                    throw new Exception(packet.Blob.GetString("error"));
                }
            }
        }

        /// <summary>
        /// Chunk data and denials go to the world manager at once, outside the step history, and
        /// the packet is recycled after the call.
        /// </summary>
        private void ReceiveChunkData(DataPacket packet) {
            using(new TraceScope(TraceKeys.ClientMainLoop_ReceiveChunkData)) {
                this._worldManager.ReceiveChunkData(packet);
            }
        }

        private void ReceiveChunkDenied(DataPacket packet) {
            using(new TraceScope(TraceKeys.ClientMainLoop_ReceiveChunkDenied)) {
                this._worldManager.ReceiveChunkDenied(packet);
            }
        }

        private void ReceiveTileUpdate(DataPacket packet) {
            this._universeManager.AddHistory(packet);
        }

        private void ReceiveDropChunks(DataPacket packet) {
            this._universeManager.AddHistory(packet);
        }

        private void ReceiveDeleteEntity(DataPacket packet) {
            this._universeManager.AddHistory(packet);
        }

        private void ReceiveCreateEntity(DataPacket packet) {
            this._universeManager.AddHistory(packet);
        }

        /// <summary>
        /// A say packet is shown in chat right away and also recorded in history, which keeps the
        /// packet, so ProcessPackets does not recycle it.
        /// </summary>
        private void ReceiveEntitySay(DataPacket packet) {
            ClientContext.OverlayController.Chat.ReceiveEntitySay(packet.Blob, false);
            this._universeManager.AddHistory(packet);
        }

        private void ReceiveUpdateEntity(DataPacket packet) {
            this._universeManager.AddHistory(packet);
        }

        /// <summary>
        /// Sends the avatar's changes only when Connected, when this client controls an entity and
        /// when the controller reports changes; otherwise the step produces no traffic.
        /// </summary>
        private void SendAvatarPackets() {
            if(this._mode != ClientMode.Connected) {
                return;
            }

            if (!this._controller.IsInControl()) {
                return;
            }

            if(this._avatarController.HasChanges()) {
                var packet = Allocator.DataPacketAllocator.Allocate().Initialize
                    (DataPacketKind.AvatarUpdate, (System.IO.MemoryStream)null, this._avatarController.BuildChangesStream(), true);
                this._connection.Write(packet);
            }
        }

        /// <summary>
        /// World requests are sent only after the session reaches Connected, so no chunk requests
        /// go out during the handshake or bundle download.
        /// </summary>
        private void SendClientWorldPackets(Timestep step) {
            if(this._mode != ClientMode.Connected) {
                return;
            }

            this._worldManager.SendRequestPackets(step, this._connection);
        }

        private void SendConsolePackets(Timestep timestep) {
            if(this._mode != ClientMode.Connected) {
                return;
            }

            ClientContext.OverlayController.Chat.SendCommandPackets(timestep, this._connection);
        }

        /// <summary>
        /// The id arrives as a long and is cast to EntityId; it is applied in any mode.
        /// </summary>
        private void ReceiveSetControlledEntity(Blob blob) {
            this._controller.SetControlledEntityId((EntityId)blob.GetLong("id"));
        }

        /// <summary>
        /// Join rejections are valid only in Pending. Each fails the connection with a
        /// JoinException, which PollMode does not log, and resets the loading screen.
        /// </summary>
        private void ReceiveBadPassword() {
            if(this._mode != ClientMode.Pending) {
                throw new Exception();
            }

            this._connection.Fail(new JoinException(ClientContext.LanguageDatabase.GetTranslationString("error.badPassword")));
            ClientContext.OverlayController.LoadingScreen.Reset();
        }

        private void ReceiveServerFull() {
            if(this._mode != ClientMode.Pending) {
                throw new Exception();
            }

            this._connection.Fail(new JoinException(ClientContext.LanguageDatabase.GetTranslationString("error.serverFull")));
            ClientContext.OverlayController.LoadingScreen.Reset();
        }

        /// <summary>
        /// Server congestion notices are acted on only when Connected. They call the overlay
        /// directly without changing _isPingWarningShowing, so ManagePingWarning's next refresh can
        /// send the other state.
        /// </summary>
        private void ReceiveCongested(DataPacket packet) {
            if (this._mode != ClientMode.Connected) {
                return;
            }
            var toggle = packet.Blob.GetBool("congested");
            var web = ClientContext.WebOverlayRenderer;
            if(toggle) web.Call("showPingWarning", null, null, null, null, null, null);
            else web.Call("hidePingWarning", null, null, null, null, null, null);
        }

        private void ReceiveBadGameVersion(DataPacket packet) {
            if(this._mode != ClientMode.Pending) {
                throw new Exception();
            }

            // The message adds both versions, using "null" when the server version is missing and
            // the local content version when the client version is missing.
            this._connection.Fail(new JoinException(ClientContext.LanguageDatabase.GetTranslationString("error.badVersion") + "\nServer Version: " + packet.Blob.GetString("serverGameVersion", "null") + "\nClient Version: " + packet.Blob.GetString("clientGameVersion", Properties.ContentRootVersion)));
            ClientContext.OverlayController.LoadingScreen.Reset();
        }

        /// <summary>
        /// Completes the join: moves Pending to Connected, ends the bundle part of the loading
        /// screen and sends the player's local view and gameplay preferences to the server.
        /// </summary>
        private void ReceiveHelloClient() {
            if(this._mode != ClientMode.Pending) {
                throw new Exception();
            }

            this._mode = ClientMode.Connected;
            this._loadingScreenLogic.BundlesDone();
            ClientContext.PlayerFacade.SendShoulderFactorToServer();
            ClientContext.PlayerFacade.SendShoulderHeightToServer();
            ClientContext.PlayerFacade.SendShoulderOffsetToServer();
            ClientContext.PlayerFacade.SendFieldOfViewToServer();
            ClientContext.PlayerFacade.SendNPCsDontStareCommand();
            ClientContext.PlayerFacade.SendAutoPickupItemsToServer();
            ClientContext.PlayerFacade.SendShowingWrongToolNotifs();
            ClientContext.OverlayController.ActiveAchievement.ResetToInitial();
            // The license command is sent only when the flag file exists in the local content
            // directory.
            if (PathFacade.FileExists(GameContext.ContentLoader.LocalContentDirectory + "licenseFlag.txt")) {
                ClientContext.PlayerFacade.SendPlayerIsLicenseOwnerCommand();
            }
        }

        /// <summary>
        /// Replaces Config with the server's LZ4-compressed configuration. The declared size must
        /// be between 0 and int.MaxValue, since it sizes the destination stream, and the stream is
        /// rewound before reading.
        /// </summary>
        private void ReceiveConfigureClient(DataPacket packet) {
            var size = packet.Blob.GetLong("size");
            if(size < 0 || size > int.MaxValue) {
                throw new Exception("Configuration size " + size + " is not valid.");
            }
            var stream = Allocator.MemoryStreamAllocator.Allocate((int)size);
            LZ4ToMemoryDecompressStream.Decompress(packet.DataStream, stream);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            this.Config = BlobAllocator.Blob(false);
            this.Config.Read(stream);
            Allocator.MemoryStreamAllocator.Release(ref stream);

            // Setting the flag before Configure lets later bundle activations call Configure again
            // with this config.
            this._configured = true;
            this.Configure();
        }


        private void ReceiveActivateBundle(DataPacket packet) {
            using(new TraceScope(TraceKeys.ClientMainLoop_ReceiveActivateBundle)) {
                var bundle = packet.Blob.GetString("bundle");
                this.AttemptActivateBundle(bundle);
            }
        }

        /// <summary>
        /// Switches to the given bundle if it can be activated from local data; otherwise asks the
        /// server to describe it. On success assets are reloaded, input is rebound, content is
        /// loaded again, the world is reconfigured and the server is told with BundleActivated.
        /// </summary>
        private void AttemptActivateBundle(string bundle) {
            var oldBundle = GameContext.AssetBundleManager.ActiveBundleHash();
            if(GameContext.AssetBundleManager.AttemptActiveBundle(bundle)) {
                Logger.WriteLine("Activating asset bundle: " + bundle);
                try {
                    ClientContext.Reload();
                    ClientContext.InputSource.Bind(this._context.Handle());
                    LoadContent(this._context);
                } catch (Exception e) {
                    Logger.LogException("Failed to load assets", e);
                    this._connection.Fail(e);

                    try {
                        GameContext.AssetBundleManager.AttemptActiveBundle(oldBundle);
                        ClientContext.Reload();
                        ClientContext.InputSource.Bind(this._context.Handle());
                        LoadContent(this._context);
                    } catch(Exception e2) {
                        Logger.LogException("Exception trying to reset to old state.", e2);
                    }
                    return;
                }

                if(ClientContext.ChunkRenderer == null)
                    ClientContext.StartChunkRenderer();

                // Entity painters are unloaded so they are rebuilt from the newly loaded assets.
                this._universeManager.UnloadEntityPainters();

                if(this._configured) {
                    this.Configure();
                }

                // Tile data follows the current season only when the universe facade exists;
                // otherwise this step is skipped.
                if(this._universeManager.Facade() != null)
                    GameContext.TileDatabase.UpdateBasedOnSeasons(this._universeManager.Facade().DayNightCycle().GetSeason());

                this._connection.Write(Allocator.DataPacketAllocator.Allocate().Initialize
                    (DataPacketKind.BundleActivated));

                // While still Pending, HelloServer is sent again with the new active bundle hash
                // so the server can continue the join.
                if(this._mode == ClientMode.Pending) {
                    var blob = BlobAllocator.Blob(true);

                    blob.SetString("bundle", GameContext.AssetBundleManager.ActiveBundleHash());

                    var passwordHash = BCrypt.HashPassword
                        (Constants.ServerPassword, Constants.ServerPasswordSalt);

                    blob.SetString("password", passwordHash);
                    blob.SetString("gameVersion", Properties.ContentRootVersion);
                    this._connection.Write(Allocator.DataPacketAllocator.Allocate().Initialize
                        (DataPacketKind.HelloServer, blob, (Blob)null, true));

                    Blob.Deallocate(ref blob);
                }
            } else {
                var blob = BlobAllocator.Blob(true);
                blob.SetString("bundle", bundle);

                this._connection.Write(Allocator.DataPacketAllocator.Allocate().Initialize
                    (DataPacketKind.RequestBundle, blob, (Blob)null, true));
                Blob.Deallocate(ref blob);
            }
        }

        /// <summary>
        /// Queues the day and night tracks and the day and night music of every weather; weathers
        /// without a track are skipped, and each track name is used both as key and as source.
        /// </summary>
        public void InitializeSound() {
            ClientContext.SoundManager.AddMusicToQueue("dornenor.music.Day", "dornenor.music.Day");
            ClientContext.SoundManager.AddMusicToQueue("dornenor.music.Night", "dornenor.music.Night");
            foreach (WeatherSpecification weather in GameContext.WeatherDatabase.GetAllWeathers()) {
                if (!weather.DayMusic.IsNullOrEmpty()) ClientContext.SoundManager.AddMusicToQueue(weather.DayMusic, weather.DayMusic);
                if (!weather.NightMusic.IsNullOrEmpty()) ClientContext.SoundManager.AddMusicToQueue(weather.NightMusic, weather.NightMusic);
            }
        }

        /// <summary>
        /// Checks the bundle description's CRC64 both before and after LZ4 decompression, and
        /// throws on either mismatch, which fails the connection. It then registers the bundle,
        /// queues its missing resource hashes and starts requesting them.
        /// </summary>
        private void ReceiveDescribeBundle(DataPacket packet) {
            var bundle = packet.Blob.GetString("bundle");
            var blob = BlobAllocator.Blob(false);
            var memoryStream = Allocator.MemoryStreamAllocator.Allocate(8388608);
            ulong compressedCrc64 = Crc64.Compute(packet.DataStream, 0);
            ulong expectedCompressedCrc = Convert.ToUInt64(packet.Blob.GetString("compressedcrc"));
            if (compressedCrc64 != expectedCompressedCrc) throw new Exception("Compressed bundle failed CRC");
            LZ4ToMemoryDecompressStream.Decompress(packet.DataStream, memoryStream);
            memoryStream.Seek(0L, System.IO.SeekOrigin.Begin);
            ulong uncompressedCrc64 = Crc64.Compute(memoryStream, 0);
            ulong expectedUncompressedCrc = Convert.ToUInt64(packet.Blob.GetString("datastreamcrc"));
            if (uncompressedCrc64 != expectedUncompressedCrc) {
                Logger.WriteLine("ReceiveDescribeBundle Compressed stream length: " + packet.DataStream.Length + ", Crc64: " + compressedCrc64);
                Logger.WriteLine("Uncompressed stream length: " + memoryStream.Length + ", Crc64: " + uncompressedCrc64);
                throw new Exception("Uncompressed bundle failed CRC");
            }
            blob.Read(memoryStream);
            blob.InternalizeStrings();
            GameContext.AssetBundleManager.RegisterBundle(blob);
            Blob.Deallocate(ref blob);
            Allocator.MemoryStreamAllocator.Release(ref memoryStream);
            ClientContext.OverlayController.LoadingScreen.ResetBundleCount();
            // The loading screen count is the queued hashes plus those already requested, so it
            // falls by one as each resource arrives.
            this._missingResourceHashes.EnqueueRange(GameContext.AssetBundleManager.MissingResourceHashes(bundle));
            ClientContext.OverlayController.LoadingScreen.UpdateBundles
                (this._missingResourceHashes.Count + this._missingResourceHashPendingCount);
            this._storeBundleConfigStopwatch.Restart();
            this.SendNextAssetBundleResourceRequestSequence(bundle);
        }

        /// <summary>
        /// Keeps at most ConcurrentResourceRequests outstanding. With a limit of 4 and 10 missing
        /// hashes, 4 requests go out at once, and each received resource frees a slot for the next;
        /// when both counts reach zero the config is stored and the bundle activation is tried
        /// again.
        /// </summary>
        private void SendNextAssetBundleResourceRequestSequence(string bundle) {
            while(this._missingResourceHashPendingCount < Constants.ConcurrentResourceRequests &&
                this._missingResourceHashes.Count > 0) {

                var nextHashToFetch = this._missingResourceHashes.Dequeue();

                var request = BlobAllocator.Blob(true);
                request.SetString("hash", nextHashToFetch);
                request.SetString("bundle", bundle);

                this._connection.Write(Allocator.DataPacketAllocator.Allocate().Initialize
                    (DataPacketKind.RequestResource, request, (Blob)null, true));

                Blob.Deallocate(ref request);
                this._missingResourceHashPendingCount++;
            }

            // If a description lists no missing resources, this is reached directly from
            // ReceiveDescribeBundle and activation is retried at once.
            if(this._missingResourceHashPendingCount == 0 && this._missingResourceHashes.Count == 0) {
                GameContext.AssetBundleManager.StoreBundlesConfig();
                this._storeBundleConfigStopwatch.Restart();
                this.AttemptActivateBundle(bundle);
            }
        }

        /// <summary>
        /// Handles one requested resource: it frees a request slot, checks the declared size,
        /// decompresses into a stream of that size, registers the data with the bundle manager and
        /// requests more.
        /// </summary>
        private void ReceiveBundleResource(DataPacket packet) {
            using(new TraceScope(TraceKeys.ClientMainLoop_ReceiveBundleResource)) {
                if(GameContext.AssetBundleManager == null)
                    throw new NullReferenceException("GameContext.AssetBundleManager");
                if(ClientContext.OverlayController == null)
                    throw new NullReferenceException("ClientContext.OverlayController");

                this._missingResourceHashPendingCount--;

                var bundle = packet.Blob.GetString("bundle");
                var hash = packet.Blob.GetString("hash");
                Logger.WriteLine("Received new bundle resource: " + bundle + ":" + hash);
                long size = packet.Blob.GetLong("size");
                // Size must fit an int because it sizes the pooled stream; a zero-length resource
                // skips decompression and registers an empty stream.
                if(size < 0) {
                    throw new Exception("Resource of negative size is not valid.");
                }
                if(size > int.MaxValue) {
                    throw new Exception("Resource size " + size + " is not valid.");
                }
                int length = (int)size;
                var data = Allocator.MemoryStreamAllocator.Allocate(length);
                if(length > 0) {
                    LZ4ToMemoryDecompressStream.Decompress(packet.DataStream, data);
                }

                GameContext.AssetBundleManager.RegisterResource(bundle, hash, data);

                Allocator.MemoryStreamAllocator.Release(ref data);

                // While many resources arrive, the bundle config is stored at most once per
                // SecondsPerStoreBundleConfig rather than after every resource.
                if(this._storeBundleConfigStopwatch.Elapsed.TotalSeconds > Constants.SecondsPerStoreBundleConfig) {
                    GameContext.AssetBundleManager.StoreBundlesConfig();
                    this._storeBundleConfigStopwatch.Restart();
                }

                this.SendNextAssetBundleResourceRequestSequence(bundle);
                if(ClientContext.OverlayController == null)
                    throw new NullReferenceException("ClientContext.OverlayController");
                if(ClientContext.OverlayController.LoadingScreen == null)
                    throw new NullReferenceException("ClientContext.OverlayController.LoadingScreen");

                ClientContext.OverlayController.LoadingScreen.UpdateBundles
                (this._missingResourceHashes.Count + this._missingResourceHashPendingCount);
            }
        }

        /// <summary>
        /// Applies the current Config: tile mapping, then world settings, then loading screen
        /// settings. It runs after ConfigureClient and after each bundle activation once
        /// configured.
        /// </summary>
        private void Configure() {
            GameContext.TileDatabase.ApplyTileMappingConfig(this.Config.GetBlob("tileMapping"));

            var world = this.Config.GetBlob("world");
            this._worldManager.Configure(world);
            this._loadingScreenLogic.Configure(this.Config.FetchBlob("loadingScreen"));
        }

        /// <summary>
        /// Answers a server clock tick with ClockBounce, carrying the server's timestep back as
        /// initialClock together with the local clock, so the server can compute the round trip.
        /// </summary>
        private void ReceiveClockTick(DataPacket packet) {
            var blob = BlobAllocator.Blob(true);
            blob.SetTimestep("initialClock", packet.Blob.GetTimestep("timestep"));
            blob.SetTimestep("timestep", this.ClockNow());
            this._connection.Write(Allocator.DataPacketAllocator.Allocate().Initialize
                (DataPacketKind.ClockBounce, blob, (Blob)null, true));
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// Feeds the echo's three timestamps to the clock and takes the ping as the echo timestep
        /// minus the initial clock, divided by 1000; 1250000 and 1000000 give 250.
        /// </summary>
        private void ReceiveClockEcho(DataPacket packet) {
            var echoTimestamp = packet.Blob.GetTimestep("timestep");
            var timestamp = packet.Blob.GetTimestep("bounceClock");
            var initialClock = packet.Blob.GetTimestep("initialClock");
            this._clock.ServerTimeStamp(echoTimestamp, initialClock, timestamp);

            double curPing = (echoTimestamp - initialClock) / 1000.0;
            this.DeterminePingWarning(curPing);
        }

        /// <summary>
        /// Ping above MaxPingBeforeWarning only sets a flag; showing or hiding the warning is left
        /// to ManagePingWarning.
        /// </summary>
        private void DeterminePingWarning(double curPing) {
            this._showPingWarning = curPing > Constants.MaxPingBeforeWarning;
            this.Ping = curPing;
        }

        /// <summary>
        /// Shows or hides the lag warning with hysteresis. It shows only after being hidden for
        /// LagNotifHideAtLeastFor, hides only after being shown for LagNotifShowAtLeastFor, and
        /// resends the current state every LagNotifRefreshInterval; private servers and sessions
        /// not yet Connected never warn.
        /// </summary>
        private void ManagePingWarning() {
            var web = ClientContext.WebOverlayRenderer;
            var shouldShowWarning = (this._showPingWarning || this._showNoPacketsWarning) && !ClientContext.LocalServerManager.CheckPrivateServer() && this._mode == ClientMode.Connected;
            if (shouldShowWarning && !this._isPingWarningShowing && this._lagNotifTimer.ElapsedMilliseconds > Constants.LagNotifHideAtLeastFor) {
                web.Call("showPingWarning", null, null, null, null, null, null);
                this._lagNotifTimer.Restart();
                this._isPingWarningShowing = true;
                this._hasBeenPingWarned = true;
            }

            if (!shouldShowWarning && this._isPingWarningShowing && this._lagNotifTimer.ElapsedMilliseconds > Constants.LagNotifShowAtLeastFor) {
                web.Call("hidePingWarning", null, null, null, null, null, null);
                this._lagNotifTimer.Restart();
                this._isPingWarningShowing = false;
            }

            if(shouldShowWarning == this._isPingWarningShowing && this._lagNotifRefreshTimer.ElapsedMilliseconds > Constants.LagNotifRefreshInterval) {
                this._lagNotifRefreshTimer.Restart();
                if (this._isPingWarningShowing) web.Call("showPingWarning", null, null, null, null, null, null);
                else web.Call("hidePingWarning", null, null, null, null, null, null);
            }

            // Checked every frame, so once the warning has stayed up longer than
            // BadConnectionPrompt seconds the prompt's Show is called on each update until the
            // warning is hidden.
            if(this._isPingWarningShowing && this._lagNotifTimer.Elapsed.TotalSeconds > Constants.BadConnectionPrompt) {
                ClientContext.OverlayController.NetIssuesPromptController.Show();
            }
        }

        /// <summary>
        /// Step markers are ignored before Connected, so queued batches received during the join
        /// are not opened or closed in the universe.
        /// </summary>
        private void ReceiveStepStart(DataPacket packet) {
            if(this._mode == ClientMode.Connected)
                this._universeManager.StepStart(packet.Blob.GetTimestep("timestep"));
        }

        private void ReceiveStepFinish() {
            if(this._mode == ClientMode.Connected)
                this._universeManager.StepFinish();
        }

        public Timestep ClockNow() {
            return this._clock.Now();
        }

        public bool AvatarAvailable() {
            return this._universeManager.AvatarAvailable();
        }

        public bool AvatarIsNewToWorld() {
            return this._universeManager.AvatarIsNewToWorld();
        }

        public bool AvatarHasSeenCharGen() {
            return this._universeManager.AvatarHasSeenCharGen();
        }

        public Entity Avatar() {
            return this._universeManager.Avatar();
        }
    }
}
