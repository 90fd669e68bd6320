// Stand-in for FNA's Microsoft.Xna.Framework.Graphics GraphicsDevice, PresentationParameters,
// Viewport, GraphicsAdapter, DisplayMode, IGraphicsDeviceService and the sampler and texture
// slot collections. The device keeps every state and binding set on it; clearing, drawing and
// presenting draw nothing, as there is no display.
using System;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Graphics {
    public interface IGraphicsDeviceService {
        GraphicsDevice GraphicsDevice { get; }
        event EventHandler<EventArgs> DeviceCreated;
        event EventHandler<EventArgs> DeviceDisposing;
        event EventHandler<EventArgs> DeviceReset;
        event EventHandler<EventArgs> DeviceResetting;
    }

    [Serializable]
    public struct Viewport {
        private int x, y, width, height;
        private float minDepth, maxDepth;

        public Viewport(int x, int y, int width, int height) {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
            minDepth = 0f;
            maxDepth = 1f;
        }

        public Viewport(Rectangle bounds) : this(bounds.X, bounds.Y, bounds.Width, bounds.Height) {
        }

        public int X { get { return x; } set { x = value; } }
        public int Y { get { return y; } set { y = value; } }
        public int Width { get { return width; } set { width = value; } }
        public int Height { get { return height; } set { height = value; } }
        public float MinDepth { get { return minDepth; } set { minDepth = value; } }
        public float MaxDepth { get { return maxDepth; } set { maxDepth = value; } }

        public float AspectRatio {
            get { return (height == 0 || width == 0) ? 0f : (float)width / height; }
        }

        public Rectangle Bounds {
            get { return new Rectangle(x, y, width, height); }
            set { x = value.X; y = value.Y; width = value.Width; height = value.Height; }
        }

        public Rectangle TitleSafeArea { get { return Bounds; } }

        /// <summary>Object space to screen space: x, y in pixels and z in MinDepth..MaxDepth.</summary>
        public Vector3 Project(Vector3 source, Matrix projection, Matrix view, Matrix world) {
            Matrix m = world * view * projection;
            Vector4 v = Vector4.Transform(source, m);
            if (v.W != 0f && v.W != 1f) {
                v /= v.W;
            }
            return new Vector3(
                (v.X + 1f) * 0.5f * width + x,
                (-v.Y + 1f) * 0.5f * height + y,
                v.Z * (maxDepth - minDepth) + minDepth);
        }

        /// <summary>Screen space back to object space, the inverse of Project.</summary>
        public Vector3 Unproject(Vector3 source, Matrix projection, Matrix view, Matrix world) {
            Matrix m = Matrix.Invert(world * view * projection);
            Vector3 s = new Vector3(
                (source.X - x) / width * 2f - 1f,
                -((source.Y - y) / height * 2f - 1f),
                (source.Z - minDepth) / (maxDepth - minDepth));
            Vector4 v = Vector4.Transform(s, m);
            if (v.W != 0f && v.W != 1f) {
                v /= v.W;
            }
            return new Vector3(v.X, v.Y, v.Z);
        }

        public override string ToString() {
            return "{X:" + x + " Y:" + y + " Width:" + width + " Height:" + height + " MinDepth:" + minDepth + " MaxDepth:" + maxDepth + "}";
        }
    }

    public class PresentationParameters {
        public PresentationParameters() {
            BackBufferFormat = SurfaceFormat.Color;
            BackBufferWidth = GraphicsDeviceManager.DefaultBackBufferWidth;
            BackBufferHeight = GraphicsDeviceManager.DefaultBackBufferHeight;
            DepthStencilFormat = DepthFormat.None;
            PresentationInterval = PresentInterval.Default;
            RenderTargetUsage = RenderTargetUsage.DiscardContents;
        }

        public SurfaceFormat BackBufferFormat { get; set; }
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public Rectangle Bounds { get { return new Rectangle(0, 0, BackBufferWidth, BackBufferHeight); } }
        public IntPtr DeviceWindowHandle { get; set; }
        public DepthFormat DepthStencilFormat { get; set; }
        public bool IsFullScreen { get; set; }
        public int MultiSampleCount { get; set; }
        public PresentInterval PresentationInterval { get; set; }
        public RenderTargetUsage RenderTargetUsage { get; set; }

        public PresentationParameters Clone() {
            return (PresentationParameters)MemberwiseClone();
        }
    }

    public class DisplayMode {
        internal DisplayMode(int width, int height, SurfaceFormat format) {
            Width = width;
            Height = height;
            Format = format;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public SurfaceFormat Format { get; private set; }
        public float AspectRatio { get { return (float)Width / Height; } }
        public Rectangle TitleSafeArea { get { return new Rectangle(0, 0, Width, Height); } }

        public override string ToString() {
            return "{Width:" + Width + " Height:" + Height + " Format:" + Format + "}";
        }
    }

    /// <summary>The one adapter of a headless machine, with a single 1920x1080 mode.</summary>
    public sealed class GraphicsAdapter {
        private static readonly GraphicsAdapter defaultAdapter = new GraphicsAdapter();
        private readonly DisplayMode mode = new DisplayMode(1920, 1080, SurfaceFormat.Color);

        private GraphicsAdapter() {
        }

        public static GraphicsAdapter DefaultAdapter { get { return defaultAdapter; } }
        public static IList<GraphicsAdapter> Adapters { get { return new[] { defaultAdapter }; } }
        public DisplayMode CurrentDisplayMode { get { return mode; } }
        public IEnumerable<DisplayMode> SupportedDisplayModes { get { return new[] { mode }; } }
        public string Description { get { return "Headless"; } }
        public string DeviceName { get { return "Headless"; } }
        public bool IsDefaultAdapter { get { return true; } }
        public bool IsWideScreen { get { return true; } }
    }

    public sealed class SamplerStateCollection {
        private readonly SamplerState[] samplers;

        internal SamplerStateCollection(int count) {
            samplers = new SamplerState[count];
            for (int i = 0; i < count; i++) {
                samplers[i] = SamplerState.LinearWrap;
            }
        }

        public SamplerState this[int index] {
            get { return samplers[index]; }
            set {
                if (value == null) {
                    throw new ArgumentNullException("value");
                }
                samplers[index] = value;
            }
        }
    }

    public sealed class TextureCollection {
        private readonly Texture[] textures;

        internal TextureCollection(int count) {
            textures = new Texture[count];
        }

        public Texture this[int index] {
            get { return textures[index]; }
            set { textures[index] = value; }
        }
    }

    public class GraphicsDevice : IDisposable {
        public const int MaxTextureSlots = 16;
        public const int MaxVertexTextureSlots = 4;

        private readonly List<VertexBufferBinding> vertexBuffers = new List<VertexBufferBinding>();
        private readonly List<RenderTargetBinding> renderTargets = new List<RenderTargetBinding>();
        private BlendState blendState = BlendState.Opaque;
        private DepthStencilState depthStencilState = DepthStencilState.Default;
        private RasterizerState rasterizerState = RasterizerState.CullCounterClockwise;
        private Viewport viewport;

        public GraphicsDevice(GraphicsAdapter adapter, GraphicsProfile graphicsProfile, PresentationParameters presentationParameters) {
            if (presentationParameters == null) {
                throw new ArgumentNullException("presentationParameters");
            }
            Adapter = adapter ?? GraphicsAdapter.DefaultAdapter;
            GraphicsProfile = graphicsProfile;
            PresentationParameters = presentationParameters;
            SamplerStates = new SamplerStateCollection(MaxTextureSlots);
            Textures = new TextureCollection(MaxTextureSlots);
            VertexSamplerStates = new SamplerStateCollection(MaxVertexTextureSlots);
            VertexTextures = new TextureCollection(MaxVertexTextureSlots);
            BlendFactor = Color.White;
            MultiSampleMask = -1;
            ResetViewportAndScissor();
        }

        public GraphicsAdapter Adapter { get; private set; }
        public GraphicsProfile GraphicsProfile { get; private set; }
        public PresentationParameters PresentationParameters { get; private set; }
        public DisplayMode DisplayMode { get { return Adapter.CurrentDisplayMode; } }
        public GraphicsDeviceStatus GraphicsDeviceStatus { get { return GraphicsDeviceStatus.Normal; } }
        public bool IsDisposed { get; private set; }

        public SamplerStateCollection SamplerStates { get; private set; }
        public TextureCollection Textures { get; private set; }
        public SamplerStateCollection VertexSamplerStates { get; private set; }
        public TextureCollection VertexTextures { get; private set; }
        public IndexBuffer Indices { get; set; }
        public Color BlendFactor { get; set; }
        public int MultiSampleMask { get; set; }
        public int ReferenceStencil { get; set; }
        public Rectangle ScissorRectangle { get; set; }

        public BlendState BlendState {
            get { return blendState; }
            set {
                if (value == null) {
                    throw new ArgumentNullException("value");
                }
                blendState = value;
            }
        }

        public DepthStencilState DepthStencilState {
            get { return depthStencilState; }
            set {
                if (value == null) {
                    throw new ArgumentNullException("value");
                }
                depthStencilState = value;
            }
        }

        public RasterizerState RasterizerState {
            get { return rasterizerState; }
            set {
                if (value == null) {
                    throw new ArgumentNullException("value");
                }
                rasterizerState = value;
            }
        }

        public Viewport Viewport {
            get { return viewport; }
            set { viewport = value; }
        }

        public event EventHandler<EventArgs> DeviceLost;
        public event EventHandler<EventArgs> DeviceReset;
        public event EventHandler<EventArgs> DeviceResetting;
        public event EventHandler<EventArgs> Disposing;

        public void Clear(Color color) {
        }

        public void Clear(ClearOptions options, Color color, float depth, int stencil) {
        }

        public void Clear(ClearOptions options, Vector4 color, float depth, int stencil) {
        }

        public void Present() {
            AssertNotDisposed();
        }

        public void Reset() {
            Reset(PresentationParameters);
        }

        public void Reset(PresentationParameters presentationParameters) {
            if (presentationParameters == null) {
                throw new ArgumentNullException("presentationParameters");
            }
            if (DeviceResetting != null) {
                DeviceResetting(this, EventArgs.Empty);
            }
            PresentationParameters = presentationParameters;
            if (renderTargets.Count == 0) {
                ResetViewportAndScissor();
            }
            if (DeviceReset != null) {
                DeviceReset(this, EventArgs.Empty);
            }
        }

        public void SetVertexBuffer(VertexBuffer vertexBuffer) {
            SetVertexBuffer(vertexBuffer, 0);
        }

        public void SetVertexBuffer(VertexBuffer vertexBuffer, int vertexOffset) {
            vertexBuffers.Clear();
            if (vertexBuffer != null) {
                vertexBuffers.Add(new VertexBufferBinding(vertexBuffer, vertexOffset));
            }
        }

        public void SetVertexBuffers(params VertexBufferBinding[] vertexBuffers) {
            this.vertexBuffers.Clear();
            if (vertexBuffers != null) {
                this.vertexBuffers.AddRange(vertexBuffers);
            }
        }

        public VertexBufferBinding[] GetVertexBuffers() {
            return vertexBuffers.ToArray();
        }

        /// <summary>Binds a render target (null for the back buffer); the viewport takes its size.</summary>
        public void SetRenderTarget(RenderTarget2D renderTarget) {
            if (renderTarget == null) {
                SetRenderTargets(null);
            } else {
                SetRenderTargets(new RenderTargetBinding(renderTarget));
            }
        }

        public void SetRenderTargets(params RenderTargetBinding[] renderTargets) {
            this.renderTargets.Clear();
            if (renderTargets == null || renderTargets.Length == 0) {
                ResetViewportAndScissor();
                return;
            }
            this.renderTargets.AddRange(renderTargets);
            IRenderTarget first = (IRenderTarget)renderTargets[0].RenderTarget;
            viewport = new Viewport(0, 0, first.Width, first.Height);
            ScissorRectangle = viewport.Bounds;
        }

        public RenderTargetBinding[] GetRenderTargets() {
            return renderTargets.ToArray();
        }

        public void DrawPrimitives(PrimitiveType primitiveType, int vertexStart, int primitiveCount) {
            AssertNotDisposed();
        }

        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount) {
            AssertNotDisposed();
        }

        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int startIndex, int primitiveCount) {
            AssertNotDisposed();
        }

        public void DrawInstancedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount, int instanceCount) {
            AssertNotDisposed();
        }

        public void DrawUserPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int primitiveCount) where T : struct, IVertexType {
            AssertNotDisposed();
        }

        public void DrawUserPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int primitiveCount, VertexDeclaration vertexDeclaration) where T : struct {
            AssertNotDisposed();
        }

        public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices, short[] indexData, int indexOffset, int primitiveCount) where T : struct, IVertexType {
            AssertNotDisposed();
        }

        public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices, int[] indexData, int indexOffset, int primitiveCount) where T : struct, IVertexType {
            AssertNotDisposed();
        }

        public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices, short[] indexData, int indexOffset, int primitiveCount, VertexDeclaration vertexDeclaration) where T : struct {
            AssertNotDisposed();
        }

        public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices, int[] indexData, int indexOffset, int primitiveCount, VertexDeclaration vertexDeclaration) where T : struct {
            AssertNotDisposed();
        }

        public void Dispose() {
            if (IsDisposed) {
                return;
            }
            if (Disposing != null) {
                Disposing(this, EventArgs.Empty);
            }
            IsDisposed = true;
            GC.SuppressFinalize(this);
        }

        private void ResetViewportAndScissor() {
            viewport = new Viewport(0, 0, PresentationParameters.BackBufferWidth, PresentationParameters.BackBufferHeight);
            ScissorRectangle = viewport.Bounds;
        }

        private void AssertNotDisposed() {
            if (IsDisposed) {
                throw new ObjectDisposedException("GraphicsDevice");
            }
        }
    }
}
