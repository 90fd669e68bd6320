// Stand-in for FNA's Microsoft.Xna.Framework.Graphics Texture, Texture2D, TextureCube and
// RenderTarget2D: textures keep their size, format and pixel bytes per mip level in memory, and
// images are decoded from streams through System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics {
    public abstract class Texture : GraphicsResource {
        public SurfaceFormat Format { get; protected set; }
        public int LevelCount { get; protected set; }

        /// <summary>
        /// Each level is kept as a byte array in memory, where FNA hands texture data to the
        /// graphics device.
        /// </summary>
        internal static byte[][] CreateLevels(SurfaceFormat format, int width, int height, int levelCount) {
            byte[][] levels = new byte[levelCount][];
            for (int i = 0; i < levelCount; i++) {
                levels[i] = new byte[ResourceData.LevelByteCount(format, Math.Max(width >> i, 1), Math.Max(height >> i, 1))];
            }
            return levels;
        }

        /// <summary>
        /// Byte offset and row layout of a rectangle inside one level; compressed formats work in
        /// 4x4 blocks, so their rectangles are taken in whole blocks.
        /// </summary>
        internal static void CopyRect(byte[] level, SurfaceFormat format, int levelWidth, int levelHeight, Rectangle? rect, Action<int, int> copyRow, out int totalBytes) {
            Rectangle r = rect ?? new Rectangle(0, 0, levelWidth, levelHeight);
            if (r.X < 0 || r.Y < 0 || r.Width < 0 || r.Height < 0 || r.Right > levelWidth || r.Bottom > levelHeight) {
                throw new ArgumentException("Rectangle is outside the texture level", "rect");
            }
            int size = ResourceData.FormatSize(format);
            int x = r.X, y = r.Y, w = r.Width, h = r.Height, pitchUnits = levelWidth;
            if (ResourceData.IsBlockFormat(format)) {
                x /= 4;
                y /= 4;
                w = (w + 3) / 4;
                h = (h + 3) / 4;
                pitchUnits = (levelWidth + 3) / 4;
            }
            int rowBytes = w * size;
            for (int row = 0; row < h; row++) {
                copyRow(((y + row) * pitchUnits + x) * size, rowBytes);
            }
            totalBytes = rowBytes * h;
        }

        internal static void SetLevelData<T>(byte[] level, SurfaceFormat format, int levelWidth, int levelHeight, Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct {
            ResourceData.CheckRange(data, startIndex, elementCount);
            int elementSize = ResourceData.SizeOf<T>();
            byte[] source = new byte[elementCount * elementSize];
            ResourceData.CopyIn(source, 0, data, startIndex, elementCount);
            int read = 0;
            int total;
            CopyRect(level, format, levelWidth, levelHeight, rect, (offset, length) => {
                int n = Math.Min(length, source.Length - read);
                if (n > 0) {
                    Buffer.BlockCopy(source, read, level, offset, n);
                }
                read += length;
            }, out total);
            if (total != source.Length) {
                throw new ArgumentException("The data passed has a length of " + source.Length + " but " + total + " is required.");
            }
        }

        internal static void SetLevelPointer(byte[] level, SurfaceFormat format, int levelWidth, int levelHeight, Rectangle? rect, IntPtr data, int dataLength) {
            if (data == IntPtr.Zero) {
                throw new ArgumentNullException("data");
            }
            int read = 0;
            int total;
            CopyRect(level, format, levelWidth, levelHeight, rect, (offset, length) => {
                int n = Math.Min(length, dataLength - read);
                if (n > 0) {
                    Marshal.Copy(IntPtr.Add(data, read), level, offset, n);
                }
                read += length;
            }, out total);
            if (dataLength < total) {
                throw new ArgumentException("The data passed has a length of " + dataLength + " but " + total + " is required.");
            }
        }
    }

    /// <summary>
    /// Pixels can only be written to this texture. Unlike FNA, this Texture2D has no GetData, so
    /// nothing stored in its levels is ever read back.
    /// </summary>
    public class Texture2D : Texture {
        private readonly byte[][] levels;

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height)
            : this(graphicsDevice, width, height, false, SurfaceFormat.Color) {
        }

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat format) {
            if (graphicsDevice == null) {
                throw new ArgumentNullException("graphicsDevice");
            }
            if (width <= 0 || height <= 0) {
                throw new ArgumentOutOfRangeException("width", "Texture size must be positive");
            }
            GraphicsDevice = graphicsDevice;
            Width = width;
            Height = height;
            Format = format;
            LevelCount = mipMap ? ResourceData.CalculateMipLevels(width, height) : 1;
            levels = CreateLevels(format, width, height, LevelCount);
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        public void SetData<T>(T[] data) where T : struct {
            SetData(0, null, data, 0, data == null ? 0 : data.Length);
        }

        public void SetData<T>(int level, Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct {
            AssertNotDisposed();
            CheckLevel(level);
            SetLevelData(levels[level], Format, LevelWidth(level), LevelHeight(level), rect, data, startIndex, elementCount);
        }

        public void SetDataPointerEXT(int level, Rectangle? rect, IntPtr data, int dataLength) {
            AssertNotDisposed();
            CheckLevel(level);
            SetLevelPointer(levels[level], Format, LevelWidth(level), LevelHeight(level), rect, data, dataLength);
        }

        /// <summary>An RGBA texture of the decoded image, its colour premultiplied by alpha as FNA does.</summary>
        public static Texture2D FromStream(GraphicsDevice graphicsDevice, Stream stream) {
            return FromStream(graphicsDevice, stream, -1, -1, false);
        }

        public static Texture2D FromStream(GraphicsDevice graphicsDevice, Stream stream, int width, int height, bool zoom) {
            int w, h;
            byte[] pixels;
            TextureDataFromStreamEXT(stream, out w, out h, out pixels, width, height, zoom);
            for (int i = 0; i < pixels.Length; i += 4) {
                int a = pixels[i + 3];
                if (a != 255) {
                    pixels[i] = (byte)(pixels[i] * a / 255);
                    pixels[i + 1] = (byte)(pixels[i + 1] * a / 255);
                    pixels[i + 2] = (byte)(pixels[i + 2] * a / 255);
                }
            }
            Texture2D result = new Texture2D(graphicsDevice, w, h);
            result.SetData(pixels);
            return result;
        }

        /// <summary>
        /// Decodes an image (PNG, JPEG, BMP, GIF...) into R, G, B, A bytes per pixel, rows top to
        /// bottom. A requested width and height above zero scale the image to that size (with
        /// zoom, it is scaled to cover the size and cropped in the middle).
        /// </summary>
        public static void TextureDataFromStreamEXT(Stream stream, out int width, out int height, out byte[] pixels, int requestedWidth = -1, int requestedHeight = -1, bool zoom = false) {
            if (stream == null) {
                throw new ArgumentNullException("stream");
            }
            // Decoding goes through System.Drawing rather than FNA's own image loader, so this
            // only works where System.Drawing is supported on the running platform.
            using (Bitmap source = new Bitmap(stream)) {
                Bitmap image = source;
                try {
                    if (requestedWidth > 0 && requestedHeight > 0 && (requestedWidth != source.Width || requestedHeight != source.Height)) {
                        image = Scale(source, requestedWidth, requestedHeight, zoom);
                    }
                    width = image.Width;
                    height = image.Height;
                    pixels = new byte[width * height * 4];
                    BitmapData data = image.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try {
                        byte[] row = new byte[width * 4];
                        for (int y = 0; y < height; y++) {
                            Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                            int o = y * width * 4;
                            for (int x = 0; x < row.Length; x += 4) {
                                // Format32bppArgb is B, G, R, A in memory.
                                pixels[o + x] = row[x + 2];
                                pixels[o + x + 1] = row[x + 1];
                                pixels[o + x + 2] = row[x];
                                pixels[o + x + 3] = row[x + 3];
                            }
                        }
                    } finally {
                        image.UnlockBits(data);
                    }
                } finally {
                    if (!ReferenceEquals(image, source)) {
                        image.Dispose();
                    }
                }
            }
        }

        private static Bitmap Scale(Bitmap source, int width, int height, bool zoom) {
            Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(result)) {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                if (zoom) {
                    float scale = Math.Max((float)width / source.Width, (float)height / source.Height);
                    float w = source.Width * scale;
                    float h = source.Height * scale;
                    g.DrawImage(source, (width - w) / 2f, (height - h) / 2f, w, h);
                } else {
                    g.DrawImage(source, 0, 0, width, height);
                }
            }
            return result;
        }

        private int LevelWidth(int level) {
            return Math.Max(Width >> level, 1);
        }

        private int LevelHeight(int level) {
            return Math.Max(Height >> level, 1);
        }

        private void CheckLevel(int level) {
            if (level < 0 || level >= LevelCount) {
                throw new ArgumentOutOfRangeException("level");
            }
        }
    }

    public class TextureCube : Texture {
        private readonly byte[][][] faces = new byte[6][][];

        public TextureCube(GraphicsDevice graphicsDevice, int size, bool mipMap, SurfaceFormat format) {
            if (graphicsDevice == null) {
                throw new ArgumentNullException("graphicsDevice");
            }
            if (size <= 0) {
                throw new ArgumentOutOfRangeException("size", "Texture size must be positive");
            }
            GraphicsDevice = graphicsDevice;
            Size = size;
            Format = format;
            LevelCount = mipMap ? ResourceData.CalculateMipLevels(size, size) : 1;
            for (int i = 0; i < faces.Length; i++) {
                faces[i] = CreateLevels(format, size, size, LevelCount);
            }
        }

        public int Size { get; private set; }

        public void SetData<T>(CubeMapFace cubeMapFace, T[] data) where T : struct {
            SetData(cubeMapFace, 0, null, data, 0, data == null ? 0 : data.Length);
        }

        public void SetData<T>(CubeMapFace cubeMapFace, int level, Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct {
            AssertNotDisposed();
            int size = LevelSize(level);
            SetLevelData(faces[(int)cubeMapFace][level], Format, size, size, rect, data, startIndex, elementCount);
        }

        private int LevelSize(int level) {
            if (level < 0 || level >= LevelCount) {
                throw new ArgumentOutOfRangeException("level");
            }
            return Math.Max(Size >> level, 1);
        }
    }

    public interface IRenderTarget {
        int Width { get; }
        int Height { get; }
    }

    public class RenderTarget2D : Texture2D, IRenderTarget {

        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat preferredFormat, DepthFormat preferredDepthFormat)
            : this(graphicsDevice, width, height, mipMap, preferredFormat, preferredDepthFormat, 0, RenderTargetUsage.DiscardContents) {
        }

        /// <summary>
        /// The depth format, multisample count and usage are only stored, and no depth buffer or
        /// device render target is made. The count is kept exactly as given, where FNA may lower it
        /// to what the device supports.
        /// </summary>
        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat preferredFormat, DepthFormat preferredDepthFormat, int preferredMultiSampleCount, RenderTargetUsage usage)
            : base(graphicsDevice, width, height, mipMap, preferredFormat) {
            DepthStencilFormat = preferredDepthFormat;
            MultiSampleCount = preferredMultiSampleCount;
            RenderTargetUsage = usage;
        }

        public DepthFormat DepthStencilFormat { get; private set; }
        public int MultiSampleCount { get; private set; }
        public RenderTargetUsage RenderTargetUsage { get; private set; }
    }

    public struct RenderTargetBinding {
        public Texture RenderTarget { get; private set; }
        public CubeMapFace CubeMapFace { get; private set; }

        public RenderTargetBinding(RenderTarget2D renderTarget) : this() {
            if (renderTarget == null) {
                throw new ArgumentNullException("renderTarget");
            }
            RenderTarget = renderTarget;
            CubeMapFace = CubeMapFace.PositiveX;
        }
    }
}
