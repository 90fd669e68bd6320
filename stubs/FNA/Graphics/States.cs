// Stand-in for FNA's Microsoft.Xna.Framework.Graphics BlendState, DepthStencilState,
// RasterizerState and SamplerState: state objects that keep their settings. The built-in ones
// (BlendState.Opaque, SamplerState.PointClamp...) cannot be changed, as in XNA.
using System;

namespace Microsoft.Xna.Framework.Graphics {
    /// <summary>
    /// Unlike FNA, whose BlendState exposes its blend factors as settable properties such as
    /// ColorSourceBlend and AlphaDestinationBlend, this stub keeps them in private fields. Only the
    /// built-in states set them, and ColorWriteChannels is the only public setting.
    /// </summary>
    public class BlendState : GraphicsResource {
        private readonly bool builtIn;
        private Blend alphaSourceBlend = Blend.One;
        private Blend alphaDestinationBlend = Blend.Zero;
        private Blend colorSourceBlend = Blend.One;
        private Blend colorDestinationBlend = Blend.Zero;
        private ColorWriteChannels colorWriteChannels = ColorWriteChannels.All;

        public BlendState() {
        }

        private BlendState(string name) {
            Name = name;
            builtIn = true;
        }

        public static readonly BlendState AlphaBlend = Make("BlendState.AlphaBlend", s => {
            s.colorSourceBlend = Blend.One;
            s.alphaSourceBlend = Blend.One;
            s.colorDestinationBlend = Blend.InverseSourceAlpha;
            s.alphaDestinationBlend = Blend.InverseSourceAlpha;
        });

        public static readonly BlendState NonPremultiplied = Make("BlendState.NonPremultiplied", s => {
            s.colorSourceBlend = Blend.SourceAlpha;
            s.alphaSourceBlend = Blend.SourceAlpha;
            s.colorDestinationBlend = Blend.InverseSourceAlpha;
            s.alphaDestinationBlend = Blend.InverseSourceAlpha;
        });

        public static readonly BlendState Opaque = Make("BlendState.Opaque", s => {
            s.colorSourceBlend = Blend.One;
            s.alphaSourceBlend = Blend.One;
            s.colorDestinationBlend = Blend.Zero;
            s.alphaDestinationBlend = Blend.Zero;
        });

        public ColorWriteChannels ColorWriteChannels {
            get { return colorWriteChannels; }
            set { AssertMutable(); colorWriteChannels = value; }
        }

        private static BlendState Make(string name, Action<BlendState> setup) {
            BlendState state = new BlendState(name);
            setup(state);
            return state;
        }

        private void AssertMutable() {
            if (builtIn) {
                throw new InvalidOperationException("You cannot modify a default state object.");
            }
        }
    }

    /// <summary>
    /// Only Default and None are built in here; FNA also offers DepthRead.
    /// </summary>
    public class DepthStencilState : GraphicsResource {
        private readonly bool builtIn;
        private bool depthBufferEnable = true;
        private bool depthBufferWriteEnable = true;
        private bool stencilEnable = false;
        private CompareFunction stencilFunction = CompareFunction.Always;
        private StencilOperation stencilPass = StencilOperation.Keep;
        private int referenceStencil = 0;

        public DepthStencilState() {
        }

        private DepthStencilState(string name) {
            Name = name;
            builtIn = true;
        }

        public static readonly DepthStencilState Default = Make("DepthStencilState.Default", s => {
            s.depthBufferEnable = true;
            s.depthBufferWriteEnable = true;
        });

        public static readonly DepthStencilState None = Make("DepthStencilState.None", s => {
            s.depthBufferEnable = false;
            s.depthBufferWriteEnable = false;
        });

        public bool DepthBufferEnable {
            get { return depthBufferEnable; }
            set { AssertMutable(); depthBufferEnable = value; }
        }

        public bool DepthBufferWriteEnable {
            get { return depthBufferWriteEnable; }
            set { AssertMutable(); depthBufferWriteEnable = value; }
        }

        public bool StencilEnable {
            get { return stencilEnable; }
            set { AssertMutable(); stencilEnable = value; }
        }

        public CompareFunction StencilFunction {
            get { return stencilFunction; }
            set { AssertMutable(); stencilFunction = value; }
        }

        public StencilOperation StencilPass {
            get { return stencilPass; }
            set { AssertMutable(); stencilPass = value; }
        }

        public int ReferenceStencil {
            get { return referenceStencil; }
            set { AssertMutable(); referenceStencil = value; }
        }

        private static DepthStencilState Make(string name, Action<DepthStencilState> setup) {
            DepthStencilState state = new DepthStencilState(name);
            setup(state);
            return state;
        }

        private void AssertMutable() {
            if (builtIn) {
                throw new InvalidOperationException("You cannot modify a default state object.");
            }
        }
    }

    public class RasterizerState : GraphicsResource {
        private readonly bool builtIn;
        private CullMode cullMode = CullMode.CullCounterClockwiseFace;
        private bool scissorTestEnable = false;

        public RasterizerState() {
        }

        private RasterizerState(string name) {
            Name = name;
            builtIn = true;
        }

        /// <summary>
        /// CullCounterClockwise is the only built-in rasterizer state here; FNA also offers
        /// CullNone and CullClockwise.
        /// </summary>
        public static readonly RasterizerState CullCounterClockwise = Make("RasterizerState.CullCounterClockwise", s => {
            s.cullMode = CullMode.CullCounterClockwiseFace;
        });

        public CullMode CullMode {
            get { return cullMode; }
            set { AssertMutable(); cullMode = value; }
        }

        public bool ScissorTestEnable {
            get { return scissorTestEnable; }
            set { AssertMutable(); scissorTestEnable = value; }
        }

        private static RasterizerState Make(string name, Action<RasterizerState> setup) {
            RasterizerState state = new RasterizerState(name);
            setup(state);
            return state;
        }

        private void AssertMutable() {
            if (builtIn) {
                throw new InvalidOperationException("You cannot modify a default state object.");
            }
        }
    }

    /// <summary>
    /// Unlike FNA, this SamplerState has no public constructor and no properties for its filter or
    /// address modes. Only the four built-in states can exist, and their settings cannot be read.
    /// </summary>
    public class SamplerState : GraphicsResource {
        private readonly bool builtIn;
        private TextureAddressMode addressU = TextureAddressMode.Wrap;
        private TextureAddressMode addressV = TextureAddressMode.Wrap;
        private TextureAddressMode addressW = TextureAddressMode.Wrap;
        private TextureFilter filter = TextureFilter.Linear;

        private SamplerState(string name) {
            Name = name;
            builtIn = true;
        }

        public static readonly SamplerState AnisotropicClamp = Make("SamplerState.AnisotropicClamp", s => {
            s.filter = TextureFilter.Anisotropic;
            s.addressU = TextureAddressMode.Clamp;
            s.addressV = TextureAddressMode.Clamp;
            s.addressW = TextureAddressMode.Clamp;
        });

        public static readonly SamplerState LinearClamp = Make("SamplerState.LinearClamp", s => {
            s.filter = TextureFilter.Linear;
            s.addressU = TextureAddressMode.Clamp;
            s.addressV = TextureAddressMode.Clamp;
            s.addressW = TextureAddressMode.Clamp;
        });

        public static readonly SamplerState LinearWrap = Make("SamplerState.LinearWrap", s => {
            s.filter = TextureFilter.Linear;
            s.addressU = TextureAddressMode.Wrap;
            s.addressV = TextureAddressMode.Wrap;
            s.addressW = TextureAddressMode.Wrap;
        });

        public static readonly SamplerState PointClamp = Make("SamplerState.PointClamp", s => {
            s.filter = TextureFilter.Point;
            s.addressU = TextureAddressMode.Clamp;
            s.addressV = TextureAddressMode.Clamp;
            s.addressW = TextureAddressMode.Clamp;
        });

        private static SamplerState Make(string name, Action<SamplerState> setup) {
            SamplerState state = new SamplerState(name);
            setup(state);
            return state;
        }
    }
}
