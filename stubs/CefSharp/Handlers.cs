// Stand-in for CefSharp's handler interfaces that a web browser control carries (focus, context
// menu, load, request, display... handlers) and the context-menu parameter types. The stand-in
// shows no page, so it calls none of them; those the game implements keep the members it
// implements.
namespace CefSharp {
    public interface IFocusHandler {
        void OnGotFocus();
        bool OnSetFocus(CefFocusSource source);
        void OnTakeFocus(bool next);
    }

    public interface IContextMenuHandler {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface IContextMenuParams {
    }

    public interface IMenuModel {
    }

    public interface IRunContextMenuCallback {
    }

    public interface IDragData {
    }

    public interface IFindHandler {
    }

    public interface IJsDialogHandler {
    }

    public interface IDialogHandler {
    }

    public interface IDownloadHandler {
    }

    public interface IKeyboardHandler {
    }

    public interface ILoadHandler {
    }

    public interface ILifeSpanHandler {
    }

    public interface IDisplayHandler {
    }

    public interface IRequestHandler {
    }

    public interface IDragHandler {
    }

    public interface IGeolocationHandler {
    }

    public interface IRenderProcessMessageHandler {
    }
}
