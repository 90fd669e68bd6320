// Stand-in for FNA's Microsoft.Xna.Framework.GraphicsDeviceManager and IGraphicsDeviceManager:
// keeps the preferred back-buffer settings and creates the headless GraphicsDevice that Game uses.
using System;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework {
    public interface IGraphicsDeviceManager {
        bool BeginDraw();
        void CreateDevice();
        void EndDraw();
    }

    public class GraphicsDeviceManager : IGraphicsDeviceService, IGraphicsDeviceManager, IDisposable {
        public static readonly int DefaultBackBufferWidth = 800;
        public static readonly int DefaultBackBufferHeight = 480;

        private readonly Game game;
        private GraphicsDevice graphicsDevice;
        private bool disposed;

        public GraphicsDeviceManager(Game game) {
            if (game == null) {
                throw new ArgumentNullException("game", "Game cannot be null!");
            }
            this.game = game;
            GraphicsProfile = GraphicsProfile.HiDef;
            PreferredBackBufferWidth = DefaultBackBufferWidth;
            PreferredBackBufferHeight = DefaultBackBufferHeight;
            PreferredBackBufferFormat = SurfaceFormat.Color;
            PreferredDepthStencilFormat = DepthFormat.Depth24;
            SynchronizeWithVerticalRetrace = true;
            // Unlike FNA, the manager is handed to the game only through this field. It is not
            // added to game.Services as an IGraphicsDeviceService or an IGraphicsDeviceManager.
            game.graphicsDeviceManager = this;
        }

        public GraphicsDevice GraphicsDevice { get { return graphicsDevice; } }
        public GraphicsProfile GraphicsProfile { get; set; }
        public bool IsFullScreen { get; set; }
        public bool PreferMultiSampling { get; set; }
        public int PreferredBackBufferWidth { get; set; }
        public int PreferredBackBufferHeight { get; set; }
        public SurfaceFormat PreferredBackBufferFormat { get; set; }
        public DepthFormat PreferredDepthStencilFormat { get; set; }
        public bool SynchronizeWithVerticalRetrace { get; set; }

        public event EventHandler<EventArgs> DeviceCreated;
        public event EventHandler<EventArgs> DeviceDisposing;
        public event EventHandler<EventArgs> DeviceReset;
        public event EventHandler<EventArgs> DeviceResetting;
        public event EventHandler<PreparingDeviceSettingsEventArgs> PreparingDeviceSettings;
        public event EventHandler<EventArgs> Disposed;

        /// <summary>Applies the preferred settings: the device's back buffer and the window take the new size.</summary>
        public void ApplyChanges() {
            if (graphicsDevice == null) {
                CreateDevice();
                return;
            }
            PresentationParameters pp = BuildParameters();
            if (DeviceResetting != null) {
                DeviceResetting(this, EventArgs.Empty);
            }
            graphicsDevice.Reset(pp);
            game.Window.SetClientSize(pp.BackBufferWidth, pp.BackBufferHeight);
            if (DeviceReset != null) {
                DeviceReset(this, EventArgs.Empty);
            }
        }

        public void ToggleFullScreen() {
            IsFullScreen = !IsFullScreen;
            ApplyChanges();
        }

        void IGraphicsDeviceManager.CreateDevice() {
            CreateDevice();
        }

        bool IGraphicsDeviceManager.BeginDraw() {
            return graphicsDevice != null;
        }

        void IGraphicsDeviceManager.EndDraw() {
            if (graphicsDevice != null) {
                graphicsDevice.Present();
            }
        }

        private void CreateDevice() {
            if (graphicsDevice != null) {
                return;
            }
            PresentationParameters pp = BuildParameters();
            GraphicsDeviceInformation info = new GraphicsDeviceInformation {
                Adapter = GraphicsAdapter.DefaultAdapter,
                GraphicsProfile = GraphicsProfile,
                PresentationParameters = pp
            };
            if (PreparingDeviceSettings != null) {
                PreparingDeviceSettings(this, new PreparingDeviceSettingsEventArgs(info));
            }
            graphicsDevice = new GraphicsDevice(info.Adapter, info.GraphicsProfile, info.PresentationParameters);
            graphicsDevice.Disposing += OnDeviceDisposing;
            game.Window.SetClientSize(pp.BackBufferWidth, pp.BackBufferHeight);
            if (DeviceCreated != null) {
                DeviceCreated(this, EventArgs.Empty);
            }
        }

        private void OnDeviceDisposing(object sender, EventArgs e) {
            if (DeviceDisposing != null) {
                DeviceDisposing(this, e);
            }
        }

        private PresentationParameters BuildParameters() {
            return new PresentationParameters {
                BackBufferWidth = PreferredBackBufferWidth,
                BackBufferHeight = PreferredBackBufferHeight,
                BackBufferFormat = PreferredBackBufferFormat,
                DepthStencilFormat = PreferredDepthStencilFormat,
                IsFullScreen = IsFullScreen,
                MultiSampleCount = PreferMultiSampling ? 4 : 0,
                PresentationInterval = SynchronizeWithVerticalRetrace ? PresentInterval.One : PresentInterval.Immediate,
                DeviceWindowHandle = game.Window.Handle
            };
        }

        public void Dispose() {
            if (disposed) {
                return;
            }
            if (graphicsDevice != null) {
                graphicsDevice.Dispose();
                graphicsDevice = null;
            }
            disposed = true;
            if (Disposed != null) {
                Disposed(this, EventArgs.Empty);
            }
        }
    }

    public class GraphicsDeviceInformation {
        public GraphicsAdapter Adapter { get; set; }
        public GraphicsProfile GraphicsProfile { get; set; }
        public PresentationParameters PresentationParameters { get; set; }
    }

    public class PreparingDeviceSettingsEventArgs : EventArgs {
        public PreparingDeviceSettingsEventArgs(GraphicsDeviceInformation graphicsDeviceInformation) {
            GraphicsDeviceInformation = graphicsDeviceInformation;
        }

        public GraphicsDeviceInformation GraphicsDeviceInformation { get; private set; }
    }
}
