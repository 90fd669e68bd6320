// Stand-in for FNA's Microsoft.Xna.Framework.Game, GameTime and FNALoggerEXT. Run() drives the
// real loop (Initialize, LoadContent, then Update and Draw at the fixed or variable step the game
// chose, until Exit) without opening a window or touching a graphics driver.
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework {
    /// <summary>Where FNA sends its own log lines; the game may replace each action.</summary>
    public static class FNALoggerEXT {
        public static Action<string> LogInfo = Console.WriteLine;
        public static Action<string> LogWarn = Console.WriteLine;
        public static Action<string> LogError = Console.Error.WriteLine;
    }

    public class GameTime {
        public TimeSpan TotalGameTime { get; set; }
        public TimeSpan ElapsedGameTime { get; set; }
        public bool IsRunningSlowly { get; set; }

        public GameTime() {
            TotalGameTime = TimeSpan.Zero;
            ElapsedGameTime = TimeSpan.Zero;
        }
    }

    public class Game : IDisposable {
        // As in FNA: after this many fixed steps behind, the clock stops trying to catch up.
        private const int MaxFixedStepsPerTick = 5;

        private readonly GameComponentCollection components = new GameComponentCollection();
        // The GraphicsDeviceManager made for this game registers itself here.
        internal IGraphicsDeviceManager graphicsDeviceManager;
        private readonly GameWindow window = new GameWindow();
        private readonly GameTime gameTime = new GameTime();
        private readonly Stopwatch gameTimer = new Stopwatch();

        /// <summary>
        /// Fixed at 166667 ticks, about 16.67 ms or 60 updates a second, and nothing here can
        /// change it, unlike FNA's Game, which lets the game set it through TargetElapsedTime.
        /// </summary>
        private TimeSpan targetElapsedTime = TimeSpan.FromTicks(166667);
        private TimeSpan inactiveSleepTime = TimeSpan.FromMilliseconds(20);
        private TimeSpan maxElapsedTime = TimeSpan.FromMilliseconds(500);
        private TimeSpan accumulatedElapsedTime;
        private long previousTicks;
        private bool hasInitialized;
        private bool suppressDraw;
        private bool isDisposed;
        private bool runApplication;

        public Game() {
            runApplication = true;
            IsFixedTimeStep = true;
            IsActive = true;
        }

        ~Game() {
            Dispose(false);
        }
        public GameWindow Window { get { return window; } }
        public bool IsFixedTimeStep { get; set; }
        public bool IsMouseVisible { get; set; }
        public bool IsActive { get; internal set; }

        /// <summary>The device of the registered GraphicsDeviceManager, once it has been created.</summary>
        public GraphicsDevice GraphicsDevice {
            get {
                IGraphicsDeviceService service = (IGraphicsDeviceService)graphicsDeviceManager;
                if (service == null) {
                    throw new InvalidOperationException("No Graphics Device Service");
                }
                return service.GraphicsDevice;
            }
        }
        public event EventHandler<EventArgs> Disposed;
        public event EventHandler<EventArgs> Exiting;

        /// <summary>
        /// Runs the game until Exit. A missing graphics or audio device goes to
        /// ShowMissingRequirementMessage, and is thrown on only when that returns false.
        /// </summary>
        public void Run() {
            AssertNotDisposed();
            try {
                if (!hasInitialized) {
                    DoInitialize();
                    hasInitialized = true;
                }

                BeginRun();
                gameTimer.Restart();
                previousTicks = 0;
                accumulatedElapsedTime = TimeSpan.Zero;
                while (runApplication) {
                    Tick();
                }
                OnExiting(this, EventArgs.Empty);
                EndRun();
            } catch (NoSuitableGraphicsDeviceException e) {
                if (!ShowMissingRequirementMessage(e)) {
                    throw;
                }
            } catch (Audio.NoAudioHardwareException e) {
                if (!ShowMissingRequirementMessage(e)) {
                    throw;
                }
            }
        }

        /// <summary>Runs initialisation if needed and then exactly one update and draw.</summary>
        public void RunOneFrame() {
            AssertNotDisposed();
            if (!hasInitialized) {
                DoInitialize();
                gameTimer.Restart();
                hasInitialized = true;
            }
            Tick();
        }

        /// <summary>Asks the loop to stop once the current frame's update has finished; that frame is not drawn.</summary>
        public void Exit() {
            runApplication = false;
            suppressDraw = true;
        }

        public void Tick() {
            if (!IsActive && inactiveSleepTime > TimeSpan.Zero) {
                Thread.Sleep(inactiveSleepTime);
            }

            while (true) {
                long currentTicks = gameTimer.Elapsed.Ticks;
                accumulatedElapsedTime += TimeSpan.FromTicks(currentTicks - previousTicks);
                previousTicks = currentTicks;

                if (!IsFixedTimeStep || accumulatedElapsedTime >= targetElapsedTime) {
                    break;
                }
                TimeSpan wait = targetElapsedTime - accumulatedElapsedTime;
                if (wait.TotalMilliseconds >= 2.0) {
                    Thread.Sleep((int)(wait.TotalMilliseconds - 1.0));
                } else {
                    Thread.Sleep(0);
                }
            }

            if (accumulatedElapsedTime > maxElapsedTime) {
                accumulatedElapsedTime = maxElapsedTime;
            }

            if (IsFixedTimeStep) {
                gameTime.ElapsedGameTime = targetElapsedTime;
                int stepCount = 0;
                while (accumulatedElapsedTime >= targetElapsedTime && runApplication) {
                    gameTime.TotalGameTime += targetElapsedTime;
                    accumulatedElapsedTime -= targetElapsedTime;
                    stepCount++;
                    Update(gameTime);
                    if (stepCount >= MaxFixedStepsPerTick) {
                        // Too far behind: drop the backlog rather than spiral.
                        accumulatedElapsedTime = TimeSpan.Zero;
                        break;
                    }
                }
                gameTime.IsRunningSlowly = stepCount > 1;
            } else {
                gameTime.ElapsedGameTime = accumulatedElapsedTime;
                gameTime.TotalGameTime += accumulatedElapsedTime;
                gameTime.IsRunningSlowly = false;
                accumulatedElapsedTime = TimeSpan.Zero;
                Update(gameTime);
            }

            if (suppressDraw) {
                suppressDraw = false;
            } else if (BeginDraw()) {
                Draw(gameTime);
                EndDraw();
            }
        }

        protected virtual void Initialize() {
            foreach (IGameComponent component in components.ToArray()) {
                component.Initialize();
            }
            LoadContent();
        }

        protected virtual void LoadContent() {
        }

        protected virtual void BeginRun() {
        }

        protected virtual void EndRun() {
        }

        protected virtual void Update(GameTime gameTime) {
            // Components are updated in the order they sit in the collection, and UpdateOrder is
            // never consulted, unlike FNA, which updates enabled components sorted by UpdateOrder.
            foreach (IGameComponent component in components.ToArray()) {
                IUpdateable updateable = component as IUpdateable;
                if (updateable != null && updateable.Enabled) {
                    updateable.Update(gameTime);
                }
            }
        }

        protected virtual bool BeginDraw() {
            IGraphicsDeviceManager manager = graphicsDeviceManager;
            return manager == null || manager.BeginDraw();
        }

        protected virtual void Draw(GameTime gameTime) {
            // Components are likewise drawn in collection order rather than sorted by DrawOrder as
            // in FNA.
            foreach (IGameComponent component in components.ToArray()) {
                IDrawable drawable = component as IDrawable;
                if (drawable != null && drawable.Visible) {
                    drawable.Draw(gameTime);
                }
            }
        }

        /// <summary>Presents the frame: with no window there is nothing to show.</summary>
        protected virtual void EndDraw() {
            IGraphicsDeviceManager manager = graphicsDeviceManager;
            if (manager != null) {
                manager.EndDraw();
            }
        }

        /// <summary>FNA shows a message box here; with no display the message goes to the error log.</summary>
        protected virtual bool ShowMissingRequirementMessage(Exception exception) {
            FNALoggerEXT.LogError(exception == null ? "Missing requirement" : exception.ToString());
            return true;
        }

        protected virtual void OnExiting(object sender, EventArgs args) {
            if (Exiting != null) {
                Exiting(this, args);
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
            if (Disposed != null) {
                Disposed(this, EventArgs.Empty);
            }
        }

        protected virtual void Dispose(bool disposing) {
            if (isDisposed) {
                return;
            }
            if (disposing) {
                foreach (IGameComponent component in components.ToArray()) {
                    IDisposable disposable = component as IDisposable;
                    if (disposable != null) {
                        disposable.Dispose();
                    }
                }
                IGraphicsDeviceManager manager = graphicsDeviceManager;
                IDisposable disposableManager = manager as IDisposable;
                if (disposableManager != null) {
                    disposableManager.Dispose();
                }
            }
            isDisposed = true;
        }

        private void DoInitialize() {
            IGraphicsDeviceManager manager = graphicsDeviceManager;
            if (manager != null) {
                manager.CreateDevice();
            }
            Initialize();
        }

        [DebuggerNonUserCode]
        private void AssertNotDisposed() {
            if (isDisposed) {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
