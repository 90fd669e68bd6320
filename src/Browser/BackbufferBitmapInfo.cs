/*
 * Bitmap description handed to CEF for offscreen painting, with four bytes per pixel and
 * dirty-rect and direct-mode support. Buffer comes from the pooled byte allocator, and ClearBitmap
 * returns it and marks everything dirty with an empty rect.
 */
using CefSharp;
using CefSharp.Internals;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Browser {
    public class BackbufferBitmapInfo : BitmapInfo {
        public byte[] Buffer = null;
        public bool FullScan = true;
        public bool Dirty = true;

        public BackbufferBitmapInfo() {
            BytesPerPixel = 4;
            DirtyRectSupport = true;
            DirectModeSupport = true;
        }

        public override bool CreateNewBitmap { get { return false; } }

        public override void ClearBitmap() {
            if(Buffer != null) Allocator.ByteAllocator.Release(ref Buffer);
            Buffer = null;
            Dirty = true;
            DirtyRect = new CefDirtyRect(0, 0, 0, 0);
        }
    }
}
