/*
 * Runs the start menu as a game mode: an HTML page on a browser render surface calls named
 * callbacks, and this class turns them into world listing, world creation, rename and delete,
 * server address entry, options editing and key rebinding, answering by calling page functions
 * with JSON built in Blobs. Initialize may queue a full resource reload on a worker, and
 * LoadContent wires the callbacks and loads the page. Update pumps the surface each frame, polls
 * the worker, starts music, captures rebinding input and resends options when they change.
 * ReadyToChangeMode turns a pending switch request into a stepped continuation that starts or
 * joins a server, and PollMode hands back the resulting ClientMainLoop or ErrorScreen. Flags such
 * as _requestSwitch, _singlePlayer, _playWithFriends and _optionsInitialized carry state between
 * the page callbacks and these per-frame methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Auth;
using Dornenor.Browser;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Draw;
using Dornenor.Input;
using Dornenor.Logic;
using Dornenor.Platform;
using Dornenor.Rendering;
using Dornenor.Server;
using Dornenor.Sound;
using Dornenor.DornenorNet;

namespace Dornenor.Modes {
    /// <summary>
    /// Implements IGameMode, so the host calls Initialize, then LoadContent, then Update,
    /// ReadyToChangeMode, PollMode and Draw each frame; Dispose releases the surface, the worker
    /// and the options snapshot.
    /// </summary>
    public sealed class StartMenu : IGameMode, IDisposable {
        /// <summary>
        /// Created in LoadContent and set to null in Dispose; Update, Draw and every page callback
        /// use it without a null check, so they depend on LoadContent having run first.
        /// </summary>
        private BrowserRenderSurface _surface;

        /// <summary>
        /// Set by the join and start callbacks and consumed by ReadyToChangeMode, which acts on it
        /// only once loading has finished and no connection continuation is running.
        /// </summary>
        private bool _requestSwitch;
        private bool _exit;

        /// <summary>
        /// Snapshot of all options taken each time the options panel opens; CancelOptionChanges
        /// reapplies it to undo edits made while the panel was open.
        /// </summary>
        private Blob _optionsBackup;
        /// <summary>
        /// Last full options snapshot that the five-second check in Update compares against; this
        /// class owns it and deallocates it when it is replaced or in Dispose.
        /// </summary>
        private Blob _currentOptions;
        private bool _optionsVisible;
        /// <summary>
        /// While false, the next InnerSendOptions includes key bindings even when asked to skip
        /// them; handlers reset it after any change to the bindings.
        /// </summary>
        private bool _optionsInitialized;
        private DeviceContext _context;

        /// <summary>
        /// Background resource reload started by Initialize; while it is non-null,
        /// ReadyToChangeMode reports not ready and no server switch starts.
        /// </summary>
        private Future<int> _loadingWorker;
        private WorldDefinition _chosenWorld;
        private bool _singlePlayer;
        /// <summary>
        /// Coroutine that starts or joins a server; ReadyToChangeMode steps it once per call until
        /// it reports completion.
        /// </summary>
        private Continuation<DeviceContext> _connectContinuation;
        /// <summary>
        /// Mode returned by PollMode; it stays null until a connect coroutine or the lock-file
        /// check in CallbackStartSingleplayer assigns a ClientMainLoop or ErrorScreen.
        /// </summary>
        private IGameMode _newMode;
        private bool _loaded;
        private bool _textBoxFocused;
        private bool _musicLoaded;
        /// <summary>
        /// Frame counter for the controller status push in Update; it runs from 0 to 25, so the
        /// page is updated once every 26 calls.
        /// </summary>
        private int _updateControllerCount;

        private bool _needsToInitialize;

        /// <summary>
        /// Passing true makes Initialize run the full resource reload on a worker; passing false
        /// only stops the local private server.
        /// </summary>
        public StartMenu(bool needsToInitialize) {
            _needsToInitialize = needsToInitialize;
        }

        public void Initialize() {
            // Initialize may run only once per instance; a second call throws.
            if (_initialized) {
                throw new Exception("Already initialized.");
            }
            // Clears ambience, overlay notifications and requests the rainbow peripheral effect
            // before the menu appears, whichever branch follows.
            ClientContext.SoundManager.AmbienceController.RemoveAllAmbienceFromPlaylist();
            ClientContext.OverlayController.Notifications.ClearAllOverlayNotifications();
            ClientContext.PeripheralsManager.RequestRainbow();
            // The flag is cleared before the worker is queued, so the reload is requested at most
            // once for this instance.
            if (_needsToInitialize) {
                _needsToInitialize = false;
                // The reload runs off the main thread; the returned 0 is never read in this class,
                // and only the worker's completion matters to Update and ReadyToChangeMode.
                _loadingWorker = GameContext.Worker.Execute(() => {
                    // The steps run in order: allocator mode, resource initialization, allocator
                    // and cache cleanup, a forced full garbage collection, and finally stopping
                    // the private server.
                    Allocator.SetMode(true);
                    GameContext.ResourceInitializations(false, true, false);
                    ClientContext.ResourceIntializations();
                    BlobAllocator.Cleanup(true);
                    Allocator.Cleanup(true);
                    GameContext.Resources.ClearCache();
                    GameContext.SystemStatus.ForcedFullGarbageCollection(true);
                    ClientContext.LocalServerManager.StopPrivateServer();
                    return 0;
                });
            } else {
                // Without a reload, the private server is still stopped, but here it happens
                // synchronously on the calling thread.
                ClientContext.LocalServerManager.StopPrivateServer();
            }
            _initialized = true;
        }

        /// <summary>
        /// Keeps the device context for fullscreen toggling and bringing the window to front later,
        /// creates the surface and clears any playing music and ambience.
        /// </summary>
        public void LoadContent(DeviceContext context) {
            _context = context;
            _surface = new BrowserRenderSurface(true);
            ClientContext.SoundManager.RemoveAllMusic();
            ClientContext.SoundManager.AmbienceController.RemoveAllAmbienceFromPlaylist();

            // Each page-side name maps to one handler; several names share a handler, such as
            // "credits" and "onShowCredits", or "multiplayer" and "onShowMultiPlayer".
            _surface.RegisterCallback("singleplayer", OnShowSinglePlayer);
            _surface.RegisterCallback("start", CallbackStartSingleplayer);
            _surface.RegisterCallback("checkAndStart", CallbackCheckSingleplayer);
            _surface.RegisterCallback("deleteSingleplayerWorld", CallbackDeleteSingleplayer);
            _surface.RegisterCallback("multiplayer", OnShowMultiPlayer);
            _surface.RegisterCallback("joinServer", CallbackJoinServer);
            _surface.RegisterCallback("joinServerSpecific", CallbackJoinServerSpecific);
            _surface.RegisterCallback("setServerInfo", SetServerInfo);
            _surface.RegisterCallback("options", CallbackOptions);
            _surface.RegisterCallback("credits", OnShowCredits);
            _surface.RegisterCallback("exit", CallbackExit);
            _surface.RegisterCallback("openSocial", CallbackOpenSocial);
            _surface.RegisterCallback("renameWorld", CallbackRenameWorld);

            // Options panel callbacks; most of them do nothing unless OnShowOptions has set
            // _optionsVisible.
            _surface.RegisterCallback("onShowOptions", OnShowOptions);
            _surface.RegisterCallback("onHideOptions", OnHideOptions);
            _surface.RegisterCallback("setOption", ProcessOptionChange);
            _surface.RegisterCallback("optionButtonPress", ProcessOptionButtonPress);
            _surface.RegisterCallback("optionBindingPress", OptionBindingPress);
            _surface.RegisterCallback("optionBindingModalPress", OptionBindingModalPress);
            _surface.RegisterCallback("requestOptions", RequestOptions);
            _surface.RegisterCallback("resetOptions", OnResetOptions);
            _surface.RegisterCallback("cancelOptionChanges", OnCancelOptionChanges);
            _surface.RegisterCallback("updateLanguage", UpdateLanguage);
            _surface.RegisterCallback("getCategoryTranslations", GetCategoryTranslations);

            _surface.RegisterCallback("playWithFriends", OnSelectPlayWithFriends);

            _surface.RegisterCallback("onShowCredits", OnShowCredits);
            _surface.RegisterCallback("onHideCredits", OnHideCredits);

            _surface.RegisterCallback("onShowMultiPlayer", OnShowMultiPlayer);
            _surface.RegisterCallback("onHideMultiPlayer", OnHideMultiPlayer);
            _surface.RegisterCallback("onHideSinglePlayer", OnHideSinglePlayer);

            _surface.RegisterCallback("multiPlayerSetServerIp", SetServerIp);
            _surface.RegisterCallback("multiPlayerSetServerPassword", SetServerPassword);

            _surface.RegisterCallback("setTextBoxFocused", SetTextBoxFocused);
            _surface.RegisterCallback("refreshLoading", RefreshLoading);

            _surface.RegisterCallback("playUISound", PlayUISound);

            // The surface is initialized with the context before the page is loaded into it, and
            // every callback is registered before the page can call any of them.
            _surface.Init(context);
            _surface.Load("startmenu.html");
            context.BringToFront();
            // With no reload pending, the page is told loading is done at once; otherwise
            // ReadyToChangeMode sends doneLoading after Update clears the finished worker.
            if (_loadingWorker == null) {
                _surface.CallFunction("doneLoading");
            }

            // Credentials are looked up relative to the parent directory of the content root, the
            // same base path ConnectToServer uses.
            _auth = new ClientAuth(PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.RootDirectory, "..")));
            _surface.Enable();
        }

        /// <summary>
        /// Sends the full options payload, key bindings included, whether or not the options panel
        /// is visible.
        /// </summary>
        private void RequestOptions(string obj) {
            InnerSendOptions(false);
        }

        /// <summary>
        /// Goes through SendOptions, so nothing is sent while the options panel is hidden.
        /// </summary>
        private void CallbackOptions(string args) {
            SendOptions();
        }

        /// <summary>
        /// Clearing _loaded makes ReadyToChangeMode send doneLoading again once no worker is
        /// pending; clearing _optionsInitialized makes this send include key bindings even though
        /// skipBindings is true.
        /// </summary>
        private void RefreshLoading(string args) {
            if (_loadingWorker == null) {
                _loaded = false;
            }
            _optionsInitialized = false;
            InnerSendOptions(true);
        }

        /// <summary>
        /// The argument is passed unchanged to the sound manager as the sound name.
        /// </summary>
        private void PlayUISound(string args) {
            ClientContext.SoundManager.PlaySound(args);
        }

        /// <summary>
        /// Joins whatever address _serverHostname already holds, as set by SetServerIp,
        /// SetServerInfo or the value loaded from Constants.
        /// </summary>
        private void CallbackJoinServer(string obj) {
            _requestSwitch = true;
            _singlePlayer = false;
        }

        /// <summary>
        /// The argument becomes the hostname as given, without the trimming and normalization
        /// SetServerIp applies.
        /// </summary>
        private void CallbackJoinServerSpecific(string obj) {
            _requestSwitch = true;
            _singlePlayer = false;
            _serverHostname = obj;
        }

        private void SetServerInfo(string obj) {
            _serverHostname = obj;
        }

        /// <summary>
        /// Expects JSON with a "text" field; the value is trimmed and then Unicode-normalized with
        /// the default form C of string.Normalize.
        /// </summary>
        private void SetServerIp(string args) {
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(args);
            _serverHostname = blob.GetString("text").Trim().Normalize();
        }

        /// <summary>
        /// Expects JSON with a "pw" field, trimmed and normalized the same way as the address.
        /// </summary>
        private void SetServerPassword(string args) {
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(args);
            _serverPassword = blob.GetString("pw").Trim().Normalize();
        }

        private static void OnHideMultiPlayer(string obj) {
        }

        private void OnHideSinglePlayer(string obj) {
        }

        /// <summary>
        /// Pushes the stored address, password and platform flags so the multiplayer panel can fill
        /// its fields.
        /// </summary>
        private void OnShowMultiPlayer(string obj) {
            SendServerHostname();
        }

        /// <summary>
        /// Plain single player clears both friend flags before the listing, so a later world start
        /// does not inherit them from an earlier play-with-friends visit.
        /// </summary>
        private void OnShowSinglePlayer(string obj) {
            _playWithFriends = false;
            _useDornenorNet = false;
            OnShowSinglePlayerMenu(obj);
        }

        private bool _playWithFriends;
        private bool _useDornenorNet;

        /// <summary>
        /// Play-with-friends shows the same world list but sets both flags, and ConnectSinglePlayer
        /// passes them to the private server it starts.
        /// </summary>
        private void OnSelectPlayWithFriends(string obj) {
            _useDornenorNet = true;
            _playWithFriends = true;
            OnShowSinglePlayerMenu(obj);
        }

        /// <summary>
        /// Builds the whole world listing from the database on every call and sends it to the page
        /// through listSinglePlayerWorlds.
        /// </summary>
        private void OnShowSinglePlayerMenu(string obj) {
            ClientContext.WorldDatabase.Initialize();

            var listing = BlobAllocator.Blob(true);
            List<WorldDefinition> singleplayerWorlds = ClientContext.WorldDatabase.GetSingleplayerWorlds();
            // The standalone flag is true when the platform layer is unavailable; see
            // IsStandalone.
            listing.SetBool("fullClaimStandalone", IsStandalone());

            listing.SetBool("usedPlayWithFriends", UsedPlayWithFriends());
            listing.SetBool("playWithFriends", _playWithFriends);

            listing.FetchBlob("newWorld").SetString("name", ClientContext.LanguageDatabase.GetTranslationString("singleplayer.newWorld"));
            // Worlds are stored under index keys "0", "1" and so on inside "worlds", and "count"
            // is written separately so the page can walk them in order.
            for (int i = 0; i < singleplayerWorlds.Count; i++) {
                WorldDefinition worldDefinition = singleplayerWorlds[i];
                Blob blob = listing.FetchBlob("worlds").FetchBlob(IntegerStrings.ToString(i));
                blob.SetString("name", worldDefinition.Name);
                blob.SetString("storage", worldDefinition.Storage);
                // Creative mode is written only when it is known; an unset value leaves the key
                // absent rather than false.
                if (worldDefinition.CreativeMode.HasValue) {
                    blob.SetBool("creative", worldDefinition.CreativeMode.Value);
                }
                // A negative day counter is left out of the listing.
                if (worldDefinition.Day >= 0) {
                    blob.SetLong("day", worldDefinition.Day);
                }
                if (worldDefinition.WorldGenVersion != null) {
                    blob.SetString("worldGenVersion", worldDefinition.WorldGenVersion);
                }
                blob.SetBool("playWithFriends", worldDefinition.PlayWithFriends);
                blob.SetBool("dornenorNet", worldDefinition.DornenorNet);
                // Every world starts as legacy and is cleared only when its creation stamp parses
                // with the exact fourteen-digit year-to-second format and falls after
                // Constants.OptionsResetDate; a missing or malformed stamp keeps it legacy.
                blob.SetBool("legacyWorld", true);
                if (!worldDefinition.CreationDate.IsNullOrEmpty()) {
                    DateTime dateTime;
                    if (DateTime.TryParseExact(worldDefinition.CreationDate, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime) && dateTime > Constants.OptionsResetDate ) blob.SetBool("legacyWorld", false);
                }
            }

            listing.SetString("defaultWorldName", ClientContext.WorldDatabase.GetNextDefaultWorldName());
            listing.SetLong("count", singleplayerWorlds.Count);
            listing.SetString("noBaseCancel", ClientContext.LanguageDatabase.GetTranslationString("singleplayer.baseOffCancel"));

            // The platform flag is true only when the platform is available and a platform client
            // other than None is selected.
            listing.SetBool("steam", ClientContext.PlatformManager.Platform.Available && PlatformManager.Client != PlatformManager.PlatformClient.None);
            // The listing is serialized before it is deallocated, so the page receives a string
            // that no longer depends on the Blob.
            _surface.CallFunction("listSinglePlayerWorlds", listing.ToString());
            Blob.Deallocate(ref listing);
        }

        /// <summary>
        /// Sends the current address and password together with the standalone and platform flags
        /// and their translated labels for the multiplayer panel.
        /// </summary>
        public void SendServerHostname() {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("hostname", _serverHostname);
            blob.SetString("password", _serverPassword);
            blob.SetBool("fullClaimStandalone", IsStandalone());
            blob.SetString("standaloneText", ClientContext.LanguageDatabase.GetTranslationString("multiplayerMenu.playWithFriendsStandalone"));
            blob.SetBool("steam", ClientContext.PlatformManager.Platform.Available && PlatformManager.Client != PlatformManager.PlatformClient.None);
            blob.SetString("steamText", ClientContext.LanguageDatabase.GetTranslationString("multiplayerMenu.playWithFriends"));
            _surface.CallFunction("setupServerHostname", blob.ToString());
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// Waits up to 30 seconds for a pending reload before disposing it, so the surface is not
        /// torn down while the worker may still be running.
        /// </summary>
        public void Dispose() {
            if (_loadingWorker != null) {
                _loadingWorker.Wait(30000);
                _loadingWorker.Dispose();
                _loadingWorker = null;
            }

            _optionsVisible = false;
            _optionsInitialized = false;
            if (_surface != null) {
                _surface.Dispose();
                _surface = null;
            }
            // The periodic snapshot is released; _optionsBackup is not deallocated here.
            if (_currentOptions != null) Blob.Deallocate(ref _currentOptions);
        }

        private void SetTextBoxFocused(string args) {
            // bool.Parse accepts only "True" or "False" in any letter case, with surrounding
            // whitespace, and throws on any other text.
            _textBoxFocused = bool.Parse(args);
        }

        public void Update(GameTime gameTime) {
            // IME input is enabled every frame so text boxes on the page can receive composed
            // input.
            ImeModeSupport.SetImeMode(true);
            _gameTime = gameTime;
            _surface.Update();
            // While a key binding is awaited, the page gets no input, so the next press reaches
            // HandleBindingInputChecks instead of the page.
            if (!_awaitingBindingInput) {
                _surface.ProcessInput(_textBoxFocused);
            }

            // Clearing the field once the worker completes is the signal ReadyToChangeMode waits
            // for before sending doneLoading or starting a switch.
            if (_loadingWorker != null) {
                if (_loadingWorker.IsCompleted) {
                    _loadingWorker.Dispose();
                    _loadingWorker = null;
                }
            }

            // Music is queued once, on the first frame after resources report initialised;
            // _musicLoaded keeps it from being queued again.
            if (!_musicLoaded && GameContext.ResourcesInitialised) {
                _musicLoaded = true;
                ClientContext.SoundManager.AddMusicToQueue("dornenor.music.Soundtrack", "dornenor.music.Soundtrack");
                ClientContext.SoundManager.StartPlaylist("dornenor.music.Soundtrack");
            }

            var source = ClientContext.InputSource;
            // Binding capture runs only while the options panel is visible;
            // HandleBindingInputChecks itself returns unless a binding is awaited.
            if (_optionsVisible) HandleBindingInputChecks();
            
            // F11, or Enter while Alt is held, toggles fullscreen on the context kept by
            // LoadContent.
            if (source.IsDebugKeyDownClicked(ScanCode.F11) || (source.IsDebugKeyDownClicked(ScanCode.Enter) && source.IsDebugKeyDownLinger(ScanCode.Alt))) {
                _context.ToggleFullscreen();
            }
            // F6 forces a full garbage collection.
            if (source.IsDebugKeyDownClicked(ScanCode.F6)) GameContext.SystemStatus.ForcedFullGarbageCollection(false);
            if (source.IsDebugKeyDownClicked(ScanCode.F7)) {
            }
            if (source.IsDebugKeyDownClicked(ScanCode.F8)) {
            }

            // When the flag is set, the five-second window restarts from the current frame time.
            if (_optionsUpdated) {
                _lastOptionsUpdate = _gameTime.TotalGameTime;
                _optionsUpdated = false;
            }

            // Every five seconds all options are compared with the stored snapshot; for example
            // with the last check at 6 s, a frame at 12 s passes because 12 > 11, runs the check
            // and moves the mark to 12 s.
            if (_gameTime.TotalGameTime > (_lastOptionsUpdate + TimeSpan.FromSeconds(5))) {
                Blob allOptions = ClientContext.OptionProcessor.GetAllOptions();
                // The fresh options Blob is either kept as the new snapshot or deallocated, so
                // exactly one of them is retained; SendOptions then sends only if the panel is
                // visible.
                if (_currentOptions == null || !_currentOptions.BlobEquals(allOptions)) {
                    if (_currentOptions != null) {
                        Blob.Deallocate(ref _currentOptions);
                    }
                    _currentOptions = allOptions;
                    SendOptions();
                }
                else Blob.Deallocate(ref allOptions);

                _lastOptionsUpdate = _gameTime.TotalGameTime;
            }

            // Every 26th frame the page receives "True" or "False", as bool.ToString writes them,
            // telling it whether a gamepad is connected but not currently the active input.
            if (_updateControllerCount == 25) {
                _surface.CallFunction("updateControllerStatus", (source.IsGamePadConnected() && !source.IsGamePadActive()).ToString());
                _updateControllerCount = 0;
            } else {
                _updateControllerCount++;
            }
        }

        /// <summary>
        /// Reports true only when no reload and no connection coroutine is pending; the caller then
        /// reads PollMode, which may still return null.
        /// </summary>
        public bool ReadyToChangeMode(DeviceContext context) {
            // doneLoading is sent once per _loaded reset, on the first call after the reload
            // worker is gone.
            if (_loadingWorker == null && !_loaded) {
                _loaded = true;
                _surface.CallFunction("doneLoading");
            }

            // A switch request waits until loading has finished and no earlier coroutine is still
            // running, and the flag is cleared so one request starts one coroutine.
            if (_requestSwitch && _loadingWorker == null && _connectContinuation == null) {
                _requestSwitch = false;

                if (_singlePlayer) {
                    _connectContinuation = new Continuation<DeviceContext>(ConnectSinglePlayer);
                } else {
                    _connectContinuation = new Continuation<DeviceContext>(ConnectMultiPlayer);
                }
            }

            if (_connectContinuation != null) {
                // Step returns false when the coroutine has finished, whether it succeeded or set
                // an ErrorScreen; the field is then cleared so the method can report ready.
                if (!_connectContinuation.Step(context)) _connectContinuation = null;
            }

            return _loadingWorker == null && _connectContinuation == null;
        }

        public IGameMode PollMode(DeviceContext context) {
            return _newMode;
        }

        private bool _initialized;
        private ClientAuth _auth;
        /// <summary>
        /// Remembers the server unless it is "localhost", saves options, sets the password and
        /// connects on a worker, yielding a 100 ms wait per poll until the connect finishes.
        /// </summary>
        private IEnumerable<TimeSpan> ConnectMultiPlayer(Holder<DeviceContext> context) {
            if (_serverHostname != "localhost") Constants.MostRecentMultiplayerServer = _serverHostname;
            ClientContext.OptionsStorage.Save();

            // A null or empty password is stored as an empty string, so no earlier password is
            // carried to this server.
            if(!_serverPassword.IsNullOrEmpty()) Constants.ServerPassword = _serverPassword;
            else Constants.ServerPassword = "";

            var worker = GameContext.Worker.Execute(ConnectToServer);
            while (!worker.IsCompleted) {
                yield return TimeSpan.FromMilliseconds(100.0);
            }

            DataConnection network;
            try
            {
                // Any exception from taking the result or disposing the worker ends the coroutine
                // with an ErrorScreen built from it.
                network = worker.TakeResult();
                worker.Dispose();
            }
            catch (Exception e)
            {
                _newMode = new ErrorScreen(e);
                yield break;
            }

            try
            {
                // A failure while constructing the client loop is logged and shown as an
                // ErrorScreen instead of escaping the coroutine.
                _newMode = new ClientMainLoop(context.Value, network, false);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                _newMode = new ErrorScreen(e);
            }
        }

        /// <summary>
        /// Runs on the worker thread; an address that DornenorNetHelper accepts as a channel
        /// connects through an authenticated ChannelClient, while any other address goes straight
        /// to NetworkDataClient.Connect.
        /// </summary>
        private DataConnection ConnectToServer() {
            if (DornenorNetHelper.IsValidChannel(_serverHostname)) {
                // The auth object is disposed when the using block ends, after the connection has
                // been set up and wrapped.
                using (var auth = new ClientAuth(PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.RootDirectory, "..")))) {
                    // Without valid stored credentials the channel path throws AuthException,
                    // which ConnectMultiPlayer turns into an ErrorScreen.
                    if (!auth.ValidCredentials()) throw new AuthException("Not logged in.");
                    var client = new ChannelClient(_serverHostname, auth);
                    var connection = client.SetupConnection();
                    return new NetworkDataConnection(connection.Client, connection, false);
                }
            } else return NetworkDataClient.Connect(_serverHostname);
        }

        /// <summary>
        /// Starts the private server when none is running, watches it for up to five seconds for an
        /// early exit, then retries the local connection once a second for up to 120 seconds.
        /// </summary>
        private IEnumerable<TimeSpan> ConnectSinglePlayer(Holder<DeviceContext> context) {
            if (!ClientContext.LocalServerManager.CheckPrivateServer()) {
                LocalServerManager.ServerProcess process;
                try {
                    // Any startup exception is first passed through GetServerCrashException, then
                    // logged and shown.
                    process = ClientContext.LocalServerManager.StartPrivateServer(_chosenWorld.Storage, _chosenWorld.Name, _chosenWorld.CreativeMode, _playWithFriends, _useDornenorNet, _chosenWorld.Seed, _chosenWorld.WorldSize, _chosenWorld.FarmCount);
                } catch (Exception e) {
                    e = ClientContext.LocalServerManager.GetServerCrashException(e);
                    Logger.LogException(e);
                    _newMode = new ErrorScreen(e);
                    yield break;
                }
                // A server that has already exited right after starting gets the
                // "veryQuickNoConnect" error; one that exits during the five-second watch gets
                // "quickNoConnect".
                if (!process.HasExited()) {
                    foreach (var _ in Continuation.LoopFor(TimeSpan.FromSeconds(5.0))) {
                        if (process.HasExited()) {
                            break;
                        }
                        yield return TimeSpan.FromMilliseconds(100.0);
                    }

                    // Reached either after the five seconds pass or when the loop breaks on an
                    // exit, so the exit is checked again here.
                    if (process.HasExited()) {
                        Exception exception =
                            ClientContext.LocalServerManager.GetServerCrashException(new Exception(ClientContext.LanguageDatabase.GetTranslationString("error.startGame.quickNoConnect")));
                        Logger.LogException(exception);
                        _newMode = new ErrorScreen(exception);
                        yield break;
                    }
                } else {
                    Exception exception =
                        ClientContext.LocalServerManager.GetServerCrashException(new Exception(ClientContext.LanguageDatabase.GetTranslationString("error.startGame.veryQuickNoConnect")));
                    Logger.LogException(exception);
                    _newMode = new ErrorScreen(exception);
                    yield break;
                }
            }

            bool authFailure = false;
            // Each attempt first checks that the server is still alive, then builds the address,
            // for example port 4000 gives "localhost:4000" and no port gives plain "localhost",
            // and connects on a worker.
            foreach (var _ in Continuation.LoopFor(TimeSpan.FromSeconds(120.0))) {
                if (!ClientContext.LocalServerManager.CheckPrivateServer()) {
                    Exception exception = ClientContext.LocalServerManager.GetServerCrashException(new Exception(ClientContext.LanguageDatabase.GetTranslationString("error.startGame.localTcp")));
                    Logger.LogException(exception);
                    _newMode = new ErrorScreen(exception);
                    yield break;
                }
                int? port = ClientContext.LocalServerManager.GetServerPortNumber();
                string url = "localhost";
                if (port.HasValue) url = url + ":" + port.Value;
                var connecting = GameContext.Worker.Execute(() => NetworkDataClient.Connect(url));
                while (!connecting.IsCompleted) {
                    yield return TimeSpan.FromMilliseconds(100.0);
                }

                try {
                    DataConnection network = connecting.TakeResult();
                    connecting.Dispose();
                    // The window is brought to front before the game loop takes over, and the loop
                    // is created with its local flag set to true.
                    _context.BringToFront();
                    _newMode = new ClientMainLoop(context.Value, network, true);
                    yield break;
                } catch (AuthException e) {
                    Logger.LogException(e);
                    authFailure = true;
                    break;
                } catch (Exception unexpectedException) {
                    // Other failures allow another attempt; a socket error, even one wrapped one
                    // level deep in an AggregateException, is logged as its message only, and
                    // anything else is logged in full.
                    Exception exception = unexpectedException;
                    Exception error = unexpectedException;
                    if (error is AggregateException) error = error.InnerException;
                    if (error is SocketException) {
                        Logger.WriteLine(error.Message);
                    } else Logger.LogException(exception);
                }

                // Waits one second before the next attempt, so the 120-second window allows
                // roughly 120 tries.
                yield return TimeSpan.FromMilliseconds(1000.0);
            }

            // Reached only on authentication failure or when the 120 seconds run out; the private
            // server is stopped in both cases before the error screen is chosen.
            ClientContext.LocalServerManager.StopPrivateServer();
            if (authFailure) _newMode = new ErrorScreen(ClientContext.LanguageDatabase.GetTranslationString("error.startGame.notLoggedIn"));
            else {
                Exception exception =
                    ClientContext.LocalServerManager.GetServerCrashException(new Exception(ClientContext.LanguageDatabase.GetTranslationString("error.startGame.timeout")));
                Logger.LogException(exception);
                _newMode = new ErrorScreen(exception);
            }
        }

        public bool ExitRequested() {
            return _exit;
        }

        /// <summary>
        /// The mouse is released every frame; holding F2 clears to red and skips the page,
        /// otherwise the page texture is refreshed and drawn.
        /// </summary>
        public void Draw(ref Matrix4F matrix, DeviceContext context) {
            context.ReleaseMouse();

            if (ClientContext.InputSource.IsDebugKeyDown(ScanCode.F2)) {
                context.ClearScreen(Microsoft.Xna.Framework.Color.Red);
            } else {
                context.ClearScreen(Microsoft.Xna.Framework.Color.DarkSlateGray);
                _surface.UpdateTexture(context);
                _surface.Draw(context);
            }
        }

        public void Cleanup(bool criticalCleanup) {
        }

        /// <summary>
        /// Options reach the page only while the options panel is open; use EagerlySendOptions to
        /// send regardless.
        /// </summary>
        public void SendOptions() {
            if (!_optionsVisible) return;
            InnerSendOptions(false);
        }

        /// <summary>
        /// Sends even when the panel is hidden; with skipBindings true, bindings are still included
        /// if _optionsInitialized is false.
        /// </summary>
        public void EagerlySendOptions(bool skipBindings) {
            InnerSendOptions(skipBindings);
        }
        
        /// <summary>
        /// Collects resolutions, all options with PlayerIsAdmin forced to false, languages and
        /// relays into one payload for setupAllOptions.
        /// </summary>
        private void InnerSendOptions(bool skipBindings) {
            var blob = BlobAllocator.Blob(true);
            var resBlob = blob.FetchBlob("setupOptionsResolutions");
            foreach (ResolutionOption supportedResolution in ClientContext.SupportedResolutions) {
                supportedResolution.Store(resBlob);
            }
            ClientContext.OptionProcessor.GetAllOptions(blob.FetchBlob("setupOptions"));
            blob.FetchBlob("setupOptions").SetBool("PlayerIsAdmin", false);
            ClientContext.LanguageDatabase.GetAvailableLanguagesData(blob.FetchBlob("setupLanguages"));
            GameContext.DornenorNetRelays.GetAvailableDornenorNetRelays(blob.FetchBlob("setupDornenorNetRelays"));
            
            // Bindings are left out only when both skipBindings is true and they were already
            // sent; sending them marks the options as initialized.
            if (!_optionsInitialized || !skipBindings) {
                ClientContext.InputSource.GetKeyBindings(blob.FetchBlob("setupOptionsBindings"));
                _optionsInitialized = true;
            }
            
            _surface.CallFunction("setupAllOptions", blob.ToString());
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// Applies one option change from the page; changes arriving while the panel is hidden are
        /// dropped.
        /// </summary>
        private void ProcessOptionChange(string arg) {
            if (!_optionsVisible) return; 
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);

            // The three UI scaling settings are recorded first so the surface rescales only if
            // processing this change actually altered one of them.
            var tempScale = Constants.ScaleUIWithResolution;
            var tempAllowManual = Constants.AllowManualUIScaling;
            var tempManualScale = Constants.ManualUIScale;

            // The change is stamped with the current options version before processing.
            blob.SetLong("version", Constants.OptionsVersion);
            ClientContext.OptionProcessor.ProcessOptions(blob);

            if (Constants.ScaleUIWithResolution != tempScale || Constants.AllowManualUIScaling != tempAllowManual || Constants.ManualUIScale != tempManualScale) _surface.TestAndUpdateUIScale();

            // Without "preventUIUpdateLoop", the page gets the full option set back, and a
            // "ControlScheme" change also forces bindings to be resent.
            if (!blob.Contains("preventUIUpdateLoop")) {
                if (blob.Contains("ControlScheme")) _optionsInitialized = false;
                SendOptions();
            }
            else {
                // With the flag, nothing is echoed to the page, but the snapshot is refreshed so
                // the five-second check in Update does not resend the same change.
                if (_currentOptions != null) {
                    Blob.Deallocate(ref _currentOptions);
                }

                _currentOptions = ClientContext.OptionProcessor.GetAllOptions();
            }

            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// Switches the active language, resets the surface font with an empty name, then tells the
        /// page to re-read its strings.
        /// </summary>
        private void UpdateLanguage(string arg) {
            ClientContext.LanguageDatabase.SetActiveLanguage(arg);
            _surface.SetActiveFont("");
            _surface.CallFunction("changeLanguage");
        }

        /// <summary>
        /// Runs each frame while the options panel is visible, and does work only while a binding
        /// is awaited.
        /// </summary>
        private void HandleBindingInputChecks() {
            if (!_awaitingBindingInput) return;

            var inputSource = ClientContext.InputSource;
            // Cancel always ends the wait; in replace mode it also removes the selected mapping,
            // while in add mode nothing is changed.
            if (inputSource.IsCancelDownClicked()) {
                EndBindingWait();
                if (_replaceMode) {
                    bool handled = false;
                    try {
                        if (_isGameplayLogicSelected) ClientContext.InputSource.ControlBindings.RemoveGameLogicalMapping(_selectedGameButton, _selectedMapping);
                        else ClientContext.InputSource.ControlBindings.RemoveInterfaceLogicalMapping(_selectedInterfaceButton, _selectedMapping);
                        handled = true;
                    } catch (Exception e) {
                        if (_isGameplayLogicSelected) Logger.LogException("Failed to remove key binding for " + _selectedGameButton, e);
                        else Logger.LogException("Failed to remove key binding for " + _selectedInterfaceButton, e);
                    }

                    // Bindings are marked for resend only when the removal succeeded, but the
                    // options are sent either way.
                    if (handled) _optionsInitialized = false;

                    SendOptions();
                }
            } else {
                try {
                    ScanCode scanCode;
                    InputMapping? inputMapping = null;
                    // Controller mode listens only to gamepad input; otherwise a key press takes
                    // priority over a mouse press in the same frame, and the chosen modality is
                    // kept in every case.
                    if (_isControllerSelected) {
                        GamePadAxis gamePadAxis;
                        if (inputSource.IsAnyGamePadDownClick(out gamePadAxis)) {
                            inputMapping = InputMapping.Create(gamePadAxis, _selectedMapping.Modality);
                        }
                    } else if (inputSource.IsAnyScanCodeDownClick(out scanCode)) {
                        inputMapping = InputMapping.Create(scanCode, _selectedMapping.Modality);
                    } else {
                        MouseAxis mouseAxis;
                        if (inputSource.IsAnyMouseDownClick(out mouseAxis)) inputMapping = InputMapping.Create(mouseAxis, _selectedMapping.Modality);
                    }

                    // No new press this frame means the wait continues on the next frame.
                    if (!inputMapping.HasValue) return;

                    var check = InputMappingType.Interface;
                    if (_isGameplayLogicSelected) check = InputMappingType.Gameplay;

                    // A mapping the bindings reject for this input type shows a locked message and
                    // keeps waiting for another press.
                    if (!inputSource.ControlBindings.IsMappingAllowed(check, inputMapping.Value)) {
                        _surface.CallFunction("showBindingLocked", string.Format(ClientContext.LanguageDatabase.GetTranslationString("options.keyBindings.bindingLocked"), inputSource.ControlBindings.TranslateMapping(inputMapping.Value), InputMappingTypeHelper.GetTranslationString(check)));
                        return;
                    }

                    // The wait flag is cleared before the bindings change, so a throw below cannot
                    // leave it set; EndBindingWait also runs in the catch block.
                    _awaitingBindingInput = false;

                    if (_replaceMode) {
                        // Pressing the same input that is already bound in replace mode changes
                        // nothing, but the options are still resent.
                        if (!inputMapping.Value.SameInputCode(_selectedMapping)) {
                            if (_isGameplayLogicSelected) inputSource.ControlBindings.ReplaceGameLogicalMapping(_selectedGameButton, inputMapping.Value, _selectedMapping);
                            else inputSource.ControlBindings.ReplaceInterfaceLogicalMapping(_selectedInterfaceButton, inputMapping.Value, _selectedMapping);
                        }
                    } else {
                        if (_isGameplayLogicSelected) inputSource.ControlBindings.AddGameLogicalMapping(_selectedGameButton, inputMapping.Value);
                        else inputSource.ControlBindings.AddInterfaceLogicalMapping(_selectedInterfaceButton, inputMapping.Value);
                    }

                    _optionsInitialized = false;
                    SendOptions();
                    EndBindingWait();
                } catch (Exception e) {
                    Logger.LogException("Failed to update key binding.", e);
                    _optionsInitialized = false;
                    SendOptions();
                    EndBindingWait();
                }
            }
        }

        private bool _isGameplayLogicSelected;
        private bool _isControllerSelected;
        private GameLogicalButton _selectedGameButton;
        private InterfaceLogicalButton _selectedInterfaceButton;
        private InputMapping _selectedMapping;
        private bool _replaceMode;
        private bool _awaitingBindingInput;
        private bool _optionsUpdated;
        private TimeSpan _lastOptionsUpdate;
        private GameTime _gameTime;
        /// <summary>
        /// Address and password start from the Constants values at the time this menu is
        /// constructed.
        /// </summary>
        private string _serverHostname = Constants.MostRecentMultiplayerServer;
        private string _serverPassword = Constants.ServerPassword;

        /// <summary>
        /// Ensures a throw while preparing a rebinding cannot leave the page input disabled.
        /// </summary>
        private void OptionBindingPress(string args) {
            try {
                OnOptionBindingPress(args);
            } catch (Exception e) {
                Logger.LogException(e);
                EndBindingWait();
            }
        }

        /// <summary>
        /// The "binding" field is either a modality name, which starts adding a new mapping, or a
        /// mapping blob, which starts replacing that mapping.
        /// </summary>
        private void OnOptionBindingPress(string args) {
            if (!_optionsVisible || _awaitingBindingInput) return;
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(args);

            var bindingParamBlob = blob.KeyValueIteratable["binding"];
            _isGameplayLogicSelected = blob.GetBool("isGameplay", true);
            _isControllerSelected = blob.GetBool("isController", false);

            // A string value is parsed as a modality name, ignoring case; an unknown name logs and
            // aborts before any state changes.
            if (bindingParamBlob.Kind == BlobEntryKind.String) {
                var modalValue = bindingParamBlob.GetString("");
                InputMapping.InputMappingModality modality;
                if (!Enum.TryParse(modalValue, true, out modality)) {
                    Logger.WriteLine("Failed to process binding update. Invalid modal value: " + modalValue);
                    Blob.Deallocate(ref blob);
                    return;
                }

                // ScanCode.None serves as the input code here; only the modality is used later,
                // when HandleBindingInputChecks builds the real mapping.
                _selectedMapping = InputMapping.Create(ScanCode.None, modality);
                _replaceMode = false;
            } else {
                _selectedMapping = InputMapping.Parse(bindingParamBlob.Blob());
                _replaceMode = true;
            }

            var buttonName = blob.GetString("buttonName", "");
            Blob.Deallocate(ref blob);

            // An unknown button name logs and returns without starting the wait, though the
            // gameplay, controller and mapping fields have already been overwritten.
            if (_isGameplayLogicSelected) {
                GameLogicalButton gameLogicalButton;
                if (!Enum.TryParse(buttonName, true, out gameLogicalButton)) {
                    Logger.WriteLine("Failed to process binding update. Invalid logical button name: " + buttonName);
                    return;
                }

                _selectedGameButton = gameLogicalButton;
            } else {
                InterfaceLogicalButton logicalButton;
                if (!Enum.TryParse(buttonName, true, out logicalButton)) {
                    Logger.WriteLine("Failed to process binding update. Invalid logical button name: " + buttonName);
                    return;
                }

                _selectedInterfaceButton = logicalButton;
            }

            StartBindingWait();
        }

        /// <summary>
        /// Sets the wait flag, disables page input, and sends the prompt text, which differs for
        /// replace and add.
        /// </summary>
        private void StartBindingWait() {
            _awaitingBindingInput = true;

            _surface.DisableUserInput();

            string bindingWaitText;

            if (_replaceMode) bindingWaitText = "options.keyBindings.pressToRemove";
            else bindingWaitText = "options.keyBindings.pressToCancel";

            string cancelTranslation = ClientContext.InputSource.GetCancelTranslation();
            // The translated prompt receives the name of the cancel input as its first format
            // argument.
            bindingWaitText = string.Format(ClientContext.LanguageDatabase.GetTranslationString(bindingWaitText), cancelTranslation);

            _surface.CallFunction("startBindingWait", bindingWaitText);
        }

        /// <summary>
        /// Clears the wait flag and re-enables page input; callers reach it on success, cancel and
        /// failure.
        /// </summary>
        private void EndBindingWait() {
            _awaitingBindingInput = false;

            _surface.EnableUserInput();

            _surface.CallFunction("endBindingWait");
        }

        /// <summary>
        /// Updates an existing mapping in place from the modal's parsed binding, with no input
        /// capture; this is ignored when the panel is hidden or a capture is running.
        /// </summary>
        private void OptionBindingModalPress(string args) {
            if (!_optionsVisible || _awaitingBindingInput) return;
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(args);

            bool check = blob.GetBool("isGameplay", true);
            InputMapping mapping = InputMapping.Parse(blob.GetBlob("binding"));
            var buttonName = blob.GetString("buttonName", "");

            if (check) {
                GameLogicalButton gameLogicalButton;
                if (!Enum.TryParse(buttonName, true, out gameLogicalButton)) {
                    Logger.WriteLine("Failed to process binding update. Invalid logical button name: " + buttonName);
                    Blob.Deallocate(ref blob);
                    return;
                }

                ClientContext.InputSource.ControlBindings.UpdateGameLogicalMapping(gameLogicalButton, mapping);
            } else {
                InterfaceLogicalButton logicalButton;
                if (!Enum.TryParse(buttonName, true, out logicalButton)) {
                    Logger.WriteLine("Failed to process binding update. Invalid logical button name: " + buttonName);
                    Blob.Deallocate(ref blob);
                    return;
                }

                ClientContext.InputSource.ControlBindings.UpdateInterfaceLogicalMapping(logicalButton, mapping);
            }

            _optionsInitialized = false;
            SendOptions();
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// For each requested code, both its translation and the translation of code plus
        /// ".description" are returned; for example "options.video" also looks up
        /// "options.video.description".
        /// </summary>
        private void GetCategoryTranslations(string arg) {
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);
            var list = blob.GetList("codes");

            var translationBlob = blob.FetchBlob("translations");

            foreach (var entry in list) {
                var translationCode = entry.GetString();

                translationBlob.SetString(translationCode, ClientContext.LanguageDatabase.GetTranslationString(translationCode));
                translationBlob.SetString(translationCode + ".description", ClientContext.LanguageDatabase.GetTranslationString(translationCode + ".description"));
            }

            // Only the "translations" sub-blob is sent, not the request fields it was read
            // alongside.
            _surface.CallFunction("updateCategoryTranslations", translationBlob.ToString());
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// The option processor decides whether the press needs an eager send that ignores panel
        /// visibility.
        /// </summary>
        private void ProcessOptionButtonPress(string arg) {
            if (!_optionsVisible) return;
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);
            var eagerlySend = ClientContext.OptionProcessor.ProcessOptionButtonPress(blob);
            Blob.Deallocate(ref blob);

            if (eagerlySend) EagerlySendOptions(false);
            else SendOptions();
        }

        private void OnCancelOptionChanges(string arg) {
            CancelOptionChanges();
        }

        /// <summary>
        /// Reapplies the snapshot from OnShowOptions, rescales the UI if scaling changed, and
        /// resends; any exception is logged rather than thrown.
        /// </summary>
        public void CancelOptionChanges() {
            try {
                var tempScale = Constants.ScaleUIWithResolution;
                var tempAllowManual = Constants.AllowManualUIScaling;
                var tempManualScale = Constants.ManualUIScale;

                ClientContext.OptionProcessor.ProcessOptions(this._optionsBackup);

                if (Constants.ScaleUIWithResolution != tempScale || Constants.AllowManualUIScaling != tempAllowManual || Constants.ManualUIScale != tempManualScale) _surface.TestAndUpdateUIScale();

                SendOptions();
            } catch (Exception e) {
                Logger.LogException(e);
            }
        }

        private void OnResetOptions(string arg) {
            ResetOptions();
        }

        /// <summary>
        /// Applies the default options, rescales if needed and sends eagerly with bindings, even
        /// when the panel is hidden; errors are only logged.
        /// </summary>
        public void ResetOptions() {
            try {
                var tempScale = Constants.ScaleUIWithResolution;
                var tempAllowManual = Constants.AllowManualUIScaling;
                var tempManualScale = Constants.ManualUIScale;

                ClientContext.OptionProcessor.ProcessOptions(ClientContext.OptionsStorage.GetDefaultOptions());

                if (Constants.ScaleUIWithResolution != tempScale || Constants.AllowManualUIScaling != tempAllowManual || Constants.ManualUIScale != tempManualScale) _surface.TestAndUpdateUIScale();

                this.EagerlySendOptions(false);
            } catch (Exception e) {
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// The argument is turned into a storage name by replacing spaces with underscores, checked
        /// against the lock file, then deleted.
        /// </summary>
        private void CallbackDeleteSingleplayer(string arg) {
            string storage = arg.Replace(' ', '_');
            if (ClientContext.WorldDatabase.StorageIsLockedWithLockFile(storage)) {
                _surface.CallFunction("showSinglePlayerError", ClientContext.LanguageDatabase.GetTranslationString("singleplayer.storageLockFile"));
            } else  if (!ClientContext.WorldDatabase.DeleteWorld(storage)) {
                _surface.CallFunction("showSinglePlayerError", ClientContext.LanguageDatabase.GetTranslationString("singleplayer.failedToDeleteWorld"));
            } else {
                _surface.CallFunction("hideEditOptions", null);
                // On success the list is rebuilt through OnShowSinglePlayer, which also clears
                // both friend flags.
                OnShowSinglePlayer("");
            }
        }

        /// <summary>
        /// Validates a new world request, picks a free storage name, optionally copies a base
        /// world, and stores the result in _chosenWorld.
        /// </summary>
        private void CallbackCheckSingleplayer(string arg) {
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);

            var newWorldBlob = blob.FetchBlob("newWorld");
            string name = newWorldBlob.GetString("name").Trim();
            string seed = newWorldBlob.GetString("seed");
            // An empty seed becomes null, and missing size and farm values default to 1.0 and 1.
            if (string.IsNullOrEmpty(seed)) seed = null;
            float? size = (float) newWorldBlob.GetDouble("size", 1.0);
            int? farmCount = (int) newWorldBlob.GetLong("farms", 1);

            // Only the presence of "friendJoin" or "dornenorNet" matters, not their values; the
            // friend case also writes the marker file that UsedPlayWithFriends checks.
            if (newWorldBlob.Contains("friendJoin")) {
                SetUsedPlayWithFriends();
                _playWithFriends = true;
            }

            if (newWorldBlob.Contains("dornenorNet")) {
                _useDornenorNet = true;
            }

            // Storage names replace spaces with underscores; the check runs on this form, not on
            // the display name.
            string storage = name.Replace(' ', '_');
            string error;
            if (!CheckStorageName(storage, out error)) {
                _surface.CallFunction("showSinglePlayerError", error);
                return;
            }

            string originalStorage = storage;
            int suff = 0;
            // Clashes get a numeric suffix; for example "My_World" taken becomes "My_World_1",
            // then "My_World_2" if that is taken too.
            while (ClientContext.WorldDatabase.WorldExists(storage)) {
                suff++;
                storage = originalStorage + "_" + (IntegerStrings.ToString(suff));
            }

            // A "baseOn" world must not be locked, and its content is copied into the new storage
            // before the world starts.
            if (blob.Contains("baseOn")) {
                string base_on = blob.GetString("baseOn");
                if (ClientContext.WorldDatabase.StorageIsLockedWithLockFile(base_on)) {
                    _surface.CallFunction("showSinglePlayerError", ClientContext.LanguageDatabase.GetTranslationString("singleplayer.storageLockFile"));
                    return;
                }
                if (!ClientContext.WorldDatabase.CopyWorld(base_on, storage)) {
                    _surface.CallFunction("showSinglePlayerError",
                        ClientContext.LanguageDatabase.GetTranslationString("singleplayer.nameAlreadyExists"));
                    return;
                }
            }

            // After "singlePlayerStarting", a "start" callback with an empty argument skips
            // parsing and uses this _chosenWorld.
            _chosenWorld = new WorldDefinition(name, storage, newWorldBlob.GetBool("creative"), 0, null, 0L, seed, size, farmCount, _playWithFriends, _useDornenorNet, "");
            _surface.CallFunction("singlePlayerStarting");
        }

        /// <summary>
        /// Checks run in order: too short, too long, invalid server name, invalid content path; the
        /// first failure sets the translated error, and success sets it to an empty string.
        /// </summary>
        public bool CheckStorageName(string storage, out string error) {
            if (Plukit.Base.Checks.IsLocalContentStorageNameTooShort(storage)) {
                error = ClientContext.LanguageDatabase.GetTranslationString("singleplayer.nameTooShort");
                return false;
            } else if (Plukit.Base.Checks.IsLocalContentStorageNameTooLong(storage)) {
                error = ClientContext.LanguageDatabase.GetTranslationString("singleplayer.nameTooLong");
                return false;
            } else if (!Plukit.Base.Checks.IsValidServername(storage)) {
                error = ClientContext.LanguageDatabase.GetTranslationString("singleplayer.nameIsInvalid");
                return false;
            } else if (!GameContext.ValidateContentPath(storage)) {
                error = ClientContext.LanguageDatabase.GetTranslationString("singleplayer.nameIsInvalid");
                return false;
            } else {
                error = "";
                return true;
            }
        }

        /// <summary>
        /// A non-empty argument selects the world either from a "world" blob, with no seed, size or
        /// farm count, or by "idx" into the current world list.
        /// </summary>
        private void CallbackStartSingleplayer(string arg) {
            if (!arg.IsNullOrEmpty()) {
                var blob = BlobAllocator.Blob(true);
                blob.ReadJson(arg);
                if (blob.Contains("world")) {
                    var world = blob.GetBlob("world");

                    if (world.Contains("friendJoin")) {
                        _playWithFriends = true;
                        SetUsedPlayWithFriends();
                    }
                    if (world.Contains("dornenorNet")) {
                        _useDornenorNet = true;
                    }

                    _chosenWorld = new WorldDefinition(world.GetString("name"), world.GetString("storage"), world.GetBool("creative"), 0, null, 0L, null, null, null, _playWithFriends, _useDornenorNet, "");
                } else {
                    _chosenWorld =
                        ClientContext.WorldDatabase.GetSingleplayerWorlds()[(int) blob.GetLong("idx")];
                }

                Blob.Deallocate(ref blob);
            }

            // For storage already in use, the lock file is taken and released at once to test it;
            // if that fails, another game holds the world.
            if (ClientContext.WorldDatabase.StorageInUse(_chosenWorld.Storage)) {
                try {
                    string lockFilePath = PathFacade.Combine(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, _chosenWorld.Storage), "lockfile.txt");
                    var lockFile = new LockFile(lockFilePath);
                    lockFile.Lock();
                    lockFile.Unlock();
                } catch (Exception e) {
                    // The translated message receives two newlines as format arguments, and the
                    // lock error's message is appended after it.
                    var exception = new Exception(string.Format(ClientContext.LanguageDatabase.GetTranslationString("error.startGame.gameRunning"), Environment.NewLine, Environment.NewLine) + e.Message);
                    Logger.LogUnimportantException("check lockfile when starting world", e);
                    // The ErrorScreen is set without a switch request, so PollMode returns it on
                    // the next frame without any connect coroutine running.
                    _newMode = new ErrorScreen(exception);
                    return;
                }
            }

            // Only after the lock test passes is the single-player switch requested for
            // ReadyToChangeMode.
            _singlePlayer = true;
            _requestSwitch = true;
        }

        /// <summary>
        /// Takes a fresh backup for CancelOptionChanges, releasing the previous one, and rescans
        /// input devices when an input source exists.
        /// </summary>
        private void OnShowOptions(string arg) {
            _optionsVisible = true;
            if (_optionsBackup != null) Blob.Deallocate(ref _optionsBackup);
            _optionsBackup = ClientContext.OptionProcessor.GetAllOptions();
            
            if (ClientContext.InputSource != null) ClientContext.InputSource.ScanDevices();
        }

        /// <summary>
        /// Clears the capture flag without calling EndBindingWait, then saves both options and key
        /// bindings.
        /// </summary>
        private void OnHideOptions(string arg) {
            _optionsVisible = false;
            _awaitingBindingInput = false;
            ClientContext.OptionsStorage.Save();
            ClientContext.InputSource.ControlBindings.Save();
        }

        private void OnShowCredits(string arg) {
        }

        private static void OnHideCredits(string arg) {
        }

        /// <summary>
        /// ExitRequested reports this flag to the host.
        /// </summary>
        private void CallbackExit(string arg) {
            _exit = true;
        }

        /// <summary>
        /// Only the two known names open a page in the system's default handler; any other argument
        /// is ignored, and a launch failure is logged.
        /// </summary>
        private void CallbackOpenSocial(string arg) {
            string target;

            switch (arg) {
                case "twitter":
                    target = "https://twitter.com/examplegame";
                    break;
                case "discord":
                    target = "https://discordapp.com/invite/examplegame";
                    break;
                default:
                    return;
            }

            try {
                Process.Start(target);
            } catch (Exception e) {
                Logger.LogException("Failed to launch social media page: " + target, e);
            }
        }

        /// <summary>
        /// Validates the new name in storage form, requires the storage to exist and be unlocked,
        /// renames it, and sends the returned index and name to the page.
        /// </summary>
        private void CallbackRenameWorld(string arg) {
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);
            var entity = blob.GetBlob("world");
            var name = entity.GetString("name").Trim();
            var storage = entity.GetString("storage");
            Blob.Deallocate(ref blob);

            string error;
            if (!CheckStorageName(name.Replace(' ', '_'), out error)) {
                _surface.CallFunction("showSinglePlayerError", error);
                return;
            }

            if (!ClientContext.WorldDatabase.StorageInUse(storage)) {
                _surface.CallFunction("showSinglePlayerError", ClientContext.LanguageDatabase.GetTranslationString("singleplayer.storageDoesNotExist"));
                return;
            }

            if (ClientContext.WorldDatabase.StorageIsLockedWithLockFile(storage)) {
                _surface.CallFunction("showSinglePlayerError", ClientContext.LanguageDatabase.GetTranslationString("singleplayer.storageLockFile"));
                return;
            }

            int index;
            if (!ClientContext.WorldDatabase.RenameWorld(storage, name, out index)) {
                _surface.CallFunction("showSinglePlayerError", ClientContext.LanguageDatabase.GetTranslationString("singleplayer.renameError"));
                return;
            }

            blob = BlobAllocator.Blob(true);
            blob.SetLong("idx", index);
            blob.SetString("newName", name);
            _surface.CallFunction("updateWorldName", blob.ToString());
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// Standalone means the platform layer is not available.
        /// </summary>
        private bool IsStandalone() {
            return !ClientContext.PlatformManager.Platform.Available;
        }

        /// <summary>
        /// The path is built by plain concatenation, so the marker sits directly in the local
        /// content directory only if that value ends with a separator.
        /// </summary>
        private bool UsedPlayWithFriends() {
            return PathFacade.FileExists(GameContext.ContentLoader.LocalContentDirectory + "usedPlayWithFriendsFlag.txt");
        }

        /// <summary>
        /// Writes an empty marker file; its existence alone is what UsedPlayWithFriends checks.
        /// </summary>
        private void SetUsedPlayWithFriends() {
            AtomicFile.WriteText(GameContext.ContentLoader.LocalContentDirectory + "usedPlayWithFriendsFlag.txt", "", null);
        }
    }
}
