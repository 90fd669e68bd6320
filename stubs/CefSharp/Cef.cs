// Stand-in for CefSharp's Cef (CefSharp.Core: process-wide start-up and shut-down of the
// Chromium Embedded Framework), CefSettings, LogSeverity and the global cookie manager.
// No Chromium runs here: initialisation always succeeds, the settings are only kept.
using System;
using System.Collections.Generic;

namespace CefSharp {
    public static class Cef {
        private static readonly object Sync = new object();
        private static bool _initialized;
        private static CookieManager _globalCookieManager;

        public static bool IsInitialized {
            get { lock (Sync) return _initialized; }
        }

        /// <summary>
        /// Starts the (absent) browser process. Like the real library it refuses a second
        /// initialisation while one is running; after Shutdown it can start again, since no
        /// native state is left behind.
        /// </summary>
        public static bool Initialize(CefSettings settings, bool performDependencyCheck, bool shutdownOnProcessExit) {
            if (settings == null) throw new ArgumentNullException("settings");
            lock (Sync) {
                if (_initialized) return false;
                _globalCookieManager = new CookieManager();
                _initialized = true;
                return true;
            }
        }

        public static ICookieManager GetGlobalCookieManager() {
            lock (Sync) {
                if (_globalCookieManager == null) _globalCookieManager = new CookieManager();
                return _globalCookieManager;
            }
        }

        public static void Shutdown() {
            lock (Sync) {
                _initialized = false;
            }
        }
    }

    public class CefSettings {
        private readonly Dictionary<string, string> _cefCommandLineArgs = new Dictionary<string, string>();

        public int RemoteDebuggingPort { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public string CachePath { get; set; }
        public bool WindowlessRenderingEnabled { get; set; }
        public bool MultiThreadedMessageLoop { get; set; }

        /// <summary>Chromium command-line switches, name to value.</summary>
        public IDictionary<string, string> CefCommandLineArgs {
            get { return _cefCommandLineArgs; }
        }
    }

    public enum LogSeverity {
        Default = 0,
        Warning = 3,
    }

    public interface ICookieManager {
        bool SetStoragePath(string path, bool persistSessionCookies);
        void SetSupportedSchemes(string[] schemes);
    }

    /// <summary>Accepts what it is told; there are no cookies to store.</summary>
    internal sealed class CookieManager : ICookieManager {
        public bool SetStoragePath(string path, bool persistSessionCookies) {
            return true;
        }

        public void SetSupportedSchemes(string[] schemes) {
        }
    }
}
