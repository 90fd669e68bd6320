// Stand-in for CefSharp's IBrowser, IBrowserHost and IFrame (one Chromium browser, its host
// side for input/focus/size, and a frame that loads addresses and runs scripts), and
// JavascriptResponseReceiver, which receives the result of EvaluateScriptAsyncReceiver.
namespace CefSharp {
    public interface IBrowser {
        int Identifier { get; }
        IFrame MainFrame { get; }
        IBrowserHost GetHost();
        void Reload(bool ignoreCache);
        void StopLoad();
    }

    public interface IBrowserHost {
        void WasResized();
        void Invalidate(PaintElementType type);
        void SetFocus(bool focus);
        void SendFocusEvent(bool setFocus);
        void SetZoomLevel(double zoomLevel);
        void SendKeyEvent(int message, int wParam, int lParam);
        void SendMouseMoveEvent(int x, int y, bool mouseLeave, CefEventFlags modifiers);
        void SendMouseClickEvent(int x, int y, MouseButtonType mouseButtonType, bool mouseUp, int clickCount, CefEventFlags modifiers);
        void SendMouseWheelEvent(int x, int y, int deltaX, int deltaY, CefEventFlags modifiers);
    }

    public interface IFrame {
        string Url { get; }
        void LoadUrl(string url);
        void ExecuteJavaScriptAsync(string code);

        /// <summary>Evaluates a script and hands its outcome to the receiver.</summary>
        void EvaluateScriptAsyncReceiver(string script, JavascriptResponseReceiver receiver);
    }

    /// <summary>Receives the outcome of a script evaluation: whether it succeeded, and its value.</summary>
    public abstract class JavascriptResponseReceiver {
        public abstract void Receive(bool success, object value);
    }
}
