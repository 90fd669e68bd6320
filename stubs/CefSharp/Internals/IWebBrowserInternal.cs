// Stand-in for CefSharp.Internals.IWebBrowserInternal and IRenderWebBrowser: the side of a
// browser control that the browser adapter calls back (creation, load events, address, title...)
// and, for windowless (offscreen) controls, the paint-related callbacks.
using System;

namespace CefSharp.Internals {
    public interface IWebBrowserInternal : IWebBrowser {
        IBrowserAdapter BrowserAdapter { get; }
        bool HasParent { get; set; }
        IntPtr ControlHandle { get; }

        void OnAfterBrowserCreated(IBrowser browser);
        void SetAddress(AddressChangedEventArgs args);
        void SetLoadingStateChange(LoadingStateChangedEventArgs args);
        void SetTitle(TitleChangedEventArgs args);
        void SetTooltipText(string tooltipText);
        void OnFrameLoadStart(FrameLoadStartEventArgs args);
        void OnFrameLoadEnd(FrameLoadEndEventArgs args);
        void OnConsoleMessage(ConsoleMessageEventArgs args);
        void OnStatusMessage(StatusMessageEventArgs args);
        void OnLoadError(LoadErrorEventArgs args);
    }

    public interface IRenderWebBrowser : IWebBrowserInternal {
        ScreenInfo GetScreenInfo();
        ViewRect GetViewRect();
        BitmapInfo CreateBitmapInfo(bool isPopup);
        void InvokeRenderAsync(BitmapInfo bitmapInfo);
        void SetCursor(IntPtr handle, CefCursorType type);
        bool StartDragging(IDragData dragData, DragOperationsMask mask, int x, int y);
        void SetPopupIsOpen(bool show);
        void SetPopupSizeAndPosition(int width, int height, int x, int y);
    }

    /// <summary>What a browser control asks of its adapter.</summary>
    public interface IBrowserAdapter {
    }
}
