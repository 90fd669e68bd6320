#region

using System;
using System.Diagnostics;
using System.Threading;
using CefSharp;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Rendering;
using Dornenor.Trace;
using Rectangle = System.Drawing.Rectangle;

#endregion

namespace Dornenor.Browser {
    public class BrowserCore {
        public static bool Disabled = false;

        private bool _initialized;

        /// <summary>
        /// Does nothing when Disabled is set or after the first successful call. Cef can only be
        /// initialized once per process.
        /// </summary>
        public void Initialize() {
            if (Disabled) return;
            if(_initialized) return;

            //Settings our various browser config.
            var settings = new CefSettings();
            // Exposes DevTools on port 8086, but only while a debugger is attached or the client
            // console is enabled.
            if (Debugger.IsAttached || Constants.ShowConsoleClient) settings.RemoteDebuggingPort = 8086;
            settings.LogSeverity = LogSeverity.Warning;
            settings.CachePath = "cache";

            // Offscreen rendering combined with CEF's own message thread lets the game pull frames
            // without a window or a pump.
            settings.WindowlessRenderingEnabled = true;
            settings.MultiThreadedMessageLoop = true;

            //These setting fix graphical issues we encountered early in development, it's possible they're
            //fixed in a more recent version of CefSharp.
            settings.CefCommandLineArgs.Add("disable-surfaces", "1");
            settings.CefCommandLineArgs.Add("disable-gpu", "1");
            settings.CefCommandLineArgs.Add("disable-gpu-compositing", "1");
            settings.CefCommandLineArgs.Add("enable-begin-frame-scheduling", "1");
            settings.CefCommandLineArgs.Add("disable-direct-write", "1");

            // Skips proxy detection, and stops swipe gestures from navigating back in history.
            settings.CefCommandLineArgs.Add("no-proxy-server", "1");
            settings.CefCommandLineArgs.Add("overscroll-history-navigation", "0");

            //We need to do these initialization calls soon as possible, otherwise bad stuff occurs
            using (new TraceScope(TraceKeys.CefInitialize)) {
                if (!Cef.Initialize(settings, true, false)) {
                    throw new Exception("Unable to Initialize Cef");
                }
            }

            //Make sure initialization has finished before we launch CEFSharp stuff
            using (new TraceScope(TraceKeys.CefInitializeWait)) {
                while (!Cef.IsInitialized) Thread.Sleep(1);
            }

            // Cookies persist in a "cookies" folder, and the custom asset scheme is allowed to
            // carry them.
            var globalCookieManager = Cef.GetGlobalCookieManager();
            globalCookieManager.SetStoragePath("cookies", false);

            //Handle assets in a reliable and mod friendly way.
            globalCookieManager.SetSupportedSchemes(new[] { CefSharpSchemeHandlerFactory.SchemeName });

            _initialized = true;
        }

        public void Update() {
            
        }

        /// <summary>
        /// Cef.Shutdown is final for the process, so Initialize cannot bring the browser back
        /// afterwards.
        /// </summary>
        public void Dispose() {
            if (Disabled) return;
            Cef.Shutdown();
            _initialized = false;
        }

        public void CheckInitialized() {
            if (!_initialized) throw new Exception("BrowserCore not initialized");
        }
    }
}
