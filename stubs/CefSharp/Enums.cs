// Stand-in for CefSharp's enums that the game passes to or receives from the browser:
// CefEventFlags, MouseButtonType, PaintElementType, CefFocusSource, CefCursorType,
// DragOperationsMask, CefMenuCommand. Only the values the game names are listed; the flag values
// are CEF's own bit positions.
using System;

namespace CefSharp {
    [Flags]
    public enum CefEventFlags {
        None = 0,
        ShiftDown = 1 << 1,
        ControlDown = 1 << 2,
        AltDown = 1 << 3,
        LeftMouseButton = 1 << 4,
        MiddleMouseButton = 1 << 5,
        RightMouseButton = 1 << 6,
        IsLeft = 1 << 10,
        IsRight = 1 << 11,
    }

    public enum MouseButtonType {
        Left = 0,
        Middle = 1,
        Right = 2,
    }

    public enum PaintElementType {
        View = 0,
    }

    public enum CefFocusSource {
    }

    public enum CefCursorType {
    }

    [Flags]
    public enum DragOperationsMask {
    }

    public enum CefMenuCommand {
    }
}
