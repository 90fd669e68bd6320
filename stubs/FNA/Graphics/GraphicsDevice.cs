// Stand-in for FNA's Microsoft.Xna.Framework.Graphics GraphicsDevice, PresentationParameters,
// Viewport, GraphicsAdapter, IGraphicsDeviceService and the sampler and texture
// slot collections. The device keeps every state and binding set on it; clearing, drawing and
// presenting draw nothing, as there is no display.
using System;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Graphics {
    public interface IGraphicsDeviceService {
        GraphicsDevice GraphicsDevice { get; }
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
        public int Width { get { return width; } set { width = value; } }
        public int Height { get { return height; } set { height = value; } }

        public Rectangle Bounds {
            get { return new Rectangle(x, y, width, height); }
            set { x = value.X; y = value.Y; width = value.Width; height = value.Height; }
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
        public IntPtr DeviceWindowHandle { get; set; }
        public DepthFormat DepthStencilFormat { get; set; }
        public bool IsFullScreen { get; set; }
        public int MultiSampleCount { get; set; }
        public PresentInterval PresentationInterval { get; set; }
        public RenderTargetUsage RenderTargetUsage { get; set; }
    }

    /// <summary>The one adapter of a headless machine, with a single 1920x1080 mode.</summary>
    public sealed class GraphicsAdapter {
        private static readonly GraphicsAdapter defaultAdapter = new GraphicsAdapter();

        private GraphicsAdapter() {
        }

        public static GraphicsAdapter DefaultAdapter { get { return defaultAdapter; } }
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
        public bool IsDisposed { get; private set; }

        public SamplerStateCollection SamplerStates { get; private set; }
        public TextureCollection Textures { get; private set; }
        public SamplerStateCollection VertexSamplerStates { get; private set; }
        public TextureCollection VertexTextures { get; private set; }
        public IndexBuffer Indices { get; set; }
        public Color BlendFactor { get; set; }
        public int MultiSampleMask { get; set; }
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
        public event EventHandler<EventArgs> DeviceReset;
        public event EventHandler<EventArgs> DeviceResetting;
        public event EventHandler<EventArgs> Disposing;

        public void Clear(ClearOptions options, Color color, float depth, int stencil) {
        }

        public void Present() {
            AssertNotDisposed();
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
            // Only the bindings, viewport and scissor change here, while FNA also resolves the
            // targets being unbound, which builds their mipmaps.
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

        public void DrawInstancedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount, int instanceCount) {
            AssertNotDisposed();
        }

        public void DrawUserPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int primitiveCount, VertexDeclaration vertexDeclaration) where T : struct {
            AssertNotDisposed();
        }

        /// <summary>
        /// Resources created on this device are left undisposed here, while FNA's device also
        /// disposes every resource it tracks.
        /// </summary>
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
