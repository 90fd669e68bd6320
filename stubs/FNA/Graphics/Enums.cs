// Stand-in for FNA's Microsoft.Xna.Framework.Graphics enumerations (formats, usages, state
// options), with XNA's member names and order.
using System;

namespace Microsoft.Xna.Framework.Graphics {
    public enum GraphicsProfile {
        Reach,
        HiDef
    }

    public enum SurfaceFormat {
        Color,
        Bgr565,
        Bgra5551,
        Bgra4444,
        Dxt1,
        Dxt3,
        Dxt5,
        NormalizedByte2,
        NormalizedByte4,
        Rgba1010102,
        Rg32,
        Rgba64,
        Alpha8,
        Single,
        Vector2,
        Vector4,
        HalfSingle,
        HalfVector2,
        HalfVector4,
        HdrBlendable,
        ColorBgraEXT
    }

    public enum DepthFormat {
        None,
        Depth16,
        Depth24,
        Depth24Stencil8
    }

    public enum PresentInterval {
        Default,
        One,
        Two,
        Immediate
    }

    public enum RenderTargetUsage {
        DiscardContents,
        PreserveContents,
        PlatformContents
    }

    public enum BufferUsage {
        None,
        WriteOnly
    }

    public enum SetDataOptions {
        None,
        Discard,
        NoOverwrite
    }

    public enum IndexElementSize {
        SixteenBits,
        ThirtyTwoBits
    }

    public enum PrimitiveType {
        TriangleList,
        TriangleStrip,
        LineList,
        LineStrip,
        PointListEXT
    }

    [Flags]
    public enum ClearOptions {
        Target = 1,
        DepthBuffer = 2,
        Stencil = 4
    }

    public enum CubeMapFace {
        PositiveX,
        NegativeX,
        PositiveY,
        NegativeY,
        PositiveZ,
        NegativeZ
    }

    public enum VertexElementFormat {
        Single,
        Vector2,
        Vector3,
        Vector4,
        Color,
        Byte4,
        Short2,
        Short4,
        NormalizedShort2,
        NormalizedShort4,
        HalfVector2,
        HalfVector4
    }

    public enum VertexElementUsage {
        Position,
        Color,
        TextureCoordinate,
        Normal,
        Binormal,
        Tangent,
        BlendIndices,
        BlendWeight,
        Depth,
        Fog,
        PointSize,
        Sample,
        TessellateFactor
    }

    public enum Blend {
        One,
        Zero,
        SourceColor,
        InverseSourceColor,
        SourceAlpha,
        InverseSourceAlpha,
        DestinationColor,
        InverseDestinationColor,
        DestinationAlpha,
        InverseDestinationAlpha,
        BlendFactor,
        InverseBlendFactor,
        SourceAlphaSaturation
    }

    [Flags]
    public enum ColorWriteChannels {
        None = 0,
        Red = 1,
        Green = 2,
        Blue = 4,
        Alpha = 8,
        All = 15
    }

    public enum CompareFunction {
        Always,
        Never,
        Less,
        LessEqual,
        Equal,
        GreaterEqual,
        Greater,
        NotEqual
    }

    public enum StencilOperation {
        Keep,
        Zero,
        Replace,
        Increment,
        Decrement,
        IncrementSaturation,
        DecrementSaturation,
        Invert
    }

    public enum CullMode {
        None,
        CullClockwiseFace,
        CullCounterClockwiseFace
    }

    public enum TextureAddressMode {
        Wrap,
        Clamp,
        Mirror
    }

    public enum TextureFilter {
        Linear,
        Point,
        Anisotropic,
        LinearMipPoint,
        PointMipLinear,
        MinLinearMagPointMipLinear,
        MinLinearMagPointMipPoint,
        MinPointMagLinearMipLinear,
        MinPointMagLinearMipPoint
    }

    public enum SpriteSortMode {
        Deferred,
        Immediate,
        Texture,
        BackToFront,
        FrontToBack
    }
}
