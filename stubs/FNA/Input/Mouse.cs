// Stand-in for FNA's Microsoft.Xna.Framework.Input Mouse, MouseState and ButtonState: a mouse
// that never moves or clicks by itself. SetPosition moves the reported cursor.
using System;

namespace Microsoft.Xna.Framework.Input {
    public enum ButtonState {
        Released,
        Pressed
    }

    public struct MouseState {
        public MouseState(int x, int y, int scrollWheel, ButtonState leftButton, ButtonState middleButton, ButtonState rightButton, ButtonState xButton1, ButtonState xButton2) : this() {
            X = x;
            Y = y;
            ScrollWheelValue = scrollWheel;
            LeftButton = leftButton;
            MiddleButton = middleButton;
            RightButton = rightButton;
            XButton1 = xButton1;
            XButton2 = xButton2;
        }

        public int X { get; internal set; }
        public int Y { get; internal set; }
        public int ScrollWheelValue { get; internal set; }
        public ButtonState LeftButton { get; internal set; }
        public ButtonState MiddleButton { get; internal set; }
        public ButtonState RightButton { get; internal set; }
        public ButtonState XButton1 { get; internal set; }
        public ButtonState XButton2 { get; internal set; }

        public static bool operator ==(MouseState a, MouseState b) {
            return a.X == b.X && a.Y == b.Y && a.ScrollWheelValue == b.ScrollWheelValue
                && a.LeftButton == b.LeftButton && a.MiddleButton == b.MiddleButton && a.RightButton == b.RightButton
                && a.XButton1 == b.XButton1 && a.XButton2 == b.XButton2;
        }

        public static bool operator !=(MouseState a, MouseState b) {
            return !(a == b);
        }

        public override bool Equals(object obj) {
            return obj is MouseState && this == (MouseState)obj;
        }

        public override int GetHashCode() {
            return X ^ (Y << 16) ^ ScrollWheelValue;
        }

        public override string ToString() {
            return "[MouseState X=" + X + ", Y=" + Y + ", Wheel=" + ScrollWheelValue + ", Left=" + LeftButton + ", Middle=" + MiddleButton + ", Right=" + RightButton + "]";
        }
    }

    public static class Mouse {
        private static int x;
        private static int y;

        /// <summary>
        /// Called with the button (0 left, 1 middle, 2 right) of each click; a device that sends
        /// no clicks never calls it.
        /// </summary>
        public static Action<int> ClickedEXT;

        /// <summary>
        /// Buttons are always released and the wheel is always 0, where FNA reports the real mouse.
        /// X and Y are whatever SetPosition last set, or 0 before any call.
        /// </summary>
        public static MouseState GetState() {
            return new MouseState(x, y, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
        }

        /// <summary>
        /// Only the reported position changes; FNA also moves the system cursor.
        /// </summary>
        public static void SetPosition(int x, int y) {
            Mouse.x = x;
            Mouse.y = y;
        }
    }
}
