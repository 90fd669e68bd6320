// Stand-in for CefSharp's ManagedCefBrowserAdapter (CefSharp.Core), the bridge between a
// browser control and its Chromium browser. Here it creates a browser that draws nothing: it
// reports itself created, raises the events of a page load for every address it loads (and for
// the start address), accepts scripts and drops them, and keeps the objects bound for scripts.
using System;
using System.Threading;
using CefSharp.Internals;

namespace CefSharp {
    public sealed class ManagedCefBrowserAdapter : IBrowserAdapter, IDisposable {
        private static int _lastBrowserId;

        private readonly IWebBrowserInternal _webBrowserInternal;
        private readonly bool _offScreenRendering;
        private readonly JavascriptObjectRepository _javascriptObjectRepository = new JavascriptObjectRepository();
        private OffscreenBrowser _browser;

        public ManagedCefBrowserAdapter(IWebBrowserInternal webBrowserInternal, bool offScreenRendering) {
            if (webBrowserInternal == null) throw new ArgumentNullException("webBrowserInternal");
            _webBrowserInternal = webBrowserInternal;
            _offScreenRendering = offScreenRendering;
        }

        public bool IsDisposed { get; private set; }

        public JavascriptObjectRepository JavascriptObjectRepository {
            get { return _javascriptObjectRepository; }
        }

        /// <summary>
        /// Creates the browser: the control hears OnAfterBrowserCreated first, then, if an address
        /// is given, the events of loading it.
        /// </summary>
        public void CreateOffscreenBrowser(IntPtr windowHandle, BrowserSettings browserSettings, RequestContext requestContext, string address) {
            if (IsDisposed) throw new ObjectDisposedException("ManagedCefBrowserAdapter");
            if (_browser != null) throw new InvalidOperationException("The browser has already been created.");

            _browser = new OffscreenBrowser(Interlocked.Increment(ref _lastBrowserId), _webBrowserInternal);
            _webBrowserInternal.OnAfterBrowserCreated(_browser);
            if (!string.IsNullOrEmpty(address)) _browser.Navigate(address, true);
        }

        public void RegisterAsyncJsObject(string name, object objectToBind, bool camelCaseJavascriptNames) {
            if (IsDisposed) throw new ObjectDisposedException("ManagedCefBrowserAdapter");
            _javascriptObjectRepository.Register(name, objectToBind, true, camelCaseJavascriptNames);
        }

        /// <summary>The browser with that identifier, or null (none created, closed, or another id).</summary>
        public IBrowser GetBrowser(int browserId) {
            var browser = _browser;
            if (browser == null || browser.IsClosed || browser.Identifier != browserId) return null;
            return browser;
        }

        public void Dispose() {
            if (IsDisposed) return;
            IsDisposed = true;
            if (_browser != null) _browser.Close();
            _javascriptObjectRepository.Clear();
        }
    }
}
