/*
 * Offscreen CEF browser with no window. The ManagedCefBrowserAdapter made in the constructor calls
 * back through the IRenderWebBrowser and IWebBrowserInternal members, which record state and raise
 * the matching events. Callers set Size and bind async JS objects, then call Initialize to create
 * the browser. OnAfterBrowserCreated stores the browser id and sets IsBrowserInitialized, and only
 * after that do GetBrowser, Load, key events and focus work. CEF paints into a
 * BackbufferBitmapInfo from CreateBitmapInfo, and each render callback marks it dirty and
 * publishes the non-popup one as BackBuffer under the shared bitmap lock.
 */
using CefSharp;
using CefSharp.Internals;
using System;
using System.Threading;

namespace Dornenor.Browser {
    public sealed class ChromiumWebBrowser : IRenderWebBrowser, IFocusHandler {
        /// <summary>
        /// Owned by this instance; Dispose disposes it unless it is already disposed.
        /// </summary>
        private ManagedCefBrowserAdapter _managedCefBrowserAdapter;

        /// <summary>
        /// Set from CEF callbacks while _bitmapLock is held; a popup bitmap never replaces it.
        /// </summary>
        public BackbufferBitmapInfo BackBuffer;

        public IFindHandler FindHandler { get; set; }
        public bool IsBrowserInitialized { get; private set; }
        public bool IsLoading { get; set; }
        public string TooltipText { get; set; }
        public string Address { get; private set; }
        public bool CanGoBack { get; private set; }
        public bool CanGoForward { get; private set; }
        public BrowserSettings BrowserSettings { get; private set; }
        public RequestContext RequestContext { get; private set; }
        public IJsDialogHandler JsDialogHandler { get; set; }
        public IDialogHandler DialogHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public ILoadHandler LoadHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IDisplayHandler DisplayHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IFocusHandler FocusHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public IDragHandler DragHandler {get; set; }
        public IResourceHandlerFactory ResourceHandlerFactory { get; set; }

        public IGeolocationHandler GeolocationHandler { get; set; }
        public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }

        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event EventHandler BrowserInitialized;
        public event EventHandler<StatusMessageEventArgs> StatusMessage;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;

        private readonly Object _bitmapLock = new Object();
        /// <summary>
        /// Default view size before any resize; GetViewRect reports it to CEF, so the first bitmap
        /// is 1366 by 768.
        /// </summary>
        private ViewRect _size = new ViewRect {Width = 1366, Height = 768};

        public ChromiumWebBrowser(string address, BrowserSettings browserSettings, RequestContext requestcontext) {
            ResourceHandlerFactory = new DefaultResourceHandlerFactory();
            // The browser acts as its own focus handler, so CEF's focus requests arrive at
            // OnSetFocus below.
            FocusHandler = this;

            // A null settings object is replaced, and Dispose later disposes whichever one is
            // held.
            BrowserSettings = browserSettings ?? new BrowserSettings();
            RequestContext = requestcontext;
            Address = address;

            // The second argument asks the adapter for offscreen rendering, which matches the zero
            // window handle passed at creation.
            _managedCefBrowserAdapter = new ManagedCefBrowserAdapter(this, true);
            // Context menus go to CustomMenuHandler, whose overrides change nothing and report the
            // menu as handled.
            MenuHandler = new CustomMenuHandler();
        }

        public void Initialize() {
            // Creation finishes in OnAfterBrowserCreated, and until that runs, members that go
            // through GetBrowser throw.
            _managedCefBrowserAdapter.CreateOffscreenBrowser(IntPtr.Zero, BrowserSettings, RequestContext, Address);
        }

        public void Dispose() {
            // Subscribers of these events are dropped before the adapter is disposed.
            LoadError = null;
            FrameLoadStart = null;
            FrameLoadEnd = null;
            ConsoleMessage = null;
            BrowserInitialized = null;
            StatusMessage = null;
            LoadingStateChanged = null;
            AddressChanged = null;

            IsBrowserInitialized = false;

            BackBuffer = null;

            if (BrowserSettings != null) {
                BrowserSettings.Dispose();
                BrowserSettings = null;
            }

            if (_managedCefBrowserAdapter != null) {
                // A second Dispose finds the settings and adapter fields already null and skips
                // them.
                if (!_managedCefBrowserAdapter.IsDisposed) {
                    _managedCefBrowserAdapter.Dispose();
                }
                _managedCefBrowserAdapter = null;
            }
        }

        /// <summary>
        /// Resizing is only forwarded to Chromium when the dimensions actually change. Before the
        /// browser is created the size is only kept, and GetViewRect hands it over at creation.
        /// </summary>
        public ViewRect Size {
            get { return _size; }
            set {
                if (_size.Width != value.Width || _size.Height != value.Height) {
                    _size = value;
                    // GetBrowser throws before creation, so until then the size is only stored.
                    // Afterwards WasResized makes CEF ask GetViewRect for the new size.
                    var browser = IsBrowserInitialized ? GetBrowser() : null;
                    if (browser != null) {
                        var host = browser.GetHost();
                        if (host != null) host.WasResized();
                    }
                }
            }
        }

        public void Load(string url) {
            // Address is set before loading and is later overwritten by SetAddress with what CEF
            // reports. GetMainFrame needs the created browser.
            Address = url;
            this.GetMainFrame().LoadUrl(url);
        }

        public void RegisterJsObject(string name, object objectToBind, bool camelCaseJavascriptNames = true) {
            throw new InvalidProgramException();
        }

        public void RegisterAsyncJsObject(string name, object objectToBind, bool camelCaseJavascriptNames = true) {
            // Binding is only accepted while IsBrowserInitialized is false, that is, before
            // OnAfterBrowserCreated has run.
            if (IsBrowserInitialized) {
                throw new Exception("Browser is already initialized. RegisterJsObject must be" +
                                    "called before the underlying CEF browser is created.");
            }

            _managedCefBrowserAdapter.RegisterAsyncJsObject(name, objectToBind, camelCaseJavascriptNames);
        }

        /// <summary>
        /// Returns true without touching the CEF host.
        /// </summary>
        bool IWebBrowser.Focus() {
            return true;
        }

        public IBrowser GetBrowser() {
            this.ThrowExceptionIfBrowserNotInitialized();

            // _browserId stays 0 until OnAfterBrowserCreated assigns it, but the check above
            // throws before that point.
            return _managedCefBrowserAdapter.GetBrowser(_browserId);
        }

        ScreenInfo IRenderWebBrowser.GetScreenInfo() {
            // A scale factor of 1 keeps CEF pixels equal to view units, so the bitmap matches Size
            // exactly.
            var screenInfo = new ScreenInfo {ScaleFactor = 1f};
            return screenInfo;
        }

        ViewRect IRenderWebBrowser.GetViewRect() {
            var rect = new ViewRect {Width = _size.Width, Height = _size.Height};
            return rect;
        }
        
        /// <summary>
        /// A popup gets its own bitmap info; only a non-popup bitmap info becomes BackBuffer.
        /// </summary>
        BitmapInfo IRenderWebBrowser.CreateBitmapInfo(bool isPopup) {
            var bitmapInfo = new BackbufferBitmapInfo {
                IsPopup = isPopup,
                BitmapLockObject = _bitmapLock,        
            };

            if(!bitmapInfo.IsPopup) BackBuffer = bitmapInfo;
            bitmapInfo.Dirty = true;
            
            return bitmapInfo;
        }
        
        void IRenderWebBrowser.InvokeRenderAsync(BitmapInfo bitmapInfo) {
            // The cast holds because CreateBitmapInfo hands CEF only BackbufferBitmapInfo objects.
            var bitmap = (BackbufferBitmapInfo)bitmapInfo;

            // Taking the bitmap's lock makes the Dirty flag and the BackBuffer swap one step for
            // any reader that locks the same object.
            Monitor.Enter(bitmap.BitmapLockObject);
            
            //For invalidated rendering we can just mark the bitmaps as dirty.
            bitmap.Dirty = true;
            // Publishing on each paint keeps BackBuffer pointing at the latest non-popup bitmap
            // CEF painted into.
            if(!bitmap.IsPopup) BackBuffer = bitmap;

            Monitor.Exit(bitmap.BitmapLockObject);
        }

        void IRenderWebBrowser.SetCursor(IntPtr handle, CefCursorType type) {
        }
        
        /// <summary>
        /// Returning false declines drag operations started from the page.
        /// </summary>
        bool IRenderWebBrowser.StartDragging(IDragData dragData, DragOperationsMask mask, int x, int y) {
            return false;
        }
        
        void IRenderWebBrowser.SetPopupIsOpen(bool show) {
        }
        
        void IRenderWebBrowser.SetPopupSizeAndPosition(int width, int height, int x, int y) {
        }
        
        void IWebBrowserInternal.OnConsoleMessage(ConsoleMessageEventArgs args) {
            // Each forwarder copies the event to a local before the null check, so a subscriber
            // removed between the check and the call cannot cause a null call.
            var handler = ConsoleMessage;
            if (handler != null) {
                handler(this, args);
            }
        }
        
        void IWebBrowserInternal.OnFrameLoadStart(FrameLoadStartEventArgs args) {
            var handler = FrameLoadStart;
            if (handler != null) {
                handler(this, args);
            }
        }
        
        void IWebBrowserInternal.OnFrameLoadEnd(FrameLoadEndEventArgs args) {
            var handler = FrameLoadEnd;
            if (handler != null) {
                handler(this, args);
            }
        }
        
        void IWebBrowserInternal.OnAfterBrowserCreated(IBrowser browser) {
            // From here on GetBrowser works, and the id stored next is what GetBrowser passes to
            // the adapter.
            IsBrowserInitialized = true;

            _browserId = browser.Identifier;

            var handler = BrowserInitialized;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }
        
        void IWebBrowserInternal.OnLoadError(LoadErrorEventArgs args) {
            var handler = LoadError;
            if (handler != null) {
                handler(this, args);
            }
        }

        IBrowserAdapter IWebBrowserInternal.BrowserAdapter {
            get { return _managedCefBrowserAdapter; }
        }
        
        bool IWebBrowserInternal.HasParent { get; set; }
        
        IntPtr IWebBrowserInternal.ControlHandle {
            // No native window exists, so the handle is zero.
            get { return IntPtr.Zero; }
        }

        void IWebBrowserInternal.OnStatusMessage(StatusMessageEventArgs args) {
            var handler = StatusMessage;
            if (handler != null) {
                handler(this, args);
            }
        }

        void IWebBrowserInternal.SetAddress(AddressChangedEventArgs args) {
            // Address follows the navigation CEF reports, and is stored before subscribers are
            // told.
            Address = args.Address;
            var handler = AddressChanged;
            if (handler != null) {
                handler(this, args);
            }
        }

        void IWebBrowserInternal.SetLoadingStateChange(LoadingStateChangedEventArgs args) {
            // Navigation flags are stored before the event fires, so handlers read current values.
            CanGoBack = args.CanGoBack;
            CanGoForward = args.CanGoForward;
            IsLoading = args.IsLoading;
            var handler = LoadingStateChanged;
            if (handler != null) {
                handler(this, args);
            }
        }

        void IWebBrowserInternal.SetTitle(TitleChangedEventArgs args) {
            var handler = TitleChanged;
            if (handler != null) {
                handler(this, args);
            }
        }

        void IWebBrowserInternal.SetTooltipText(string tooltipText) {
            TooltipText = tooltipText;
        }

        public bool SendKeyEvent(int msg, IntPtr wParam, IntPtr lParam) {
            // GetBrowser throws before creation, so key events only work once IsBrowserInitialized
            // is true; the method returns true either way.
            var browser = GetBrowser();
            if (browser != null) {
                var host = browser.GetHost();
                if (host != null) {
                    // Only the low 32 bits of each pointer are sent. For example, 0x41 stays 0x41,
                    // a 64-bit 0x1_0000_0041 also becomes 0x41, and a low word of 0xFFFFFFFF
                    // becomes -1 after the int cast.
                    host.SendKeyEvent(msg, (int) (wParam.ToInt64() & 0xFFFFFFFFL), (int) (lParam.ToInt64() & 0xFFFFFFFFL));
                }
            }

            return true;
        }

        void IFocusHandler.OnGotFocus() {
        }

        bool IFocusHandler.OnSetFocus(CefFocusSource source) {
            // Focus is forwarded to the host only after creation, and true is returned either way.
            if (IsBrowserInitialized) GetBrowser().GetHost().SetFocus(true);
            return true;
        }

        void IFocusHandler.OnTakeFocus(bool next) {
        }
        
        /// <summary>
        /// Assigned only in OnAfterBrowserCreated.
        /// </summary>
        private int _browserId;

        /// <summary>
        /// Leaves the menu model untouched and reports both the command and the menu run as
        /// handled.
        /// </summary>
        private class CustomMenuHandler : IContextMenuHandler {
            void IContextMenuHandler.OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams @params, IMenuModel model) {
            }

            bool IContextMenuHandler.OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags) {
                return true;
            }

            void IContextMenuHandler.OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame) {
            }

            bool IContextMenuHandler.RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams @params, IMenuModel model, IRunContextMenuCallback callback) {
                return true;
            }
        }
    }
}
