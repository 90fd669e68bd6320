/*
 * Hosts the client's game window and decides which screen owns it. The constructor turns
 * command-line flags into global client settings and picks the first game mode: a direct
 * connection, a local single-player server, or the start menu. After that, the framework calls
 * Initialize, LoadContent, Update, Draw and EndDraw on the render thread. One IGameMode in
 * _currentGameMode receives those calls. Update asks it whether to switch and swaps in the mode it
 * returns. An exception while connecting, updating or drawing replaces the mode with an
 * ErrorScreen for that exception.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Runtime;
using System.Threading;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Plukit.Base.Logging;
using Dornenor.Auth;
using Dornenor.Browser;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Draw;
using Dornenor.Input;
using Dornenor.Logic;
using Dornenor.Modes;
using Dornenor.Rendering;
using Dornenor.DornenorNet;
using Dornenor.Trace;
using Matrix = Microsoft.Xna.Framework.Matrix;

namespace Dornenor.Client {
    public sealed class DornenorGame : Game {
        /// <summary>
        /// Starts at -1, so the first LoadContent call differs from GameContext.ReloadRevision
        /// (unless that is also -1) and loads content. Afterwards, content is reloaded only when
        /// the revision number changes.
        /// </summary>
        private int _reloadRevision = -1;

        private DeviceContext _context;
        private readonly Func<bool> _isStopping;
        /// <summary>
        /// The mode that receives Update and Draw. It is disposed before each replacement and set
        /// to null in Dispose.
        /// </summary>
        private IGameMode _currentGameMode;

        /// <summary>
        /// Set to true while the constructor, Update, Draw or EndDraw runs. Each of those callbacks
        /// throws if it finds the flag already set, so a callback starting inside another is
        /// reported instead of running on half-updated state.
        /// </summary>
        private bool _reentrant;
        private bool _isDisposed;

        public DornenorGame(Func<bool> isStopping, CommandLineParser clp) {
            if (isStopping == null) {
                throw new ArgumentNullException("isStopping");
            }

            if (clp == null) {
                throw new ArgumentNullException("clp");
            }

            // A missing version or the literal text "null" gives the window title "Dornenor -
            // Development Build".
            string gameVersion = Dornenor.Properties.ContentRootVersion;
            if (string.IsNullOrEmpty(gameVersion) || gameVersion == "null") {
                gameVersion = "Development Build";
            }

            this.Window.Title = "Dornenor - " + gameVersion;
            // Held true for the whole constructor, so an Update or Draw reached during
            // construction throws. The finally block clears it whether or not construction fails.
            this._reentrant = true;

            try {
                // These flags are read before ClientContext.Initialize, so they are already set
                // when the client subsystems come up.
                bool disableSteam = clp.BoolParameter("disableSteam", false);
                BrowserCore.Disabled = clp.BoolParameter("disableCef", false);
                Constants.ForceDisableMultiSampling = clp.BoolParameter("disableMultisampling", false);
                Constants.ForceDisableFullscreen = clp.BoolParameter("disableFullscreen", false);
                Constants.ForceDisableSliders = clp.BoolParameter("disableSliders", false);

                ClientContext.Initialize(true, disableSteam);
                ClientContext.PlatformManager.Networking.SetupNetworking();


                GameContext.GraphicalContextFlag.MarkGraphical();
                Allocator.SetMode(true);

                this._isStopping = isStopping;
                // The device context is created before any mode is chosen, because ClientMainLoop
                // receives it.
                this._context = new DeviceContext(this);

                {
                    string connect;
                    string start;

                    // "connect" takes precedence over "start", and the start menu is used when
                    // neither is given. Both immediate paths first load resources, then clear the
                    // allocators and the resource cache and force a full collection before
                    // entering the session.
                    if (clp.Parameters.TryGetValue("connect", out connect)) {
                        GameContext.ResourceInitializations(false, true, false);
                        ClientContext.ResourceIntializations();

                        BlobAllocator.Cleanup(true);
                        Allocator.Cleanup(true);
                        GameContext.Resources.ClearCache();
                        GameContext.SystemStatus.ForcedFullGarbageCollection(true);

                        this.ConnectImmediate(connect);
                    } else if (clp.Parameters.TryGetValue("start", out start)) {
                        GameContext.ResourceInitializations(false, true, false);
                        ClientContext.ResourceIntializations();

                        BlobAllocator.Cleanup(true);
                        Allocator.Cleanup(true);
                        GameContext.Resources.ClearCache();
                        GameContext.SystemStatus.ForcedFullGarbageCollection(true);

                        this.StartSinglePlayerImmediate(start);
                    } else {
                        if (this._currentGameMode != null) {
                            this._currentGameMode.Dispose();
                        }

                        this._currentGameMode = new StartMenu(true);
                        this._currentGameMode.Initialize();
                    }

                    string connectToLobby;
                    // Handled in addition to whichever mode was chosen above. An empty value falls
                    // back to the first positional argument, and the lobby request is made only if
                    // something non-empty remains.
                    if (clp.Parameters.TryGetValue("connect_lobby", out connectToLobby)) {
                        if (connectToLobby.IsNullOrEmpty()) {
                            connectToLobby = clp.Arguments.FirstOrDefault();
                        }

                        if (!connectToLobby.IsNullOrEmpty()) {
                            ClientContext.PlatformManager.Networking.LobbyConnectCommandLineRequest(connectToLobby);
                        }
                    }
                }
            } catch {
                // Dispose marks the object disposed, so any later framework call throws
                // ObjectDisposedException. The original exception is then rethrown to the caller.
                this.Dispose();
                throw;
            } finally {
                this._reentrant = false;
            }
        }

        /// <summary>
        /// Logs the framework's missing-requirement report as critical before deferring to the base
        /// handler. If the base handler itself throws, that is logged and false is returned.
        /// </summary>
        protected override bool ShowMissingRequirementMessage(Exception exception) {
            Logger.LogCriticalException("XNA Reported Missing Requirements", exception);
            try {
                return base.ShowMissingRequirementMessage(exception);
            } catch (Exception e) {
                Logger.LogUnimportantException("Failed to use xna error handler.", e);
            }
            return false;
        }

        /// <summary>
        /// Works in two stages: open a DataConnection, then build a ClientMainLoop on it. A failure
        /// in either stage disposes the current mode and shows an ErrorScreen instead of throwing.
        /// Only second-stage failures are logged, with AuthException at the unimportant level.
        /// </summary>
        private void ConnectImmediate(string ip) {
            if (this._isDisposed) {
                throw new ObjectDisposedException("DornenorGame");
            }

            DataConnection dataConnection;
            try {
                // Addresses accepted by IsValidChannel need saved credentials, read by a
                // ClientAuth rooted at the parent of the content root directory. Any other address
                // is connected to directly.
                if (DornenorNetHelper.IsValidChannel(ip)) {
                    // The auth object is disposed once the channel connection is set up, because
                    // it is used only inside this block.
                    using (ClientAuth auth = new ClientAuth(PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.RootDirectory, "..")))) {
                        if (!auth.ValidCredentials()) {
                            throw new AuthException("Not logged in.");
                        }

                        ChannelClient channel = new ChannelClient(ip, auth, null);
                        TcpClient tcpClient = channel.SetupConnection();
                        dataConnection = new NetworkDataConnection(tcpClient.Client, tcpClient, false);
                    }
                } else {
                    dataConnection = NetworkDataClient.Connect(ip);
                }
            } catch (Exception e) {
                if (this._currentGameMode != null) {
                    this._currentGameMode.Dispose();
                }

                this._currentGameMode = new ErrorScreen(e);
                this._currentGameMode.Initialize();
                return;
            }

            try {
                if (this._currentGameMode != null) {
                    this._currentGameMode.Dispose();
                }

                // The third argument is false for remote connections and true for the local server
                // started in StartSinglePlayerImmediate.
                this._currentGameMode = new ClientMainLoop(this._context, dataConnection, false);
                this._currentGameMode.Initialize();
            } catch (Exception e) {
                if (e is AuthException) {
                    Logger.LogUnimportantException("AuthException", e);
                } else {
                    Logger.LogException(e);
                }

                if (this._currentGameMode != null) {
                    this._currentGameMode.Dispose();
                }

                this._currentGameMode = new ErrorScreen(e);
                this._currentGameMode.Initialize();
            }
        }

        /// <summary>
        /// Uses worldName for both of the first two server arguments and then waits a fixed 3 s. If
        /// the server has already exited, the exception thrown here is not caught in this method.
        /// It reaches the constructor, which disposes the game and rethrows.
        /// </summary>
        private void StartSinglePlayerImmediate(string worldName) {
            if (this._isDisposed) {
                throw new ObjectDisposedException("DornenorGame");
            }

            ClientContext.LocalServerManager.StartPrivateServer(worldName, worldName, false, false, false, null, null, null);

            {
                Thread.Sleep(3000);

                if (!ClientContext.LocalServerManager.CheckPrivateServer()) {
                    throw new Exception("Game failed to start a local private server for single player mode. Server closed before connection was made.");
                }

                int? servPortNumber = ClientContext.LocalServerManager.GetServerPortNumber();

                // For example, port 25000 gives "localhost:25000", and no reported port leaves
                // plain "localhost".
                string serverAddress = "localhost";

                if (servPortNumber.HasValue) {
                    serverAddress += ":" + servPortNumber.Value;
                }

                DataConnection dataConnection;
                // The stopwatch starts after the 3 s sleep, so the 120 s limit counts from the
                // first connection attempt.
                var waited = System.Diagnostics.Stopwatch.StartNew();

                try {
                    // A server still loading after the 3 s refuses the connect: as the start menu
                    // does, it is tried again while the server runs, for up to 120 s.
                    for (;;) {
                        try {
                            dataConnection = NetworkDataClient.Connect(serverAddress);
                            break;
                        } catch (JoinException) when (waited.Elapsed.TotalSeconds < 120 && ClientContext.LocalServerManager.CheckPrivateServer()) {
                            Thread.Sleep(500);
                        }
                    }
                } catch (Exception e) {
                    if (this._currentGameMode != null) {
                        this._currentGameMode.Dispose();
                    }

                    this._currentGameMode = new ErrorScreen(e);
                    this._currentGameMode.Initialize();
                    return;
                }

                try {
                    if (this._currentGameMode != null) {
                        this._currentGameMode.Dispose();
                    }

                    this._currentGameMode = new ClientMainLoop(this._context, dataConnection, true);
                    this._currentGameMode.Initialize();
                } catch (Exception e) {
                    if (e is AuthException) {
                        Logger.LogUnimportantException("AuthException", e);
                    } else {
                        Logger.LogException(e);
                    }

                    if (this._currentGameMode != null) {
                        this._currentGameMode.Dispose();
                    }

                    this._currentGameMode = new ErrorScreen(e);
                    this._currentGameMode.Initialize();
                }
            }
        }

        /// <summary>
        /// Turns the accessibility shortcut keys off for the game's lifetime; Dispose turns them
        /// back on. Input is bound to the window handle before base.Initialize, which goes on to
        /// call LoadContent.
        /// </summary>
        protected override void Initialize() {
            if (this._isDisposed) {
                throw new ObjectDisposedException("DornenorGame");
            }

            AccessibilityKeys.AllowAccessibilityShortcutKeys(false);

            ClientContext.InputSource.Bind(this._context.Handle());

            base.Initialize();
        }

        protected override void LoadContent() {
            if (this._isDisposed) {
                throw new ObjectDisposedException("DornenorGame");
            }

            MustBeOnRenderThread.Check();

            // When a reload bumps the revision, for example from 3 to 4, both the device context
            // and the current mode reload. A mode swapped in during Update gets its LoadContent
            // call there instead.
            if (!(GameContext.ReloadRevision == this._reloadRevision)) {
                this._reloadRevision = GameContext.ReloadRevision;

                this._context.LoadContent();
                this._currentGameMode.LoadContent(this._context);
            }
        }

        protected override void Update(GameTime gameTime) {
            if (this._isDisposed) {
                throw new ObjectDisposedException("DornenorGame");
            }

            MustBeOnRenderThread.Check();

            if (this._reentrant) {
                throw new Exception("Reentrant Update call");
            }

            this._reentrant = true;

            using (new TraceScope(TraceKeys.DornenorGame_Update)) {
                try {
                    // Interactive latency is used while the loading screen, an interruption, the
                    // escape menu or the options overlay is visible. SustainedLowLatency is used
                    // otherwise.
                    if (!(!ClientContext.OverlayController.LoadingScreen.IsVisible() &&
                        !ClientContext.OverlayController.Interruptions.IsVisible() &&
                        !ClientContext.OverlayController.EscapeMenu.IsVisible()) ||
                        ClientContext.OverlayController.Options.IsVisible()
                        ) {
                        GCSettings.LatencyMode = GCLatencyMode.Interactive;
                    } else {
                        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
                    }

                    // Each subsystem is checked just before use, so a missing one surfaces as a
                    // named InvalidOperationException. The catch below turns it into an
                    // ErrorScreen.
                    if (this._context == null) {
                        throw new InvalidOperationException("DornenorGame _context is null, but object is not disposed.");
                    }

                    this._context.Update();

                    if (ClientContext.SoundManager == null) {
                        throw new InvalidOperationException("DornenorGame is not disposed, but ClientContext.SoundManager is null.");
                    }

                    ClientContext.SoundManager.Update(gameTime);

                    if (ClientContext.OverlayController == null) {
                        throw new InvalidOperationException("ClientContext.OverlayController == null");
                    }

                    if (ClientContext.OverlayController.Options == null) {
                        throw new InvalidOperationException("ClientContext.OverlayController.Options == null");
                    }

                    ClientContext.OverlayController.Options.Update(gameTime);

                    if (GameContext.CharacterDesignDatabase == null) {
                        throw new InvalidOperationException("GameContext.CharacterDesignDatabase == null");
                    }

                    GameContext.CharacterDesignDatabase.Update();

                    // This polls the flag that Program's console control handler sets. Exit only
                    // requests shutdown; the rest of this Update still runs.
                    if (this._isStopping()) {
                        this.Exit();
                    }

                    if (ClientContext.PlatformManager == null) {
                        throw new InvalidOperationException("ClientContext.PlatformManager == null");
                    }

                    ClientContext.PlatformManager.PumpEventsAndUpdate();

                    if (ClientContext.BrowserCore == null) {
                        throw new InvalidOperationException("ClientContext.BrowserCore == null");
                    }

                    ClientContext.BrowserCore.Update();

                    if (ClientContext.InputSource == null) {
                        throw new InvalidOperationException("ClientContext.InputSource == null");
                    }

                    ClientContext.InputSource.Update(this._context, gameTime);

                    // Esc, an interface Back click, or Shift+Tab read through the debug keys
                    // flushes hint textures.
                    if (ClientContext.InputSource.IsGameDown(GameLogicalButton.Esc) ||
                        ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Back) ||
                        (ClientContext.InputSource.IsDebugKeyDown(ScanCode.LeftShift) || ClientContext.InputSource.IsDebugKeyDown(ScanCode.RightShift)) && ClientContext.InputSource.IsDebugKeyDownClicked(ScanCode.Tab)) {
                        this._context.HintTextureFlush();
                    }

                    if (this._currentGameMode == null) {
                        throw new InvalidOperationException("_currentGameMode == null");
                    }

                    this._currentGameMode.Update(gameTime);

                    // A switch happens only when the mode reports ready and PollMode returns a
                    // mode. A null result switches only if a platform invite is pending and
                    // joining it returns a connection; a join failure yields an ErrorScreen.
                    if (this._currentGameMode.ReadyToChangeMode(this._context)) {
                        IGameMode newMode = this._currentGameMode.PollMode(this._context);

                        if (newMode == null) {
                            if (ClientContext.PlatformManager.Networking.PendingInvite) {
                                try {
                                    DataConnection connection = ClientContext.PlatformManager.Networking.JoinPendingInvite();
                                    if (connection != null) {
                                        newMode = new ClientMainLoop(this._context, connection, false);
                                    }
                                } catch (Exception e) {
                                    Logger.LogException(e);
                                    newMode = new ErrorScreen(e);
                                }
                            }
                        }

                        // The new mode is initialized, loaded and updated in this same frame, so
                        // Draw finds it ready without waiting for a reload revision change.
                        if (newMode != null) {
                            this._currentGameMode.Dispose();
                            this._currentGameMode = newMode;
                            this._currentGameMode.Initialize();
                            this._currentGameMode.LoadContent(this._context);
                            this._currentGameMode.Update(gameTime);
                        }

                        // Checked on whichever mode is current after a possible swap.
                        if (this._currentGameMode.ExitRequested()) {
                            this.Exit();
                            return;
                        }
                    }

                    base.Update(gameTime);
                } catch (Exception e) {
                    if (e is AuthException) {
                        Logger.LogUnimportantException("Unhandled exception in DornenorGame.Update", e);
                    } else {
                        Logger.LogCriticalException("Unhandled exception in DornenorGame.Update", e);
                    }

                    if (this._currentGameMode != null) {
                        try {
                            this._currentGameMode.Dispose();
                        } catch (Exception e2) {
                            Logger.LogException("Failed to cleanup old gamemode", e2);
                        }

                        this._currentGameMode = null;
                    }

                    this._currentGameMode = new ErrorScreen(e);
                    this._currentGameMode.LoadContent(this._context);
                    this._currentGameMode.Update(gameTime);
                }
            }

            // The flag must still be set at the end; anything that cleared it in between makes
            // this throw.
            if (!this._reentrant) {
                throw new Exception();
            }

            this._reentrant = false;
        }


        /// <summary>
        /// Builds a fixed camera at the origin looking forward, plus a world projection and an
        /// overlay projection. It sets the colour-correction shader values, then draws the current
        /// mode with an identity world matrix.
        /// </summary>
        protected override void Draw(GameTime gameTime) {
            if (this._isDisposed) {
                throw new ObjectDisposedException("DornenorGame");
            }

            MustBeOnRenderThread.Check();

            if (this._reentrant) {
                throw new Exception("Reentrant Draw call");
            }

            this._reentrant = true;

            try {
                using (new TraceScope(TraceKeys.DornenorGame_Draw)) {
                    // The flag is cleared by hand here because this early return skips the reset
                    // at the end of the method.
                    if (!this._context.ReadyToRender()) {
                        this._reentrant = false;
                        return;
                    }

                    // These per-frame start calls pair with EndOfFrame, GpuResources.EndOfFrame
                    // and SystemStatus.EndFrame below. An exception in between skips the end calls
                    // and goes to ResetState.
                    GameContext.SystemStatus.StartFrame();
                    this._context.StartOfFrame();

                    ClientContext.GpuResources.StartOfFrame(this._context, this._context.Graphics.GraphicsDevice, gameTime);

                    Vector3F viewPosition = Vector3F.Zero;

                    var view = Matrix.CreateLookAt(
                        viewPosition.ToVector3(),
                        (Vector3F.Forward + viewPosition).ToVector3(),
                        Vector3F.Up.ToVector3()
                    ).ToMatrix4F();

                    // The setting is in degrees. For example, 0 or 200 (about 3.49 rad, above π)
                    // falls back to π/2, which is 90°.
                    float fovYRad = MathHelper.ToRadians(this._context.FieldOfView);
                    if (fovYRad <= 0 || fovYRad > MathHelper.Pi) {
                        fovYRad = MathHelper.PiOver2;
                    }

                    // For example, a 1920×1080 viewport gives about 1.78.
                    float aspectRatio = (float)this.GraphicsDevice.Viewport.Width / (float)this.GraphicsDevice.Viewport.Height;

                    const float nearClip = 0.05f;
                    const float farClip = 10000;

                    // The overlay always uses 60°, so overlay geometry does not change with the
                    // FieldOfView setting.
                    var overlayProj = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(60), aspectRatio, nearClip, farClip).ToMatrix4F();

                    var projection = Matrix.CreatePerspectiveFieldOfView(fovYRad, aspectRatio, nearClip, farClip).ToMatrix4F();

                    var viewProj = Matrix4F.Multiply(view, projection);
                    var overlayViewProj = Matrix4F.Multiply(view, overlayProj);

                    this._context.SetProjectionMatrix(ref viewProj);
                    this._context.SetOverlayMatrix(ref overlayViewProj);

                    // The view is already folded into both combined matrices, so identity is
                    // passed as the view matrix.
                    this._context.SetViewMatrix(ref Matrix4F.Identity);

                    // With both modifiers at 1, xContrast is 0.25 + 0.75 − 1.055 = −0.055 and
                    // xBrightness is 1.055. With both at 0, they are −0.805 and about 0.264.
                    this._context.SetShaderValue("xContrast", 0.25f + Constants.ContrastModifier * 0.75f - 1.055f);
                    this._context.SetShaderValue("xBrightness", 1.055f * (0.25f + Constants.BrightnessModifier * 0.75f));

                    // A NaN, infinite or negative gamma is reset to 1 and written back to
                    // Constants, so the bad value does not recur next frame.
                    if (float.IsNaN(Constants.GammaModifier) || float.IsInfinity(Constants.GammaModifier) || Constants.GammaModifier < 0) {
                        Constants.GammaModifier = 1.0f;
                    }

                    // At gamma 1 this is (2.5/6)/1.01 ≈ 0.4125. The 0.01 keeps the divisor
                    // positive at gamma 0, giving about 41.7.
                    this._context.SetShaderValue("xGamma1", (2.5f / 6.0f) * (1.0f / (0.01f + Constants.GammaModifier)));

                    this._context.SetShaderValue("xSaturation", Constants.SaturationModifier);

                    // True only when sliders are enabled and not force-disabled and at least one
                    // of the four modifiers differs from 1. The shader values above are set either
                    // way.
                    Constants.ColorCorrectionActive = (!Constants.ForceDisableSliders && Constants.SlidersEnabled) && (Constants.ContrastModifier != 1 || Constants.BrightnessModifier != 1 || Constants.GammaModifier != 1 || Constants.SaturationModifier != 1);

                    this._context.PrepareDraw();

                    this._currentGameMode.Draw(ref Matrix4F.Identity, this._context);

                    this._context.EndOfFrame();

                    ClientContext.GpuResources.EndOfFrame(gameTime);
                    GameContext.SystemStatus.EndFrame();

                    ClientContext.PeripheralsManager.Flush();
                }
            } catch (Exception e) {
                Logger.LogCriticalException("Unhandled exception in DornenorGame.Draw", e);

                // The device context's state is reset before the ErrorScreen is loaded and
                // updated, so the next frame can draw it.
                this._context.ResetState();

                if (this._currentGameMode != null) {
                    this._currentGameMode.Dispose();
                }

                this._currentGameMode = new ErrorScreen(e);
                this._currentGameMode.LoadContent(this._context);
                this._currentGameMode.Update(gameTime);
            }

            if (!this._reentrant) {
                throw new Exception();
            }

            this._reentrant = false;
        }

        /// <summary>
        /// GpuResources.BeforePresent runs before base.EndDraw presents the frame. A failure while
        /// presenting is only written to the console and swallowed.
        /// </summary>
        protected override void EndDraw() {
            if (this._isDisposed) {
                throw new ObjectDisposedException("DornenorGame");
            }

            MustBeOnRenderThread.Check();

            if (this._reentrant) {
                throw new Exception("Reentrant EndDraw call");
            }

            this._reentrant = true;

            if (ClientContext.GpuResources == null) {
                throw new NullReferenceException("ClientContext.GpuResources");
            }

            if (this._context == null) {
                throw new NullReferenceException("_context");
            }

            if (this._context.Graphics == null) {
                throw new NullReferenceException("_context.Graphics");
            }

            if (this._context.Graphics.GraphicsDevice == null) {
                throw new NullReferenceException("_context.Graphics.GraphicsDevice");
            }

            ClientContext.GpuResources.BeforePresent(this._context.Graphics.GraphicsDevice);
            using (new TraceScope(TraceKeys.DornenorGame_Present)) {
                try {
                    base.EndDraw();
                } catch (Exception e) {
                    Console.WriteLine(e);
                }
            }

            if (!this._reentrant) {
                throw new Exception();
            }

            this._reentrant = false;
        }

        /// <summary>
        /// A second call throws under an attached debugger; otherwise it passes straight to the
        /// base class. On the first call, the managed resources are released only when disposing.
        /// That means the device context, then the current mode, then the local private server.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (this._isDisposed) {
                if (Debug.IsDebuggerAttached) {
                    throw new ObjectDisposedException("DornenorGame");
                } else {
                    base.Dispose(disposing);
                    return;
                }
            }

            this._isDisposed = true;

            if (disposing) {
                MustBeOnRenderThread.Check();
            }

            if (disposing) {
                if (ClientContext.PeripheralsManager != null) ClientContext.PeripheralsManager.RequestRainbow();

                if (this._context != null) {
                    this._context.Dispose();
                    this._context = null;
                }

                if (this._currentGameMode != null) {
                    this._currentGameMode.Dispose();
                    this._currentGameMode = null;
                }

                if (ClientContext.LocalServerManager != null) ClientContext.LocalServerManager.StopPrivateServer();
            }
            // Runs for both disposing and finalizer calls, so the shortcut keys turned off in
            // Initialize are restored either way.
            AccessibilityKeys.AllowAccessibilityShortcutKeys(true);


            base.Dispose(disposing);
        }
    }
}
