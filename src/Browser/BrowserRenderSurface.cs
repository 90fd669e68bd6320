/*
 * Hosts an off-screen CefSharp browser that renders a web page into XNA textures, which are drawn
 * as a full-screen overlay, and passes calls both ways between C# and the page's script object
 * stxl. Init creates the browser and blocks until it is initialized. After that, Update runs once
 * per frame: it loads the requested resource, applies UI zoom, sends queued C#-to-page calls, and
 * polls the page's stxl.pending_call list to dispatch registered callbacks. UpdateTexture copies
 * dirty parts of the browser back buffer into a staging texture. Draw shows that texture, or a
 * placeholder until page, browser and texture are all ready. When BrowserCore.Disabled is set,
 * most public methods return at once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using CefSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Input;
using Dornenor.Trace;
using Constants = Dornenor.Core.Constants;

namespace Dornenor.Browser
{
    public sealed class BrowserRenderSurface : IDisposable
    {
        /// <summary>
        /// Set by Enable and cleared by Disable; ProcessMessages forwards window input only while
        /// this is true.
        /// </summary>
        private bool _enabled;

        /// <summary>
        /// Maps a callback name to its handler for calls coming from the page. Update looks up each
        /// polled entry's "target" here and passes its "argument" string to the handler.
        /// </summary>
        internal readonly Dictionary<string, Action<string>> _functions = new Dictionary<string, Action<string>>();
        private string _resource = "";
        private bool _initialized;

        /// <summary>
        /// Staging textures created by Resize, Constants.BrowserRenderSurfaceTextureStagingCount of
        /// them; Cleanup disposes them and sets the array to null.
        /// </summary>
        private Texture2D[] _textures;
        /// <summary>
        /// Pending region per staging texture. UpdateTexture combines each new back-buffer dirty
        /// rect into every entry and zeroes the entry of the texture it uploads to.
        /// </summary>
        private Rectangle[] _textureDirtyRegion;
        private int _activeTexture;
        /// <summary>
        /// Starts at -1 until Resize sets it. UpdateTexture drops back-buffer frames whose size
        /// differs from it.
        /// </summary>
        private Vector2I _viewPortSize = new Vector2I(-1);
        private bool _disableUserInput;
        /// <summary>
        /// True once DocumentReady has obtained the browser host and issued the load; cleared by
        /// Load and by a full refresh so that the next Update loads again.
        /// </summary>
        private bool _browserReady;
        /// <summary>
        /// One-shot flag set by FrameLoadEnd and consumed by PollPageBecameReady.
        /// </summary>
        private bool _pageBecameReady;
        private RequestContext _requestContext;
        private ChromiumWebBrowser _browser;
        private IBrowserHost _browserHost;

        /// <summary>
        /// The constructor registers the two built-in callbacks, so those names are taken and a
        /// later RegisterCallback with either name throws.
        /// </summary>
        public BrowserRenderSurface(bool allowScaling = true)
        {
            if (BrowserCore.Disabled) return;

            _allowScaling = allowScaling;
            RegisterCallback("getLanguageString", GetLanguageString);
            RegisterCallback("getActiveFont", SetActiveFont);
        }

        /// <summary>
        /// Handles the page's getLanguageString callback. It parses the JSON argument, looks up the
        /// translation for "id", and sends the same blob, now also holding "string", back through
        /// updateLanguageString. A missing or empty id yields an empty string and skips the lookup.
        /// </summary>
        private void GetLanguageString(string args)
        {
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(args);
            var id = blob.GetString("id");
            var result = id.IsNullOrEmpty() ? "" : ClientContext.LanguageDatabase.GetTranslationString(id);
            blob.SetString("string", result);
            CallFunction("updateLanguageString", blob.ToString());
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// Registered as the getActiveFont callback and also public. It builds {hasFont, fontPath}
        /// from the first active font path only, and sends the same JSON to the page's setNewFont
        /// and to the name tag renderer. With no paths, only hasFont=false is sent.
        /// </summary>
        public void SetActiveFont(string args)
        {
            if (BrowserCore.Disabled) return;
            var blob = BlobAllocator.Blob(true);
            var paths = ClientContext.LanguageDatabase.GetActiveFontPaths();

            if(paths.Count>0)
            {
                blob.SetBool("hasFont", true);
                blob.SetString("fontPath", paths[0]);
            }
            else
            {
                blob.SetBool("hasFont", false);
            }

            var result = blob.ToString();
            CallFunction("setNewFont", result);
            ClientContext.NameTagRenderer.SetActiveFont(result);
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// Releases in order: staging textures, the pooled blit buffer, both input handlers
        /// registered by Init, the browser references, and then the browser itself before its
        /// request context. Each handler field is nulled so that a second Dispose skips it.
        /// </summary>
        public void Dispose()
        {
            if (BrowserCore.Disabled) return;

            Cleanup();
            if (_blitBuffer != null) Allocator.ByteAllocator.Release(ref _blitBuffer);
            if (_processMessagesAction != null)
            {
                ClientContext.InputSource.UnregisterMessageHandler(_processMessagesAction);
                _processMessagesAction = null;
            }
            if (_scrollMouseAction != null)
            {
                ClientContext.InputSource.UnregisterScrollHandler(_scrollMouseAction);
                _scrollMouseAction = null;
            }

            _browserHost = null;
            _browserMainFrame = null;
            if (_browser != null)
            {
                _browser.Dispose();
                _browser = null;
            }

            if (_requestContext != null)
            {
                _requestContext.Dispose();
                _requestContext = null;
            }
        }
        

        /// <summary>
        /// True only when the browser is ready, the page has loaded, the initial zoom and main
        /// frame are set, and no forced full redraw is pending. Any of these missing means the
        /// textures may not yet hold current page content.
        /// </summary>
        internal bool TexturesNotBlank()
        {
            if (!_browserReady) return false;
            if (!_pageReady) return false;
            if (!_initialScaleSet) return false;
            if (_forceDirty) return false;

            return true;
        }

        #region Render Approach

        /// <summary>
        /// Adds a page-to-C# handler under a unique name. A name that is already present throws
        /// instead of replacing the handler; ClearCallbacks empties the table, the built-in ones
        /// included.
        /// </summary>
        public void RegisterCallback(string name, Action<string> func)
        {
            if (BrowserCore.Disabled) return;
            if (_functions.ContainsKey(name))
            {
                throw new Exception("Failed to register browser callback: '" + name + "' handler with that name already exists.");
            }
            _functions.Add(name, func);
        }

        /// <summary>
        /// Builds the script "stxl.function(args);" with each non-null argument JSON-escaped into
        /// the shared builder. For example, ("tabNum", "1") gives stxl.tabNum("1"); if the escaper
        /// quotes strings as JSON does. The builder is cleared right after ToString so the next
        /// call starts empty.
        /// </summary>
        public void CallFunction(string function, string a = null, string b = null, string c = null, string d = null, string e = null, string f = null)
        { 
            if (BrowserCore.Disabled) return;
            _callFunctionSb.Append("stxl.");
            _callFunctionSb.Append(function);
            _callFunctionSb.Append("(");
            if (a != null) JsonHelper.JsonEscapeString(a, _callFunctionSb);
            if (b != null) { _callFunctionSb.Append(','); JsonHelper.JsonEscapeString(b, _callFunctionSb); }
            if (c != null) { _callFunctionSb.Append(','); JsonHelper.JsonEscapeString(c, _callFunctionSb); }
            if (d != null) { _callFunctionSb.Append(','); JsonHelper.JsonEscapeString(d, _callFunctionSb); }
            if (e != null) { _callFunctionSb.Append(','); JsonHelper.JsonEscapeString(e, _callFunctionSb); }
            if (f != null) { _callFunctionSb.Append(','); JsonHelper.JsonEscapeString(f, _callFunctionSb); }
            _callFunctionSb.Append(");");
            var script = _callFunctionSb.ToString();
            _callFunctionSb.Clear();

            // A script runs at once only when the page is ready, the main frame is known and
            // nothing is queued. Otherwise it joins the queue, so calls made before the page is
            // ready keep their order behind earlier queued ones. The lock matters because
            // FrameLoadEnd also enqueues.
            lock (_pendingCalls)
            {
                if (_pageReady && _browserMainFrame != null && _pendingCalls.Count == 0)
                {
                    _browserMainFrame.EvaluateScriptAsyncReceiver(script, _dummyReceiver);
                }
                else
                {
                    _pendingCalls.Enqueue(script);
                }
            }
        }

        /// <summary>
        /// Formats with PrepareCallFunction and then sends with CallPreparedFunction, which applies
        /// the same run-now-or-queue rule as the fixed-argument overload.
        /// </summary>
        public void CallFunction(string function, params string[] arguments)
        {
            if (BrowserCore.Disabled) return;

            var preparedCall = PrepareCallFunction(function, arguments);
            CallPreparedFunction(preparedCall);
        }

        /// <summary>
        /// Returns the script text without sending it, so a caller can build a call once and pass
        /// it to CallPreparedFunction repeatedly. Arguments are comma-separated and each is
        /// JSON-escaped; with no arguments the result is "stxl.function();".
        /// </summary>
        public string PrepareCallFunction(string function, params string[] arguments)
        {
            if (BrowserCore.Disabled) return "";

            var script = new StringBuilder(256);
            script.Append("stxl.");
            script.Append(function);
            script.Append("(");
            bool first = true;
            // Call(name, null) binds to the params overload with a null array: no arguments.
            foreach (var a in arguments ?? new string[0])
            {
                if (!first) script.Append(",");
                first = false;

                JsonHelper.JsonEscapeString(a, script);
            }
            script.Append(");");
            return script.ToString();
        }

        /// <summary>
        /// Sends a script built by PrepareCallFunction, running it immediately or queueing it under
        /// the same conditions as CallFunction.
        /// </summary>
        public void CallPreparedFunction(string preparedCall)
        {
            if (BrowserCore.Disabled) return;

            lock (_pendingCalls)
            {
                if (_pageReady && _browserMainFrame != null && _pendingCalls.Count == 0)
                {
                    _browserMainFrame.EvaluateScriptAsyncReceiver(preparedCall, _dummyReceiver);
                }
                else
                {
                    _pendingCalls.Enqueue(preparedCall);
                }
            }
        }

        /// <summary>
        /// Receiver for the poll script. Update reads and resets it when it reports IsCompleted,
        /// and starts a new poll when it reports IsReady.
        /// </summary>
        private readonly PendingCallJavascriptResponseReceiver _pendingCallReceiver = new PendingCallJavascriptResponseReceiver();
        /// <summary>
        /// Receiver passed for direct calls, whose results are not read here.
        /// </summary>
        private readonly JavascriptResponseReceiver _dummyReceiver = new DummyJavascriptResponseReceiver();
        /// <summary>
        /// Scripts waiting for the page; shared with FrameLoadEnd and always accessed under a lock
        /// on itself. Load and a full refresh clear it, so calls meant for the old page are
        /// dropped.
        /// </summary>
        private readonly Queue<string> _pendingCalls = new Queue<string> { };
        private readonly StringBuilder _callFunctionSb = new StringBuilder(256);

        /// <summary>
        /// Page-side poll. It evaluates to null when stxl is undefined or stxl.pending_call is
        /// empty; otherwise it evaluates to the JSON string {"list":[...]} and empties the array.
        /// Update then reads each list entry's "target" and "argument".
        /// </summary>
        private const string PollFunction = "{\n                        if (typeof stxl === \"undefined\")\n                           null;\n                        else if (stxl && stxl.pending_call && (stxl.pending_call.length> 0)) {\n                            var result = JSON.stringify({list:stxl.pending_call});\n                            stxl.pending_call.length = 0;\n                            result;\n                        } else null;}";

        #endregion
        #region Rendering Issues

        /// <summary>
        /// Size checks run on every call, even after initialization, and throw outside 1..4096 on
        /// either axis. Only the first successful call registers input handlers, creates the
        /// request context and browser, and then blocks, pumping BrowserCore.Update and sleeping 1
        /// ms, until CefSharp reports the browser initialized. Resize must come after that, because
        /// it sets the browser's size.
        /// </summary>
        public void Init(DeviceContext context, Vector2I? viewPortSize = null)
        {
            if (BrowserCore.Disabled) return;
            if (viewPortSize != null)
            {
                if (viewPortSize.Value.X > 4096 || viewPortSize.Value.Y > 4096)
                {
                    throw new Exception("Viewport must not exceed 4096x4096 due to XNA limitations.");
                }
                if (viewPortSize.Value.X <= 0 || viewPortSize.Value.Y <= 0)
                {
                    throw new Exception("Viewport must not be smaller than 1x1 : " + viewPortSize.Value.X + "," + viewPortSize.Value.Y);
                }
            }
       

            if (_initialized) return;
            _initialized = true;

            _processMessagesAction = ProcessMessages;
            ClientContext.InputSource.RegisterMessageHandler(_processMessagesAction);

            _scrollMouseAction = ScrollMouse;
            ClientContext.InputSource.RegisterScrollHandler(_scrollMouseAction);

            var settings = new BrowserSettings();
            settings.WindowlessFrameRate = 60;
            settings.CaretBrowsing = CefState.Enabled;
            // Cache files go to the relative "cache" directory, and session cookies are not
            // persisted between runs.
            var requestContextSettings = new RequestContextSettings()
            {
                CachePath = "cache",
                PersistSessionCookies = false,
            };
            _requestContext = new RequestContext(requestContextSettings);

            _requestContext.RegisterSchemeHandlerFactory("asset", "gameassets", new CefSharpSchemeHandlerFactory());

            ClientContext.BrowserCore.CheckInitialized();
            // The browser starts on empty.html. The resource given to Load is loaded later by
            // DocumentReady from Update.
            _browser = new ChromiumWebBrowser("asset://gameassets/empty.html", settings, _requestContext);
            _browser.FrameLoadEnd += FrameLoadEnd;
            _browser.Initialize();
            while (!_browser.IsBrowserInitialized)
            {
                ClientContext.BrowserCore.Update();
                System.Threading.Thread.Sleep(1);
            }

            // Stored before Resize, which reads it to decide whether to use this fixed size or the
            // context's viewport size.
            _fixedViewPortSize = viewPortSize;
            Resize(context);
        }

        /// <summary>
        /// Raised by CefSharp when a frame finishes loading. It focuses the browser, marks the page
        /// ready and queues a stxl.ready() call, which Update runs together with any earlier queued
        /// calls.
        /// </summary>
        private void FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            _browser.GetBrowser().GetHost().SendFocusEvent(true);

            _pageReady = true;
            _pageBecameReady = true;
            lock (_pendingCalls) _pendingCalls.Enqueue(@"{ if (stxl && stxl.ready) stxl.ready(); }");
        }
        
        /// <summary>
        /// Forwards raw window messages only while the browser is ready, the surface is enabled and
        /// user input is not disabled. Key and character messages go to SendKeyEvent unchanged.
        /// Mouse messages become CEF mouse events at the mouse position, with modifiers from
        /// GetModifiers; messages not listed here are ignored.
        /// </summary>
        public void ProcessMessages(int msg, IntPtr wParam, IntPtr lParam, MouseState mouse)
        {
            if (BrowserCore.Disabled) return;

            if (_browserReady && _enabled && !_disableUserInput)
            {
                switch (msg)
                {
                    case (int)WindowsMessage.Char:
                    case (int)WindowsMessage.SysChar:
                    case (int)WindowsMessage.IMEChar:
                        _browser.SendKeyEvent(msg, wParam, lParam);
                        break;
                    case (int)WindowsMessage.KeyDown:
                    case (int)WindowsMessage.KeyUp:
                    case (int)WindowsMessage.SysKeyDown:
                    case (int)WindowsMessage.SysKeyUp:
                        _browser.SendKeyEvent(msg, wParam, lParam);
                        break;
                    case (int)WindowsMessage.MouseMove:
                        _browserHost.SendMouseMoveEvent(mouse.X, mouse.Y, false, GetModifiers(mouse));
                        break;
                    case (int)WindowsMessage.LeftButtonDown:
                        _browserHost.SendMouseClickEvent(mouse.X, mouse.Y, MouseButtonType.Left, false, 1, GetModifiers(mouse));
                        break;
                    case (int)WindowsMessage.LeftButtonUp:
                        _browserHost.SendMouseClickEvent(mouse.X, mouse.Y, MouseButtonType.Left, true, 1, GetModifiers(mouse));
                        break;
                    // A double click is sent as a button-up event with click count 2, after the
                    // single down and up events that precede it.
                    case (int)WindowsMessage.LeftButtonDoubleClick:
                        _browserHost.SendMouseClickEvent(mouse.X, mouse.Y, MouseButtonType.Left, true, 2, GetModifiers(mouse));
                        break;
                    case (int)WindowsMessage.RightButtonDown:
                        _browserHost.SendMouseClickEvent(mouse.X, mouse.Y, MouseButtonType.Right, false, 1, GetModifiers(mouse));
                        break;
                    case (int)WindowsMessage.RightButtonUp:
                        _browserHost.SendMouseClickEvent(mouse.X, mouse.Y, MouseButtonType.Right, true, 1, GetModifiers(mouse));
                        break;
                    case (int)WindowsMessage.RightButtonDoubleClick:
                        _browserHost.SendMouseClickEvent(mouse.X, mouse.Y, MouseButtonType.Right, true, 2, GetModifiers(mouse));
                        break;
                    case (int)WindowsMessage.MiddleButtonDown:
                        _browserHost.SendMouseClickEvent(mouse.X, mouse.Y, MouseButtonType.Middle, false, 1, GetModifiers(mouse));
                        break;
                    case (int)WindowsMessage.MiddleButtonUp:
                        _browserHost.SendMouseClickEvent(mouse.X, mouse.Y, MouseButtonType.Middle, true, 1, GetModifiers(mouse));
                        break;
                    case (int)WindowsMessage.MiddleButtonDoubleClick:
                        _browserHost.SendMouseClickEvent(mouse.X, mouse.Y, MouseButtonType.Middle, true, 2, GetModifiers(mouse));
                        break;
                    case 0x0103:
                        break;
                }
            }
        }

        /// <summary>
        /// Builds CEF modifier flags from the mouse buttons and keyboard state. Control and Alt set
        /// both IsLeft and IsRight, while each Shift key sets only its own side. For example, left
        /// button held with Left Shift gives LeftMouseButton | ShiftDown | IsLeft.
        /// </summary>
        public static CefEventFlags GetModifiers(MouseState e)
        {
            var modifiers = (CefEventFlags)0;
            if (e.LeftButton == ButtonState.Pressed)
            {
                modifiers = modifiers | CefEventFlags.LeftMouseButton;
            }
            if (e.MiddleButton == ButtonState.Pressed)
            {
                modifiers = modifiers | CefEventFlags.MiddleMouseButton;
            }
            if (e.RightButton == ButtonState.Pressed)
            {
                modifiers = modifiers | CefEventFlags.RightMouseButton;
            }
            if (ClientContext.InputSource.IsDebugKeyDownLinger(ScanCode.Control))
            {
                modifiers = modifiers | CefEventFlags.ControlDown;
                modifiers = modifiers | CefEventFlags.IsLeft;
                modifiers = modifiers | CefEventFlags.IsRight;
            }
            if (ClientContext.InputSource.IsDebugKeyDownLinger(ScanCode.LeftShift))
            {
                modifiers = modifiers | CefEventFlags.ShiftDown;
                modifiers = modifiers | CefEventFlags.IsLeft;
            }
            if (ClientContext.InputSource.IsDebugKeyDownLinger(ScanCode.RightShift))
            {
                modifiers = modifiers | CefEventFlags.ShiftDown;
                modifiers = modifiers | CefEventFlags.IsRight;
            }
            if (ClientContext.InputSource.IsDebugKeyDownLinger(ScanCode.Alt))
            {
                modifiers = modifiers | CefEventFlags.AltDown;
                modifiers = modifiers | CefEventFlags.IsLeft;
                modifiers = modifiers | CefEventFlags.IsRight;
            }

            return modifiers;
        }

        /// <summary>
        /// Throws if the context or its graphics device is missing, then disposes the old textures
        /// before making new ones. A zero size on either axis becomes 1. Each new texture starts
        /// with a full-size dirty region, and _textureReady goes false so Draw shows the
        /// placeholder until the first upload. It then requests a repaint, re-applies zoom and
        /// forces a full copy.
        /// </summary>
        public void Resize(DeviceContext context)
        {
            if (BrowserCore.Disabled) return;

            if (context == null) throw new ArgumentNullException("context");
            if (context.Graphics == null) throw new ArgumentOutOfRangeException("context.Graphics must not be null");
            if (context.Graphics.GraphicsDevice == null) throw new ArgumentOutOfRangeException("context.Graphics.GraphicsDevice must not be null");

            Cleanup();
            if (_fixedViewPortSize != null) _viewPortSize = _fixedViewPortSize.Value;
            else _viewPortSize = context.GetViewPortSize();

            if (_viewPortSize.X == 0) _viewPortSize.X = 1;
            if (_viewPortSize.Y == 0) _viewPortSize.Y = 1;
            var width = _viewPortSize.X;
            var height = _viewPortSize.Y;

            _browser.Size = new CefSharp.Internals.ViewRect()
            { Width = width, Height = height };

            _textures = new Texture2D[Constants.BrowserRenderSurfaceTextureStagingCount];
            _textureDirtyRegion = new Rectangle[_textures.Length];
            // Sizes above 4096 on either axis throw here; this can happen when no fixed viewport
            // is set and the context reports a larger one.
            if (width > 0 && height > 0 && width <= 4096 && height <= 4096)
            {
                for (var it = 0; it < _textures.Length; it++)
                {
                    _textures[it] = new Texture2D(context.Graphics.GraphicsDevice, width, height, false, SurfaceFormat.Color);
                    _textureDirtyRegion[it] = new Rectangle(0, 0, width, height);
                }
            }
            else
            {
                throw new Exception("BrowserRenderSurface cannot be resized to unsupported size: " + width + ":" + height);
            }

            _textureReady = false;

            if (_browserHost != null) _browserHost.Invalidate(PaintElementType.View);
            TestAndUpdateUIScale();
            if (ClientContext.OverlayController != null) ClientContext.OverlayController.Validate();

            _forceDirty = true;
        }

        #region Managed Scaling
        private bool _initialScaleSet;
        private readonly bool _allowScaling;

        /// <summary>
        /// Sets the browser zoom as log base 1.2 of the scale, so 1.2 raised to the zoom level
        /// equals the scale. Scale 1 gives level 0 and scale 2 gives about 3.80. With neither
        /// scaling option on, the scale is forced to 1.
        /// </summary>
        public void TestAndUpdateUIScale()
        {
            if(BrowserCore.Disabled) return;
            if (!_allowScaling) return;
            if (!_browserReady) return;
            if (_browserHost == null) return;
            if (_browser == null) return;
            if (!Constants.ScaleUIWithResolution && !Constants.AllowManualUIScaling)
            {
                Core.Constants.UIZoomFactor = 1.0f;
                _browserHost.SetZoomLevel(Math.Log(1.0, 1.2));
                return;
            }

            // Automatic scale is the smaller of the two size ratios against MinUIScale, at least 1
            // and floored. For example, a 2560x1440 view with a 1280x720 minimum gives 2, and
            // 1900x1000 against the same gives 1. With manual scaling allowed, ManualUIScale
            // replaces it.
            var size = _browser.Size;
            var scaleX = size.Width / Constants.MinUIScale.X;
            var scaleY = size.Height / Constants.MinUIScale.Y;
            var scale = Math.Max(Math.Min(scaleX, scaleY), 1);
            if (!Constants.AllowManualUIScaling)
                scale = (int) Math.Floor(scale);
            else
                scale = Constants.ManualUIScale;

            Core.Constants.UIZoomFactor = scale;
            _browserHost.SetZoomLevel(Math.Log(scale, 1.2));
            _forceDirty = true;
        }

        private IFrame _browserMainFrame;
        /// <summary>
        /// Revision counters passed by reference to the DeviceContext checks in UpdateTexture, so
        /// that each check reacts once per change.
        /// </summary>
        private int _contextRevision;
        private int _textureFlushRevision;
        private int _deviceResetRevision;
        #endregion
       
        
        public void Load(string resource)
        {
            if(BrowserCore.Disabled) return;

            if (!resource.Contains(":")) resource = "asset://gameassets/" + resource;
            _resource = resource;
            _browserReady = false;
            _pageReady = false;
            _initialScaleSet = false;
            _browserHost = null;
            _browserMainFrame = null;
            lock (_pendingCalls) if (_pendingCalls.Count > 0) _pendingCalls.Clear();
            _forceDirty = true;

            ClearBackBuffer();
        }

        /// <summary>
        /// Clears the back buffer under its bitmap lock, the same lock UpdateTexture takes while
        /// reading it. It does nothing if no back buffer exists yet.
        /// </summary>
        private void ClearBackBuffer()
        {
            var back = _browser.BackBuffer;
            if(back == null) return;
            lock(back.BitmapLockObject)
            {
                back.ClearBitmap();
            }
        }

        /// <summary>
        /// Returns false and leaves _browserReady false when the browser or its host is not yet
        /// available, so Update retries on a later frame. On success it issues the load and marks
        /// the browser ready, while the page stays not ready until FrameLoadEnd.
        /// </summary>
        private bool DocumentReady()
        {
            var browser = _browser.GetBrowser();
            if (browser == null) return false;

            _browserHost = browser.GetHost();
            if (_browserHost == null) return false;

            _pageReady = false;
            _pageBecameReady = false;
            _browser.Load(_resource);
            _browserReady = true;
            _forceDirty = true;
            return true;
        }

        #endregion

        /// <summary>
        /// Per-frame order: handle a full refresh, load the pending resource, set zoom and main
        /// frame once the page is ready, request a repaint if uploads have stalled, send queued
        /// scripts, dispatch the last poll result, then start the next poll.
        /// </summary>
        public void Update()
        {
            if (BrowserCore.Disabled) return;

            using (new TraceScope(TraceKeys.BrowserRenderSurface_Update))
            {
                ProcessBaseInput();
  
                if (!_browserReady && _browser.IsBrowserInitialized)
                {
                    DocumentReady();
                }

                // Runs once per load. A page that reports ready without a main frame throws here.
                if (_pageReady && _browserReady && !_initialScaleSet)
                {
                    TestAndUpdateUIScale();
                    _browserMainFrame = _browser.GetMainFrame();
                    _initialScaleSet = true;
                    if(_browserMainFrame==null) throw new Exception("Surface not in correct state initialize");
                }

                if (_browserReady && _pageReady)
                {
                    // Counts Updates since the last upload not caused by this repaint request. The
                    // request fires only when the count is exactly 10. The upload it triggers
                    // clears _invalidatedTexture without resetting the count, so the count passes
                    // 10 and no further request fires until an ordinary upload resets it to 0.
                    _updatesSinceLastTextureUpdate++;
                    if (_updatesSinceLastTextureUpdate == 10)
                    {
                        _invalidatedTexture = true;
                        _browserHost.Invalidate(PaintElementType.View);
                    }

                    // Scripts are run in queue order, including the stxl.ready() call added by
                    // FrameLoadEnd.
                    lock (_pendingCalls)
                        while (_pendingCalls.Count > 0)
                            _browser.ExecuteScriptAsync(_pendingCalls.Dequeue());

                    // Each entry needs "target" and "argument" and a registered handler; otherwise
                    // it is skipped, with a log line for the last two cases. An exception from one
                    // handler is logged and the loop continues. A JSON parse failure is logged and
                    // the whole result is dropped. The blob is released either way.
                    if (_pendingCallReceiver.IsCompleted)
                    {
                        var result = _pendingCallReceiver.Result as string;
                        _pendingCallReceiver.Reset();
                        if (result != null)
                        {
                            var blob = BlobAllocator.Blob(true);
                            try
                            {
                                blob.ReadJson(result);

                                foreach (var command in blob.GetList("list"))
                                {
                                    var entry = command.Blob();
                                    if (!entry.Contains("target"))
                                    {
                                        continue;
                                    }
                                    var target = entry.GetString("target");
                                    if (!entry.Contains("argument"))
                                    {
                                        Logger.WriteLine("Missing javascript callback argument: " + target);
                                        continue;
                                    }
                                    var argument = entry.GetString("argument");
                                    Action<string> functor;
                                    if (!_functions.TryGetValue(target, out functor))
                                    {
                                        Logger.WriteLine("Missing javascript callback: " + target + " argument: " + argument);
                                        continue;
                                    }
                                    try
                                    {
                                        functor(argument);
                                    }
                                    catch (Exception exception)
                                    {
                                        Logger.LogException("Error while handling javascript callback. Command:" + entry, exception);
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                Logger.LogException("Failed to handle javascript callback: " + result, exception);
                            }
                            Blob.Deallocate(ref blob);
                        }
                    }

                    // A new poll starts only when a main frame exists and the receiver reports
                    // IsReady.
                    if (_browserMainFrame != null && _pendingCallReceiver.IsReady)
                    {
                        _pendingCallReceiver.Start();
                        _browserMainFrame.EvaluateScriptAsyncReceiver(PollFunction, _pendingCallReceiver);
                    }
                }
            }
        }

        /// <summary>
        /// On a full-refresh click it resets the same state as Load, but reloads the current page
        /// ignoring the cache, and resets the overlay controller.
        /// </summary>
        private void ProcessBaseInput()
        {
            if (ClientContext.InputSource.FullRefreshDownClicked())
            {
                _browserReady = false;
                _pageReady = false;
                _initialScaleSet = false;
                _browserHost = null;
                _browserMainFrame = null;
                _browser.Reload(true);
                lock (_pendingCalls) if (_pendingCalls.Count > 0) _pendingCalls.Clear();
                ClientContext.OverlayController.Reset();
            }
        }

        /// <summary>
        /// Maps each clicked interface button to its page function. Several buttons can fire in one
        /// frame, each sending its own call in this order. Tab1 to Tab5 call tabNum with "1" to
        /// "5", and Journal uses IsGameDown rather than a click check.
        /// </summary>
        public void ProcessInput(bool skipLetters)
        {
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Enter, skipLetters))
            {
                CallFunction("pressEnter");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Accept, skipLetters))
            {
                CallFunction("pressAccept");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Back, skipLetters))
            {
                CallFunction("pressBack");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Up, skipLetters))
            {
                CallFunction("moveUp");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Down, skipLetters))
            {
                CallFunction("moveDown");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Left, skipLetters))
            {
                CallFunction("moveLeft");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Right, skipLetters))
            {
                CallFunction("moveRight");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.ScrollUp, skipLetters))
            {
                CallFunction("scrollUp");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.ScrollDown, skipLetters))
            {
                CallFunction("scrollDown");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.ScrollLeft, skipLetters))
            {
                CallFunction("scrollLeft");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.ScrollRight, skipLetters))
            {
                CallFunction("scrollRight");
            }

            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Previous, skipLetters))
            {
                CallFunction("pressPrevious");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Next, skipLetters))
            {
                CallFunction("pressNext");
            }

            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.PreviousTab, skipLetters))
            {
                CallFunction("tabPrevious");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.NextTab, skipLetters))
            {
                CallFunction("tabNext");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.TabUp, skipLetters))
            {
                CallFunction("tabUp");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.TabDown, skipLetters))
            {
                CallFunction("tabDown");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Tab1, skipLetters))
            {
                CallFunction("tabNum", "1");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Tab2, skipLetters))
            {
                CallFunction("tabNum", "2");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Tab3, skipLetters))
            {
                CallFunction("tabNum", "3");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Tab4, skipLetters))
            {
                CallFunction("tabNum", "4");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Tab5, skipLetters))
            {
                CallFunction("tabNum", "5");
            }

            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Reset, skipLetters))
            {
                CallFunction("reset");
            }

            if (ClientContext.InputSource.IsGameDown(GameLogicalButton.Journal))
            {
                CallFunction("toggleJournal");
            }
        }

        /// <summary>
        /// Reduced form of ProcessInput that handles only Enter and Accept.
        /// </summary>
        public void ProcessLiteInput(bool skipLetters)
        {
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Enter, skipLetters))
            {
                CallFunction("pressEnter");
            }
            if (ClientContext.InputSource.IsInterfaceDownClicked(InterfaceLogicalButton.Accept, skipLetters))
            {
                CallFunction("pressAccept");
            }
        }

        /// <summary>
        /// Sends vertical wheel movement at the mouse position with no modifiers whenever a host
        /// exists; it does not check _enabled or _disableUserInput.
        /// </summary>
        private void ScrollMouse(int delta, MouseState mouse)
        {
            if (_browserHost != null) 
                _browserHost.SendMouseWheelEvent(mouse.X, mouse.Y, 0, delta, CefEventFlags.None);
        }

        /// <summary>
        /// Draws a full-screen quad with depth off, non-premultiplied blending and the WebOverlay
        /// or WebOverlayCC shader. It shows the active staging texture only when page, browser and
        /// texture are all ready, and the "webpending" texture otherwise. Shader and render state
        /// are popped in reverse push order.
        /// </summary>
        public void Draw(DeviceContext context)
        {
            if (BrowserCore.Disabled) return;
            context.PushRenderState();
            context.PushShader();
            context.DepthBuffer(false, false);
            context.Graphics.GraphicsDevice.BlendState = BlendState.NonPremultiplied;
            context.SetShader(context.GetShader(Constants.ColorCorrectionActive ? "WebOverlayCC" : "WebOverlay"));
            if (_pageReady && _browserReady && _textureReady)
            {
                context.SetTexture(_textures[_activeTexture]);
            }
            else context.SetTexture(context.GetTexture("webpending"));
            context.RenderFullscreenQuad();
            context.PopShader();
            context.PopRenderState();
        }


        #region Staging Textures

        /// <summary>
        /// Fields shared by Update and UpdateTexture: the stall counter, whether a texture has been
        /// uploaded since Resize, whether Update requested a repaint, and whether a full copy is
        /// pending.
        /// </summary>
        private int _updatesSinceLastTextureUpdate;
        private bool _textureReady;
        private bool _invalidatedTexture;
        private bool _forceDirty;

        /// <summary>
        /// Copies the browser back buffer into a staging texture. A context refresh triggers
        /// Resize, and a texture flush or device reset forces a full copy. The bitmap lock is only
        /// tried, not waited on, so a busy paint skips this frame and it is retried later. The
        /// dirty state is checked again inside the lock because it may change before the lock is
        /// taken.
        /// </summary>
        public unsafe void UpdateTexture(DeviceContext context)
        {
            if (BrowserCore.Disabled) return;
            

            if(context.CheckContextRefresh(ref _contextRevision))
            {
                Resize(context);
            }

            if(context.CheckTextureFlush(ref _textureFlushRevision))
            {
                _forceDirty = true;
            }

            if(context.CheckContextDeviceReset(ref _deviceResetRevision))
            {
                _forceDirty = true;
            }

            var back = _browser.BackBuffer;
            if (back == null) return;

            if(!_forceDirty && !back.Dirty)
                return;

            if(!Monitor.TryEnter(back.BitmapLockObject)) return;
            byte[] source;
            Rectangle dirtyRegion;
            try
            {

                if(!_forceDirty && !back.Dirty) return;
                back.Dirty = false;
                // A frame painted at a different size, such as just after Resize, is dropped; its
                // Dirty flag has already been cleared.
                if (back.Width != _viewPortSize.X || back.Height != _viewPortSize.Y)
                {
                    return;
                }

                if (back.Buffer == null)
                {
                    return;
                }
                // A forced copy marks the whole viewport dirty and sets FullScan on the back
                // buffer.
                if (_forceDirty)
                {
                    back.FullScan = true;
                    back.Dirty = true;
                    back.DirtyRect = new CefDirtyRect(0, 0, _viewPortSize.X, _viewPortSize.Y);
                    _forceDirty = false;
                }

                if (back.DirtyRect.Width == 0 || back.DirtyRect.Height == 0) return;
                var backBufferDirtyRegion = new Rectangle(back.DirtyRect.X, back.DirtyRect.Y,
                    back.DirtyRect.Width, back.DirtyRect.Height);

                // The new dirty rect is combined into every staging texture's pending region. The
                // back-buffer rect is then emptied so the same area is not counted twice.
                for (var it = 0; it < _textures.Length; it++)
                {
                    _textureDirtyRegion[it] = _textureDirtyRegion[it].CombineDirtyRegion(backBufferDirtyRegion);
                }

                back.DirtyRect = new CefDirtyRect();

                source = back.Buffer;
            }
            finally
            {
                Monitor.Exit(back.BitmapLockObject);
            }

            if (_invalidatedTexture)
            {
                _invalidatedTexture = false;
            }
            else
            {
                _updatesSinceLastTextureUpdate = 0;
            }

            context.DropTexture();
            _activeTexture = (_activeTexture + 1) % _textures.Length;
            _activeTexture =0;
            dirtyRegion = _textureDirtyRegion[_activeTexture];

            dirtyRegion = ClampDirtyRect(dirtyRegion, _viewPortSize);
            // A region at least three quarters of the viewport width is widened to full rows, so
            // the upload becomes one contiguous copy. With a 1920 viewport, width 1500 gives 6000
            // >= 5760 and is widened, while width 1400 gives 5600 and is not.
            if (dirtyRegion.Width * 4 >= _viewPortSize.X*3)
            {
                dirtyRegion.X = 0;
                dirtyRegion.Width = _viewPortSize.X;
            }

            using (new TraceScope(TraceKeys.BrowserRenderSurface_UpdateTexture_SetData))
            {
                fixed (byte* fixedSource = source)
                {
                    // For full rows, the data starts at row Y in the 4-byte-per-pixel source, at
                    // offset Width*Y*4, and Width*Height*4 bytes follow contiguously.
                    if (dirtyRegion.Width == _viewPortSize.X)
                    {
                        _textures[_activeTexture].SetDataPointerEXT
                            (0, dirtyRegion, new IntPtr(fixedSource + dirtyRegion.Width * dirtyRegion.Y * 4), dirtyRegion.Width * dirtyRegion.Height * 4);
                    }
                    else
                    {
                        // Narrower regions are packed row by row into the pooled _blitBuffer. The
                        // buffer is replaced only when it is too small, so it only grows.
                        var size = dirtyRegion.Width * dirtyRegion.Height * 4;
                        if (_blitBuffer == null || _blitBuffer.Length < size)
                        {
                            if (_blitBuffer != null) Allocator.ByteAllocator.Release(ref _blitBuffer);
                            _blitBuffer = Allocator.ByteAllocator.AllocateCleared(size);
                        }

                        fixed (byte* fixedTarget = _blitBuffer)
                        {
                           Blit(fixedSource, _viewPortSize, dirtyRegion, fixedTarget);
                            _textures[_activeTexture].SetDataPointerEXT
                                (0, dirtyRegion, new IntPtr(fixedTarget), size);                           
                        }
                    }
                }
            }

            // After the upload this texture's pending region is empty, and Draw may now use it.
            _textureDirtyRegion[_activeTexture] = new Rectangle(0, 0, 0, 0);
            _textureReady = true;
        }

        /// <summary>
        /// Fields used by UpdateTexture, Resize, Init and Dispose: the pooled blit buffer, the
        /// fixed viewport size, and the input handler delegates. The delegates are kept so Dispose
        /// can unregister the same instances.
        /// </summary>
        private byte[] _blitBuffer;
        private Vector2I? _fixedViewPortSize;
        private Action<int, IntPtr, IntPtr, MouseState> _processMessagesAction;
        private Action<int, MouseState> _scrollMouseAction;

        /// <summary>
        /// Keeps the rect inside the viewport by pulling X and Y into 0..size and trimming Width
        /// and Height. For example, on 800x600 the rect (700,500,200,200) becomes
        /// (700,500,100,100). A negative X or Y is moved to 0 without changing Width or Height.
        /// </summary>
        private Rectangle ClampDirtyRect(Rectangle rect, Vector2I size)
        {
            if (rect.X < 0) rect.X = 0;
            if (rect.Y < 0) rect.Y = 0;
            if (rect.X > size.X) rect.X = size.X;
            if (rect.Y > size.Y) rect.Y = size.Y;
            if (rect.X + rect.Width > size.X) rect.Width = size.X - rect.X;
            if (rect.Y + rect.Height > size.Y) rect.Height = size.Y - rect.Y;
            return rect;
        }
        /// <summary>
        /// Copies a sub-rectangle of a 4-byte-per-pixel image into a tightly packed target. The
        /// source starts at (X + Y*stride)*4 and advances a full source row each line, while the
        /// target advances only Width*4. For example, on an 800-wide source with X=100, Y=10,
        /// Width=50, the copy starts at byte 32400, copies 200 bytes per row and moves the source
        /// on by 3200.
        /// </summary>
        private unsafe void Blit(byte* source, Vector2I sourceSize, Rectangle rect, byte* target)
        {
            source = &source[(rect.X + rect.Y * sourceSize.X) * 4];
            var width = rect.Width * 4;
            for (var it = 0; it < rect.Height; it++)
            {
                Plukit.Base.Platform.MemOps.CopyBinary(target, source, width);
                source = &source[sourceSize.X * 4];
                target = &target[width];
            }
        }

        /// <summary>
        /// Disposes the staging textures and sets the array to null; Resize builds new ones
        /// afterwards and Dispose calls this first.
        /// </summary>
        private void Cleanup()
        {
            if (_textures != null)
            {
                foreach (var texture in _textures) if (texture != null) texture.Dispose();
                _textures = null;
            }
        }

        #endregion

        public void ClearCallbacks()
        {
            _functions.Clear();
        }

        public void Enable()
        {
            if (BrowserCore.Disabled) return;
            _enabled = true;
        }

        /// <summary>
        /// Stopping loads empty.html before the flag is cleared, so the disabled surface is left
        /// with an empty page.
        /// </summary>
        public void Disable()
        {
            if (BrowserCore.Disabled) return;
            Stop();
            _enabled = false;
        }

        /// <summary>
        /// Blocks forwarded window input and takes focus from the browser if a host exists;
        /// EnableUserInput reverses both.
        /// </summary>
        public void DisableUserInput()
        {
            if (BrowserCore.Disabled) return;
            _disableUserInput = true;
            if (_browserHost != null) _browserHost.SetFocus(false);
        }

        public void EnableUserInput()
        {
            if (BrowserCore.Disabled) return;
            _disableUserInput = false;
            if (_browserHost != null) _browserHost.SetFocus(true);
        }

        /// <summary>
        /// Halts the current load and then routes through Load, so empty.html is loaded on the next
        /// Update with queued calls dropped.
        /// </summary>
        public void Stop()
        {
            if (BrowserCore.Disabled) return;
            _browser.Stop();
            Load("empty.html");
        }

        public bool BrowserLoaded()
        {
            return _browser != null;
        }

        /// <summary>
        /// Binds the current staging texture without checking readiness; Resize must have run
        /// first, since that is where the textures are created.
        /// </summary>
        public void SetTexture(DeviceContext graphics)
        {
            if (BrowserCore.Disabled) return;
            graphics.SetTexture(_textures[_activeTexture]);
        }

        /// <summary>
        /// Window message codes this class forwards to the browser from ProcessMessages.
        /// </summary>
        private enum WindowsMessage
        {
            KeyDown = 0x0100,
            KeyUp = 0x0101,
            Char = 0x0102,
            MouseMove  = 0x200,
            LeftButtonDown = 0x0201,
            LeftButtonUp = 0x0202,
            LeftButtonDoubleClick = 0x0203,
            RightButtonDown = 0x0204,
            RightButtonUp = 0x0205,
            RightButtonDoubleClick = 0x0206,
            MiddleButtonDown = 0x0207,
            MiddleButtonUp = 0x0208,
            MiddleButtonDoubleClick = 0x0209,
            SysKeyDown = 0x0104,
            SysKeyUp = 0x0105,
            SysChar = 0x0106,
            IMEChar = 0x286,
        }

        /// <summary>
        /// Set by FrameLoadEnd and cleared by Load, DocumentReady and a full refresh; it gates
        /// script calls, polling and drawing.
        /// </summary>
        private bool _pageReady;

        /// <summary>
        /// Returns true at most once per page load: the flag is cleared on every call, whether or
        /// not the result is true.
        /// </summary>
        public bool PollPageBecameReady()
        {
            if (BrowserCore.Disabled) return false;
            var result = _pageReady && _pageBecameReady && _browserReady;
            _pageBecameReady = false;
            return result;
        }
    }
}
