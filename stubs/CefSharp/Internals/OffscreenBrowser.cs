// Stand-in for the Chromium browser, browser host and main frame that CefSharp's browser adapter
// hands out (CefSharp.Core's CefBrowserWrapper, CefBrowserHostWrapper, CefFrameWrapper). Nothing is
// fetched or drawn. Loading an address raises, on the calling thread and in Chromium's order, the
// callbacks of a successful load: loading state (loading), address, frame load start, title,
// frame load end (HTTP 200), loading state (done). Scripts are accepted and dropped; an
// evaluation answers "failed, no value" at once, as a page without a script context would.
using System;
using System.Collections.Generic;

namespace CefSharp.Internals {
    internal sealed class OffscreenBrowser : IBrowser {
        private readonly object _sync = new object();
        private readonly IWebBrowserInternal _owner;
        private readonly OffscreenBrowserHost _host = new OffscreenBrowserHost();
        private readonly OffscreenFrame _mainFrame;
        private readonly List<string> _history = new List<string>();

        public OffscreenBrowser(int identifier, IWebBrowserInternal owner) {
            Identifier = identifier;
            _owner = owner;
            _mainFrame = new OffscreenFrame(this);
        }

        public int Identifier { get; private set; }
        public bool IsClosed { get; private set; }

        public IFrame MainFrame {
            get { return IsClosed ? null : _mainFrame; }
        }

        public IBrowserHost GetHost() {
            return IsClosed ? null : _host;
        }

        /// <summary>Loads the address again, as if fetched anew; the history is unchanged.</summary>
        public void Reload(bool ignoreCache) {
            var url = _mainFrame.Url;
            if (!string.IsNullOrEmpty(url)) Navigate(url, false);
        }

        /// <summary>Loads finish before Navigate returns, so there is never one to stop.</summary>
        public void StopLoad() {
        }

        public void Close() {
            IsClosed = true;
        }

        internal void Navigate(string url, bool addToHistory) {
            if (IsClosed) return;
            if (url == null) throw new ArgumentNullException("url");

            bool canGoBack;
            lock (_sync) {
                if (addToHistory) _history.Add(url);
                canGoBack = _history.Count > 1;
            }
            _mainFrame.Url = url;

            _owner.SetLoadingStateChange(new LoadingStateChangedEventArgs(this, canGoBack, false, true));
            if (IsClosed) return;
            _owner.SetAddress(new AddressChangedEventArgs(this, url));
            if (IsClosed) return;
            _owner.OnFrameLoadStart(new FrameLoadStartEventArgs(this, _mainFrame));
            if (IsClosed) return;
            // A page without a <title> is titled with its address.
            _owner.SetTitle(new TitleChangedEventArgs(url));
            if (IsClosed) return;
            _owner.OnFrameLoadEnd(new FrameLoadEndEventArgs(this, _mainFrame, 200));
            if (IsClosed) return;
            _owner.SetLoadingStateChange(new LoadingStateChangedEventArgs(this, canGoBack, false, false));
        }
    }

    /// <summary>Input, focus, size and zoom go to a page that is not there, so they are dropped.</summary>
    internal sealed class OffscreenBrowserHost : IBrowserHost {
        public void WasResized() {
        }

        public void Invalidate(PaintElementType type) {
        }

        public void SetFocus(bool focus) {
        }

        public void SendFocusEvent(bool setFocus) {
        }

        public void SetZoomLevel(double zoomLevel) {
        }

        public void SendKeyEvent(int message, int wParam, int lParam) {
        }

        public void SendMouseMoveEvent(int x, int y, bool mouseLeave, CefEventFlags modifiers) {
        }

        public void SendMouseClickEvent(int x, int y, MouseButtonType mouseButtonType, bool mouseUp, int clickCount, CefEventFlags modifiers) {
        }

        public void SendMouseWheelEvent(int x, int y, int deltaX, int deltaY, CefEventFlags modifiers) {
        }
    }

    internal sealed class OffscreenFrame : IFrame {
        private readonly OffscreenBrowser _browser;

        public OffscreenFrame(OffscreenBrowser browser) {
            _browser = browser;
        }

        public string Url { get; internal set; }

        public void LoadUrl(string url) {
            _browser.Navigate(url, true);
        }

        public void ExecuteJavaScriptAsync(string code) {
            if (code == null) throw new ArgumentNullException("code");
        }

        public void EvaluateScriptAsyncReceiver(string script, JavascriptResponseReceiver receiver) {
            if (script == null) throw new ArgumentNullException("script");
            if (receiver != null) receiver.Receive(false, null);
        }
    }
}
