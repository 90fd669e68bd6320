// Stand-in for CefSharp's IWebBrowser (the contract of a browser control) and the
// WebBrowserExtensions that act on its main frame (GetMainFrame, Stop, Reload,
// ExecuteScriptAsync).
using System;

namespace CefSharp {
    public interface IWebBrowser {
        bool IsBrowserInitialized { get; }
        bool Focus();

        /// <summary>The browser behind the control; throws before it has been created.</summary>
        IBrowser GetBrowser();
    }

    public static class WebBrowserExtensions {
        public static IFrame GetMainFrame(this IWebBrowser browser) {
            var cefBrowser = browser.GetBrowser();
            return cefBrowser == null ? null : cefBrowser.MainFrame;
        }

        public static void Stop(this IWebBrowser browser) {
            var cefBrowser = browser.GetBrowser();
            if (cefBrowser != null) cefBrowser.StopLoad();
        }

        public static void Reload(this IWebBrowser browser, bool ignoreCache) {
            var cefBrowser = browser.GetBrowser();
            if (cefBrowser != null) cefBrowser.Reload(ignoreCache);
        }

        /// <summary>Runs a script in the main frame without waiting for (or getting) a result.</summary>
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script) {
            var frame = browser.GetMainFrame();
            if (frame != null) frame.ExecuteJavaScriptAsync(script);
        }

        public static void ThrowExceptionIfBrowserNotInitialized(this IWebBrowser browser) {
            if (!browser.IsBrowserInitialized) {
                throw new InvalidOperationException("The browser has not been initialized yet. Wait for its BrowserInitialized event (IsBrowserInitialized) before using it.");
            }
        }
    }
}
