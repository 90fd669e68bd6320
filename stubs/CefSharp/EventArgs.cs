// Stand-in for CefSharp's event-argument classes of a web browser control (load start/end,
// loading state, address, title, load error, console and status messages).
using System;

namespace CefSharp {
    public class FrameLoadStartEventArgs : EventArgs {
        public FrameLoadStartEventArgs(IBrowser browser, IFrame frame) {
            Browser = browser;
            Frame = frame;
            Url = frame.Url;
        }

        public IBrowser Browser { get; private set; }
        public IFrame Frame { get; private set; }
        public string Url { get; private set; }
    }

    public class FrameLoadEndEventArgs : EventArgs {
        public FrameLoadEndEventArgs(IBrowser browser, IFrame frame, int httpStatusCode) {
            Browser = browser;
            Frame = frame;
            Url = frame.Url;
            HttpStatusCode = httpStatusCode;
        }

        public IBrowser Browser { get; private set; }
        public IFrame Frame { get; private set; }
        public string Url { get; private set; }
        public int HttpStatusCode { get; private set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs {
        public LoadingStateChangedEventArgs(IBrowser browser, bool canGoBack, bool canGoForward, bool isLoading) {
            Browser = browser;
            CanGoBack = canGoBack;
            CanGoForward = canGoForward;
            IsLoading = isLoading;
        }

        public IBrowser Browser { get; private set; }
        public bool CanGoBack { get; private set; }
        public bool CanGoForward { get; private set; }
        public bool IsLoading { get; private set; }
    }

    public class AddressChangedEventArgs : EventArgs {
        public AddressChangedEventArgs(IBrowser browser, string address) {
            Browser = browser;
            Address = address;
        }

        public IBrowser Browser { get; private set; }
        public string Address { get; private set; }
    }

    public class TitleChangedEventArgs : EventArgs {
        public TitleChangedEventArgs(string title) {
            Title = title;
        }

        public string Title { get; private set; }
    }

    /// <summary>Never raised: the stand-in's loads do not fail.</summary>
    public class LoadErrorEventArgs : EventArgs {
    }

    /// <summary>Never raised: no page script runs to write to the console.</summary>
    public class ConsoleMessageEventArgs : EventArgs {
    }

    /// <summary>Never raised: no page shows status text.</summary>
    public class StatusMessageEventArgs : EventArgs {
    }
}
