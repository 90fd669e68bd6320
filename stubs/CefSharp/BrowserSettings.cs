// Stand-in for CefSharp's BrowserSettings (per-browser settings) and the CefState enum.
// The settings are kept; nothing reads them since no page is drawn.
using System;

namespace CefSharp {
    public sealed class BrowserSettings : IDisposable {
        public int WindowlessFrameRate { get; set; }
        public CefState CaretBrowsing { get; set; }
        public void Dispose() {
        }
    }

    public enum CefState {
        Default = 0,
        Enabled = 1,
    }
}
