// Stand-in for FNA's Microsoft.Xna.Framework.Graphics BlendState, DepthStencilState,
// RasterizerState and SamplerState: state objects that keep their settings. The built-in ones
// (BlendState.Opaque, SamplerState.PointClamp...) cannot be changed, as in XNA.
using System;

namespace Microsoft.Xna.Framework.Graphics {
    public class BlendState : GraphicsResource {
        private readonly bool builtIn;
        private Blend alphaSourceBlend = Blend.One;
        private Blend alphaDestinationBlend = Blend.Zero;
        private BlendFunction alphaBlendFunction = BlendFunction.Add;
        private Blend colorSourceBlend = Blend.One;
        private Blend colorDestinationBlend = Blend.Zero;
        private BlendFunction colorBlendFunction = BlendFunction.Add;
        private ColorWriteChannels colorWriteChannels = ColorWriteChannels.All;
        private ColorWriteChannels colorWriteChannels1 = ColorWriteChannels.All;
        private ColorWriteChannels colorWriteChannels2 = ColorWriteChannels.All;
        private ColorWriteChannels colorWriteChannels3 = ColorWriteChannels.All;
        private Color blendFactor = Color.White;
        private int multiSampleMask = -1;

        public BlendState() {
        }

        private BlendState(string name) {
            Name = name;
            builtIn = true;
        }

        public static readonly BlendState Additive = Make("BlendState.Additive", s => {
            s.colorSourceBlend = Blend.SourceAlpha;
            s.alphaSourceBlend = Blend.SourceAlpha;
            s.colorDestinationBlend = Blend.One;
            s.alphaDestinationBlend = Blend.One;
        });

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

        public Blend AlphaSourceBlend {
            get { return alphaSourceBlend; }
            set { AssertMutable(); alphaSourceBlend = value; }
        }

        public Blend AlphaDestinationBlend {
            get { return alphaDestinationBlend; }
            set { AssertMutable(); alphaDestinationBlend = value; }
        }

        public BlendFunction AlphaBlendFunction {
            get { return alphaBlendFunction; }
            set { AssertMutable(); alphaBlendFunction = value; }
        }

        public Blend ColorSourceBlend {
            get { return colorSourceBlend; }
            set { AssertMutable(); colorSourceBlend = value; }
        }

        public Blend ColorDestinationBlend {
            get { return colorDestinationBlend; }
            set { AssertMutable(); colorDestinationBlend = value; }
        }

        public BlendFunction ColorBlendFunction {
            get { return colorBlendFunction; }
            set { AssertMutable(); colorBlendFunction = value; }
        }

        public ColorWriteChannels ColorWriteChannels {
            get { return colorWriteChannels; }
            set { AssertMutable(); colorWriteChannels = value; }
        }

        public ColorWriteChannels ColorWriteChannels1 {
            get { return colorWriteChannels1; }
            set { AssertMutable(); colorWriteChannels1 = value; }
        }

        public ColorWriteChannels ColorWriteChannels2 {
            get { return colorWriteChannels2; }
            set { AssertMutable(); colorWriteChannels2 = value; }
        }

        public ColorWriteChannels ColorWriteChannels3 {
            get { return colorWriteChannels3; }
            set { AssertMutable(); colorWriteChannels3 = value; }
        }

        public Color BlendFactor {
            get { return blendFactor; }
            set { AssertMutable(); blendFactor = value; }
        }

        public int MultiSampleMask {
            get { return multiSampleMask; }
            set { AssertMutable(); multiSampleMask = value; }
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

    public class DepthStencilState : GraphicsResource {
        private readonly bool builtIn;
        private bool depthBufferEnable = true;
        private bool depthBufferWriteEnable = true;
        private CompareFunction depthBufferFunction = CompareFunction.LessEqual;
        private bool stencilEnable = false;
        private CompareFunction stencilFunction = CompareFunction.Always;
        private StencilOperation stencilPass = StencilOperation.Keep;
        private StencilOperation stencilFail = StencilOperation.Keep;
        private StencilOperation stencilDepthBufferFail = StencilOperation.Keep;
        private bool twoSidedStencilMode = false;
        private CompareFunction counterClockwiseStencilFunction = CompareFunction.Always;
        private StencilOperation counterClockwiseStencilPass = StencilOperation.Keep;
        private StencilOperation counterClockwiseStencilFail = StencilOperation.Keep;
        private StencilOperation counterClockwiseStencilDepthBufferFail = StencilOperation.Keep;
        private int stencilMask = int.MaxValue;
        private int stencilWriteMask = int.MaxValue;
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

        public static readonly DepthStencilState DepthRead = Make("DepthStencilState.DepthRead", s => {
            s.depthBufferEnable = true;
            s.depthBufferWriteEnable = false;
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

        public CompareFunction DepthBufferFunction {
            get { return depthBufferFunction; }
            set { AssertMutable(); depthBufferFunction = value; }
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

        public StencilOperation StencilFail {
            get { return stencilFail; }
            set { AssertMutable(); stencilFail = value; }
        }

        public StencilOperation StencilDepthBufferFail {
            get { return stencilDepthBufferFail; }
            set { AssertMutable(); stencilDepthBufferFail = value; }
        }

        public bool TwoSidedStencilMode {
            get { return twoSidedStencilMode; }
            set { AssertMutable(); twoSidedStencilMode = value; }
        }

        public CompareFunction CounterClockwiseStencilFunction {
            get { return counterClockwiseStencilFunction; }
            set { AssertMutable(); counterClockwiseStencilFunction = value; }
        }

        public StencilOperation CounterClockwiseStencilPass {
            get { return counterClockwiseStencilPass; }
            set { AssertMutable(); counterClockwiseStencilPass = value; }
        }

        public StencilOperation CounterClockwiseStencilFail {
            get { return counterClockwiseStencilFail; }
            set { AssertMutable(); counterClockwiseStencilFail = value; }
        }

        public StencilOperation CounterClockwiseStencilDepthBufferFail {
            get { return counterClockwiseStencilDepthBufferFail; }
            set { AssertMutable(); counterClockwiseStencilDepthBufferFail = value; }
        }

        public int StencilMask {
            get { return stencilMask; }
            set { AssertMutable(); stencilMask = value; }
        }

        public int StencilWriteMask {
            get { return stencilWriteMask; }
            set { AssertMutable(); stencilWriteMask = value; }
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
        private FillMode fillMode = FillMode.Solid;
        private float depthBias = 0f;
        private float slopeScaleDepthBias = 0f;
        private bool multiSampleAntiAlias = true;
        private bool scissorTestEnable = false;

        public RasterizerState() {
        }

        private RasterizerState(string name) {
            Name = name;
            builtIn = true;
        }

        public static readonly RasterizerState CullClockwise = Make("RasterizerState.CullClockwise", s => {
            s.cullMode = CullMode.CullClockwiseFace;
        });

        public static readonly RasterizerState CullCounterClockwise = Make("RasterizerState.CullCounterClockwise", s => {
            s.cullMode = CullMode.CullCounterClockwiseFace;
        });

        public static readonly RasterizerState CullNone = Make("RasterizerState.CullNone", s => {
            s.cullMode = CullMode.None;
        });

        public CullMode CullMode {
            get { return cullMode; }
            set { AssertMutable(); cullMode = value; }
        }

        public FillMode FillMode {
            get { return fillMode; }
            set { AssertMutable(); fillMode = value; }
        }

        public float DepthBias {
            get { return depthBias; }
            set { AssertMutable(); depthBias = value; }
        }

        public float SlopeScaleDepthBias {
            get { return slopeScaleDepthBias; }
            set { AssertMutable(); slopeScaleDepthBias = value; }
        }

        public bool MultiSampleAntiAlias {
            get { return multiSampleAntiAlias; }
            set { AssertMutable(); multiSampleAntiAlias = value; }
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

    public class SamplerState : GraphicsResource {
        private readonly bool builtIn;
        private TextureAddressMode addressU = TextureAddressMode.Wrap;
        private TextureAddressMode addressV = TextureAddressMode.Wrap;
        private TextureAddressMode addressW = TextureAddressMode.Wrap;
        private TextureFilter filter = TextureFilter.Linear;
        private int maxAnisotropy = 4;
        private int maxMipLevel = 0;
        private float mipMapLevelOfDetailBias = 0f;

        public SamplerState() {
        }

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

        public static readonly SamplerState AnisotropicWrap = Make("SamplerState.AnisotropicWrap", s => {
            s.filter = TextureFilter.Anisotropic;
            s.addressU = TextureAddressMode.Wrap;
            s.addressV = TextureAddressMode.Wrap;
            s.addressW = TextureAddressMode.Wrap;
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

        public static readonly SamplerState PointWrap = Make("SamplerState.PointWrap", s => {
            s.filter = TextureFilter.Point;
            s.addressU = TextureAddressMode.Wrap;
            s.addressV = TextureAddressMode.Wrap;
            s.addressW = TextureAddressMode.Wrap;
        });

        public TextureAddressMode AddressU {
            get { return addressU; }
            set { AssertMutable(); addressU = value; }
        }

        public TextureAddressMode AddressV {
            get { return addressV; }
            set { AssertMutable(); addressV = value; }
        }

        public TextureAddressMode AddressW {
            get { return addressW; }
            set { AssertMutable(); addressW = value; }
        }

        public TextureFilter Filter {
            get { return filter; }
            set { AssertMutable(); filter = value; }
        }

        public int MaxAnisotropy {
            get { return maxAnisotropy; }
            set { AssertMutable(); maxAnisotropy = value; }
        }

        public int MaxMipLevel {
            get { return maxMipLevel; }
            set { AssertMutable(); maxMipLevel = value; }
        }

        public float MipMapLevelOfDetailBias {
            get { return mipMapLevelOfDetailBias; }
            set { AssertMutable(); mipMapLevelOfDetailBias = value; }
        }

        private static SamplerState Make(string name, Action<SamplerState> setup) {
            SamplerState state = new SamplerState(name);
            setup(state);
            return state;
        }

        private void AssertMutable() {
            if (builtIn) {
                throw new InvalidOperationException("You cannot modify a default state object.");
            }
        }
    }
}
