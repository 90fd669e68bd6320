/*
 * Collects mouse state for the client. Button input comes from the polled XNA MouseState and from
 * click callbacks set in the constructor, and each button feeds its own SampleState. Consume
 * merges the polled state and returns a snapshot of every button with position and wheel. It then
 * resets the samplers for the next interval. Reset clears them without returning anything, and
 * both Consume and Reset run under one spin lock.
 */
using System.Threading;
using Microsoft.Xna.Framework.Input;

namespace Dornenor.Client {
    internal sealed class MouseSampler {

        private readonly SampleState _left = new SampleState();
        private readonly SampleState _middle = new SampleState();
        private readonly SampleState _right = new SampleState();
        private readonly SampleState _xButton1 = new SampleState();
        private readonly SampleState _xButton2 = new SampleState();
        /// <summary>
        /// The field is not readonly because SpinLock is a mutable struct; a readonly field would
        /// make Enter and Exit act on copies.
        /// </summary>
        private SpinLock _lock = new SpinLock(false);

        public MouseSampler() {
            Mouse.ClickedEXT = Clicked;
        }

        /// <summary>
        /// Click callbacks map buttons 0, 1 and 2 to left, middle and right; the two extra buttons
        /// are read only from polled state.
        /// </summary>
        private void Clicked(int button) {
            if (button == 0) _left.Apply(true);
            if (button == 1) _middle.Apply(true);
            if (button == 2) _right.Apply(true);
        }

        public MouseState Consume(Microsoft.Xna.Framework.Input.MouseState state) {
            var locked = false;
            _lock.Enter(ref locked);
            var res = new MouseState();
            // The delta fields take the state's X, Y and ScrollWheelValue as given.
            res.XDelta = state.X; res.YDelta = state.Y; res.WheelDelta = state.ScrollWheelValue;
            _left.Apply(state.LeftButton == ButtonState.Pressed);
            _middle.Apply(state.MiddleButton == ButtonState.Pressed);
            _right.Apply(state.RightButton == ButtonState.Pressed);
            _xButton1.Apply(state.XButton1 == ButtonState.Pressed);
            _xButton2.Apply(state.XButton2 == ButtonState.Pressed);
            // The snapshot is taken after applying the polled state and before the reset, so it
            // covers both callback clicks and current presses.
            res.Left = _left.Values;
            res.Middle = _middle.Values;
            res.Right = _right.Values;
            res.XButton1 = _xButton1.Values;
            res.XButton2 = _xButton2.Values;
            _left.Reset();
            _middle.Reset();
            _right.Reset();
            _xButton1.Reset();
            _xButton2.Reset();
            _lock.Exit();
            return res;
        }
        public void Reset() {
            var locked = false;
            _lock.Enter(ref locked);
            _left.Apply(false);
            _middle.Apply(false);
            _right.Apply(false);
            _xButton1.Apply(false);
            _xButton2.Apply(false);
            _left.Reset();
            _middle.Reset();
            _right.Reset();
            _xButton1.Reset();
            _xButton2.Reset();
            _lock.Exit();
        }

        public void Dispose() {
        }

        /// <summary>
        /// The snapshot returned by Consume. ToString lists its fields in braces, separated by
        /// commas.
        /// </summary>
        internal struct MouseState {
            public int XDelta;
            public int YDelta;
            public int WheelDelta;
            public SampleState.SampleStateLiveValues Left;
            public SampleState.SampleStateLiveValues Middle;
            public SampleState.SampleStateLiveValues Right;
            public SampleState.SampleStateLiveValues XButton1;
            public SampleState.SampleStateLiveValues XButton2;
            public override string ToString() {
                return "{" + XDelta + "," + YDelta + "," + WheelDelta + "," + Left + "," + Middle + "," + Right + "," + XButton1 + "," + XButton2 + "}";
            }
        }
    }
}
