// Stand-in for CefSharp's offscreen-rendering data types: CefSharp.Internals.BitmapInfo (where a
// windowless browser paints), ViewRect, ScreenInfo, and CefSharp.CefDirtyRect. The stand-in
// paints nothing, so these only carry what the game sets and reads.
namespace CefSharp.Internals {
    public abstract class BitmapInfo {
        public object BitmapLockObject { get; set; }
        public bool IsPopup { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int BytesPerPixel { get; protected set; }
        public bool DirtyRectSupport { get; protected set; }
        public bool DirectModeSupport { get; protected set; }
        public CefDirtyRect DirtyRect { get; set; }

        /// <summary>Whether the painter has to make a new bitmap (false: it writes into the holder's buffer).</summary>
        public abstract bool CreateNewBitmap { get; }
        public abstract void ClearBitmap();
    }

    public struct ViewRect {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public struct ScreenInfo {
        public float ScaleFactor { get; set; }
    }
}

namespace CefSharp {
    public struct CefDirtyRect {
        public CefDirtyRect(int x, int y, int width, int height) : this() {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int X { get; private set; }
        public int Y { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
    }
}
