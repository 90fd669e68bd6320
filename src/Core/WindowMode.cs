namespace Dornenor.Core {
    /// <summary>
    /// How the game window is shown. Options store it as a number, so the values keep their
    /// order.
    /// </summary>
    public enum WindowMode {
        Windowed = 0,
        Fullscreen = 1,
        Borderless = 2,
    }
}
