/*
 * Turns raw keyboard, mouse and gamepad readings into per-frame button states, stick vectors,
 * smoothed mouse movement and a mode naming the device group in use. Sample folds a mouse reading,
 * and when controllers are enabled the gamepad sticks and buttons, into SampleState objects, while
 * KeyDown and KeyUp set individual key states by index. Update then advances every SampleState
 * with the game time, moves the accumulated mouse movement into the frame value and chooses Mode.
 * Most queries read state that the last Update left behind. ConsumeMouseMovement spreads each
 * frame's movement over later frames through a history buffer.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;

namespace Dornenor.Input
{
	public sealed class InputSampler : IDisposable
	{
		public InputSampleMode Mode = InputSampleMode.KeyboardMouse;

		/// <summary>
		/// One state per key, indexed by the ScanCode value cast to int, across 256 slots.
		/// </summary>
		readonly Wrapper<SampleState>[] _keyboardState;

		/// <summary>
		/// One state per GamePadAxis name, indexed by the axis value cast to int, which relies on
		/// the enum values running from 0 up to the number of names minus one.
		/// </summary>
		readonly Wrapper<SampleState>[] _gamepadState;

		/// <summary>
		/// Scroll position counted in notches by integer division: with a notch value of 120, a raw
		/// value of 360 gives 3.
		/// </summary>
		int _scrollWheelValue;

		JoystickSampler _joystick;
		Vector2F _movementStick;
		Vector2F _lookStick;

		MouseSampler _mouse;
		/// <summary>
		/// Sums the mouse deltas from every Sample call since the last Update, which moves the sum
		/// into _mouseMovement and resets it to zero.
		/// </summary>
		Vector2I _mouseMovementSampled;
		Vector2I _mouseMovement;
        readonly SampleState _leftMouseState = new SampleState();
        readonly SampleState _middleMouseState = new SampleState();
        readonly SampleState _rightMouseState = new SampleState();
        readonly SampleState _xButton1MouseState = new SampleState();
		readonly SampleState _xButton2MouseState = new SampleState();

		/// <summary>
		/// Mouse movement held back for later frames: slot 0 is released on the next
		/// ConsumeMouseMovement call, after which every slot shifts down by one.
		/// </summary>
		readonly Vector2F[] _smoothingHistory = new Vector2F[16];

		/// <summary>
		/// Every slot gets its own SampleState up front, so lookups never meet a null entry.
		/// </summary>
		public InputSampler()
		{
			_keyboardState = new Wrapper<SampleState>[256];

			for (var i = 0; i < _keyboardState.Length; i++) {
				_keyboardState[i] = new Wrapper<SampleState>(new SampleState());
			}

			_joystick = new JoystickSampler();
			_mouse = new MouseSampler();

			_gamepadState = new Wrapper<SampleState>[Enum.GetNames(typeof(GamePadAxis)).Length];

			for (var i = 0; i < _gamepadState.Length; i++) {
				_gamepadState[i] = new Wrapper<SampleState>(new SampleState());
			}
		}

		/// <summary>
		/// A second Dispose call does nothing, but the sampler must not be used afterwards, because
		/// the joystick and mouse fields are null from then on.
		/// </summary>
		public void Dispose()
		{
			if (_joystick != null) {
				_joystick.Dispose();
				_joystick = null;
			}
			if (_mouse != null) {
				_mouse.Dispose();
				_mouse = null;
			}
		}

		public bool IsGamePadActive()
		{
			return _joystick.IsActive();
		}

		public bool IsGamePadConnected()
		{
			return _joystick.IsConnected();
		}

		public void Sample(MouseState mouseState)
		{
			var mouse = _mouse.Consume(mouseState);
			// Deltas are added rather than replaced, so several Sample calls within one frame all
			// count toward the movement.
			_mouseMovementSampled += new Vector2I(mouse.XDelta, mouse.YDelta);

			_leftMouseState.ApplyValues(mouse.Left);
			_middleMouseState.ApplyValues(mouse.Middle);
			_rightMouseState.ApplyValues(mouse.Right);
			_xButton1MouseState.ApplyValues(mouse.XButton1);
			_xButton2MouseState.ApplyValues(mouse.XButton2);

			// When controllers are disabled, the gamepad states and both stick vectors keep
			// whatever values they were last given.
			if (Constants.EnableController)
			{
				_joystick.Sample();

				var stickX = _joystick.LeftStickX();
				var stickY = _joystick.LeftStickY();
				// Non-finite stick readings throw here, and the deadzone results are checked again
				// below, so a bad value raises an error instead of reaching movement.
				if (float.IsNaN(stickX) || float.IsInfinity(stickX))
				{
					throw new ArgumentException("Input force out of range: " + stickX + " axis: _joystick.LeftStickX");
				}
				if (float.IsNaN(stickY) || float.IsInfinity(stickY))
				{
					throw new ArgumentException("Input force out of range: " + stickY + " axis: _joystick.LeftStickY");
				}

				// Both results are computed from the raw pair before either variable is
				// overwritten, because the second call still needs the raw X as its other axis.
				var stickX1 = ApplyRadialDeadzone(stickX, stickY, Constants.LeftThumbDeadzone, Constants.LeftThumbCurve);
				var stickY1 = ApplyRadialDeadzone(stickY, stickX, Constants.LeftThumbDeadzone, Constants.LeftThumbCurve);
				stickX = stickX1;
				stickY = stickY1;
				if (float.IsNaN(stickX1) || float.IsInfinity(stickX1))
				{
					throw new ArgumentException("Input force out of range: " + stickX1 + " axis: _joystick.LeftStickX.ApplyRadialDeadzone");
				}
				if (float.IsNaN(stickY1) || float.IsInfinity(stickY1))
				{
					throw new ArgumentException("Input force out of range: " + stickY1 + " axis: _joystick.LeftStickY.ApplyRadialDeadzone");
				}

				var stickX2 = _joystick.RightStickX();
				var stickY2 = _joystick.RightStickY();
				var stickXv = ApplyRadialDeadzone(stickX2, stickY2, Constants.RightThumbDeadzone, Constants.RightThumbCurve);
				var stickYv = ApplyRadialDeadzone(stickY2, stickX2, Constants.RightThumbDeadzone, Constants.RightThumbCurve);
				stickX2 = stickXv;
				stickY2 = stickYv;

				// Each direction has its own analog state, and its opposite gets the negated
				// value: a stickX of 0.6 feeds 0.6 to LeftStickRight and -0.6 to LeftStickLeft.
				_gamepadState[(int)GamePadAxis.LeftStickRight].Value.ApplyAnalog(stickX);
				_gamepadState[(int)GamePadAxis.LeftStickLeft].Value.ApplyAnalog(-stickX);
				_gamepadState[(int)GamePadAxis.LeftStickUp].Value.ApplyAnalog(stickY);
				_gamepadState[(int)GamePadAxis.LeftStickDown].Value.ApplyAnalog(-stickY);

				_gamepadState[(int)GamePadAxis.RightStickRight].Value.ApplyAnalog(stickX2);
				_gamepadState[(int)GamePadAxis.RightStickLeft].Value.ApplyAnalog(-stickX2);
				_gamepadState[(int)GamePadAxis.RightStickUp].Value.ApplyAnalog(stickY2);
				_gamepadState[(int)GamePadAxis.RightStickDown].Value.ApplyAnalog(-stickY2);

				_movementStick = new Vector2F(stickX, stickY);
				_lookStick = new Vector2F(stickX2, stickY2);

				// The flips change only the returned stick vectors; the directional states above
				// were already set from the unflipped values.
				if (Constants.FlipControllerLeftY)
				{
					_movementStick = new Vector2F(_movementStick.X, -_movementStick.Y);
				}
				if (Constants.FlipControllerRightY)
				{
					_lookStick = new Vector2F(_lookStick.X, -_lookStick.Y);
				}
				if (Constants.FlipControllerLeftX)
				{
					_movementStick = new Vector2F(-_movementStick.X, _movementStick.Y);
				}
				if (Constants.FlipControllerRightX)
				{
					_lookStick = new Vector2F(-_lookStick.X, _lookStick.Y);
				}


				_gamepadState[(int)GamePadAxis.ButtonA].Value.Apply(_joystick.ButtonAPressed());
				_gamepadState[(int)GamePadAxis.ButtonB].Value.Apply(_joystick.ButtonBPressed());
				_gamepadState[(int)GamePadAxis.ButtonX].Value.Apply(_joystick.ButtonXPressed());
				_gamepadState[(int)GamePadAxis.ButtonY].Value.Apply(_joystick.ButtonYPressed());
				_gamepadState[(int)GamePadAxis.ButtonLeftTrigger].Value.Apply(_joystick.ButtonLeftTriggerPressed());
				_gamepadState[(int)GamePadAxis.ButtonRightTrigger].Value.Apply(_joystick.ButtonRightTriggerPressed());
				_gamepadState[(int)GamePadAxis.ButtonLeftShoulder].Value.Apply(_joystick.ButtonLeftShoulderPressed());
				_gamepadState[(int)GamePadAxis.ButtonRightShoulder].Value.Apply(_joystick.ButtonRightShoulderPressed());
				_gamepadState[(int)GamePadAxis.ButtonBack].Value.Apply(_joystick.ButtonBackPressed());
				_gamepadState[(int)GamePadAxis.ButtonStart].Value.Apply(_joystick.ButtonStartPressed());
				_gamepadState[(int)GamePadAxis.ButtonDPadUp].Value.Apply(_joystick.ButtonDPadUpPressed());
				_gamepadState[(int)GamePadAxis.ButtonDPadDown].Value.Apply(_joystick.ButtonDPadDownPressed());
				_gamepadState[(int)GamePadAxis.ButtonDPadLeft].Value.Apply(_joystick.ButtonDPadLeftPressed());
				_gamepadState[(int)GamePadAxis.ButtonDPadRight].Value.Apply(_joystick.ButtonDPadRightPressed());
				_gamepadState[(int)GamePadAxis.ButtonLeftStick].Value.Apply(_joystick.ButtonLeftStickPressed());
				_gamepadState[(int)GamePadAxis.ButtonRightStick].Value.Apply(_joystick.ButtonRightStickPressed());
			}

			// The scroll value comes from ClientContext.InputSource, not from the mouseState
			// argument.
			_scrollWheelValue = ClientContext.InputSource.GetMouseState().ScrollWheelValue / Constants.ScrollWheelNotchValue;
		}

		public bool IsKeyDownClick(ScanCode key)
		{
			return _keyboardState[(int)key].Value.DownClick;
		}

		public bool IsKeyDownClickRepeatable(ScanCode key)
		{
			return _keyboardState[(int)key].Value.DownClickRepeatable;
		}

		public bool IsKeyDown(ScanCode key)
		{
			return _keyboardState[(int)key].Value.Sampled;
		}

		public bool IsKeyDownLinger(ScanCode key)
		{
			return _keyboardState[(int)key].Value.Values.DownLinger;
		}

		public bool IsKeyReleased(ScanCode key)
		{
			return _keyboardState[(int)key].Value.Values.ReleaseLevel;
		}

		public bool IsKeyDoublePressed(ScanCode key)
		{
			return _keyboardState[(int)key].Value.Values.DoublePressedLevel;
		}

		public bool IsKeyDoublePressedClick(ScanCode key)
		{
			return _keyboardState[(int)key].Value.Values.DoublePressedLevel && _keyboardState[(int)key].Value.DownClick;
		}

		public string GetLiveKeyState(ScanCode key)
		{
			return _keyboardState[(int)key].Value.Values.ToString();
		}

		public void Update(bool active, double gameTime)
		{
			// Only Control and Alt are polled here, with the left and right keys merged into the
			// Left scan code slot. When the sampler is not active, every key is forced up and the
			// mouse sampler is reset, so no key stays held.
			if (active)
			{
				var state = Keyboard.GetState();
				_keyboardState[(int)ScanCode.LeftControl].Value.Apply(state.IsKeyDown(Keys.LeftControl) || state.IsKeyDown(Keys.RightControl));
				_keyboardState[(int)ScanCode.LeftAlt].Value.Apply(state.IsKeyDown(Keys.LeftAlt) || state.IsKeyDown(Keys.RightAlt));
			}
			else
			{
				for (var i = 0; i < _keyboardState.Length; i++)
				{
					_keyboardState[i].Value.Apply(false);
				}

				_mouse.Reset();
			}

			for (var i = 0; i < _keyboardState.Length; i++)
			{
				_keyboardState[i].Value.Update(gameTime);
			}

			// The frame's movement is everything sampled since the previous Update; the
			// accumulator starts again at zero.
			_mouseMovement = _mouseMovementSampled;
			_mouseMovementSampled = Vector2I.Zero;

			_leftMouseState.Update(gameTime);
			_middleMouseState.Update(gameTime);
			_rightMouseState.Update(gameTime);
			_xButton1MouseState.Update(gameTime);
			_xButton2MouseState.Update(gameTime);

			for (var i = 0; i < _gamepadState.Length; i++)
			{
				_gamepadState[i].Value.Update(gameTime);
			}

			// Mouse buttons count toward the keyboard group, so a mouse click switches Mode to
			// KeyboardMouse.
			bool keyboardActive = false;
			for (var i = 0; i < _keyboardState.Length; i++)
			{
				keyboardActive |= _keyboardState[i].Value.Values.State;
			}
			keyboardActive |= _leftMouseState.Values.State
				| _middleMouseState.Values.State
				| _rightMouseState.Values.State
				| _xButton1MouseState.Values.State
				| _xButton2MouseState.Values.State;

			bool gamepadActive = false;
			for (var i = 0; i < _gamepadState.Length; i++)
			{
				gamepadActive |= _gamepadState[i].Value.Values.State;
			}

			// Mode changes only when exactly one group has a held input; when both or neither do,
			// the previous mode stays.
			if (keyboardActive != gamepadActive)
			{
				if (keyboardActive)
				{
					Mode = InputSampleMode.KeyboardMouse;
				}
				else
				{
					Mode = InputSampleMode.Controller;
				}
			}
		}

		public int ScrollWheelValue()
		{
			return _scrollWheelValue;
		}

		/// <summary>
		/// Any MouseAxis value outside the five listed buttons throws ArgumentOutOfRangeException,
		/// as in the two methods that follow.
		/// </summary>
		public bool IsMouseButtonDownClicked(MouseAxis button)
		{
			switch (button)
			{
				case MouseAxis.Left: return IsLeftMouseButtonDownClicked();
				case MouseAxis.Middle: return IsMiddleMouseButtonDownClicked();
				case MouseAxis.Right: return IsRightMouseButtonDownClicked();
				case MouseAxis.XButton1: return IsXButton1MouseButtonDownClicked();
				case MouseAxis.XButton2: return IsXButton2MouseButtonDownClicked();
				default: throw new ArgumentOutOfRangeException("button", button, null);
			}
		}

		public bool IsMouseDoublePressed(MouseAxis button)
		{
			switch (button)
			{
				case MouseAxis.Left: return _leftMouseState.Values.DoublePressedLevel;
				case MouseAxis.Middle: return _middleMouseState.Values.DoublePressedLevel;
				case MouseAxis.Right: return _rightMouseState.Values.DoublePressedLevel;
				case MouseAxis.XButton1: return _xButton1MouseState.Values.DoublePressedLevel;
				case MouseAxis.XButton2: return _xButton2MouseState.Values.DoublePressedLevel;
				default: throw new ArgumentOutOfRangeException("button", button, null);
			}
		}

		public bool IsMouseDoublePressedClick(MouseAxis button)
		{
			switch (button)
			{
				// True only in the frame where the down-click edge and the double-pressed level
				// hold at the same time.
				case MouseAxis.Left: return IsLeftMouseButtonDownClicked() && _leftMouseState.Values.DoublePressedLevel;
				case MouseAxis.Middle: return IsMiddleMouseButtonDownClicked() && _middleMouseState.Values.DoublePressedLevel;
				case MouseAxis.Right: return IsRightMouseButtonDownClicked() && _rightMouseState.Values.DoublePressedLevel;
				case MouseAxis.XButton1: return IsXButton1MouseButtonDownClicked() && _xButton1MouseState.Values.DoublePressedLevel;
				case MouseAxis.XButton2: return IsXButton2MouseButtonDownClicked() && _xButton2MouseState.Values.DoublePressedLevel;
				default: throw new ArgumentOutOfRangeException("button", button, null);
			}
		}

		public bool IsLeftMouseButtonDownClicked()
		{
			return _leftMouseState.DownClick;
		}

		public bool IsLeftMouseButtonDown()
		{
			return _leftMouseState.Sampled;
		}

		public bool IsLeftMouseButtonDownLinger()
		{
			return _leftMouseState.Values.DownLinger;
		}

		public bool IsMiddleMouseButtonDownClicked()
		{
			return _middleMouseState.DownClick;
		}

		public bool IsMiddleMouseButtonDown()
		{
			return _middleMouseState.Sampled;
		}

		public bool IsMiddleMouseButtonDownLinger()
		{
			return _middleMouseState.Values.DownLinger;
		}

		public bool IsRightMouseButtonDownClicked()
		{
			return _rightMouseState.DownClick;
		}

		public bool IsRightMouseButtonDown()
		{
			return _rightMouseState.Sampled;
		}

		public bool IsRightMouseButtonDownLinger()
		{
			return _rightMouseState.Values.DownLinger;
		}

		public bool IsXButton1MouseButtonDownClicked()
		{
			return _xButton1MouseState.DownClick;
		}

		public bool IsXButton1MouseButtonDown()
		{
			return _xButton1MouseState.Sampled;
		}

		public bool IsXButton1MouseButtonDownLinger()
		{
			return _xButton1MouseState.Values.DownLinger;
		}

		public bool IsXButton2MouseButtonDownClicked()
		{
			return _xButton2MouseState.DownClick;
		}

		public bool IsXButton2MouseButtonDown()
		{
			return _xButton2MouseState.Sampled;
		}

		public bool IsXButton2MouseButtonDownLinger()
		{
			return _xButton2MouseState.Values.DownLinger;
		}

		/// <summary>
		/// Returns 1 for right, -1 for left and 0 for neither; right is checked first, so it wins
		/// if both are set. The three methods below follow the same pattern, with up counting as 1,
		/// and none of them is affected by the flip settings.
		/// </summary>
		public int GamePadLeftStickXClickRepeatableState()
		{
			if (_gamepadState[(int)GamePadAxis.LeftStickRight].Value.DownClickRepeatable)
			{
				return 1;
			}
			if (_gamepadState[(int)GamePadAxis.LeftStickLeft].Value.DownClickRepeatable)
			{
				return -1;
			}
			return 0;
		}

		public int GamePadLeftStickYClickRepeatableState()
		{
			if (_gamepadState[(int)GamePadAxis.LeftStickUp].Value.DownClickRepeatable)
			{
				return 1;
			}
			if (_gamepadState[(int)GamePadAxis.LeftStickDown].Value.DownClickRepeatable)
			{
				return -1;
			}
			return 0;
		}

		public int GamePadRightStickXClickRepeatableState()
		{
			if (_gamepadState[(int)GamePadAxis.RightStickRight].Value.DownClickRepeatable)
			{
				return 1;
			}
			if (_gamepadState[(int)GamePadAxis.RightStickLeft].Value.DownClickRepeatable)
			{
				return -1;
			}
			return 0;
		}

		public int GamePadRightStickYClickRepeatableState()
		{
			if (_gamepadState[(int)GamePadAxis.RightStickUp].Value.DownClickRepeatable)
			{
				return 1;
			}
			if (_gamepadState[(int)GamePadAxis.RightStickDown].Value.DownClickRepeatable)
			{
				return -1;
			}
			return 0;
		}

		/// <summary>
		/// Clamps margin to 0 through 0.99 and curve to 0.1 through 10, takes the radius of both
		/// axes capped at 1, rescales the part beyond the margin to 0 through 1, then returns value
		/// times nr^curve / r. For value 0.3, other 0.4, margin 0.2 and curve 2: r = 0.5, nr =
		/// 0.375, t = 0.140625 / 0.5 = 0.28125, result 0.084375. Inside the margin the result is 0,
		/// and the r guard avoids dividing by zero.
		/// </summary>
		public static float ApplyRadialDeadzone(float value, float otherAxis, float margin, float curve)
		{
			if (margin < 0f)
				margin = 0f;
			if (margin >= 0.99f)
				margin = 0.99f;
			if (curve < 0.1f)
				curve = 0.1f;
			if (curve >= 10f)
				curve = 10f;

			var r = Math.Min(1d, Math.Sqrt((value * value) + (otherAxis * otherAxis)));
			var nr = Math.Max(0d, r - margin) * (1f / (1f - margin));

			if (nr < 0.0001 || r < 0.0001)
				return 0f;

			var t = Math.Min(1d, Math.Pow(nr, curve)) / r;
			return (float)(value * t);
		}

		public Vector2F MovementStick()
		{
			return _movementStick;
		}

		public Vector2F LookStick()
		{
			return _lookStick;
		}

		public void ScanDevices()
		{
			_joystick.ScanDevices();
		}

		/// <summary>
		/// The key is an index into the 256 keyboard slots and is not range-checked.
		/// </summary>
		public void KeyDown(int key)
		{
			_keyboardState[key].Value.Apply(true);
		}

		/// <summary>
		/// A key that is not already down is first applied as pressed and then released, so a
		/// release without a matching press still passes through a down state.
		/// </summary>
		public void KeyUp(int key)
		{
			if (!_keyboardState[key].Value.Values.State)
			{
				_keyboardState[key].Value.Apply(true);
			}

			_keyboardState[key].Value.Apply(false);
		}

		/// <summary>
		/// samples is MouseSmoothingFactor minus the whole part of (timeScale - 1), clamped to 0
		/// through 16, so a larger timeScale means less smoothing. The returned value is the
		/// rounded share of this frame's movement plus the rounded value released from history slot
		/// 0. The remainder, including slot 0's rounding leftover, is spread evenly over the next
		/// samples slots. With no history, 12 pixels and 3 samples come out as 3 now and 3 on each
		/// of the next three calls.
		/// </summary>
		public Vector2I ConsumeMouseMovement(double timeScale)
		{
			var samples = Math.Max(0, Math.Min(_smoothingHistory.Length, Constants.MouseSmoothingFactor - (int)Math.Max(0, timeScale - 1)));
			var avgMove = _mouseMovement.ToVector2F() / (samples + 1);
			var roundMove = Vector2I.Round(avgMove);
			var diff = _mouseMovement - roundMove;
			var additional = Vector2F.Zero;

			if (samples == 0)
			{
				// With no smoothing, the rounding leftover goes straight into this frame, so the
				// movement is returned whole.
				roundMove += diff;
			}
			else
			{
				additional = diff.ToVector2F() / samples;
			}

			if (_smoothingHistory.Length > 0)
			{
				var value = _smoothingHistory[0];
				var valueRound = Vector2I.Round(value);
				roundMove += valueRound;
				if (samples > 0)
				{
					additional += (value - valueRound.ToVector2F()) / samples;

				}
			}

			for (int i = 1; i < _smoothingHistory.Length; i++)
			{
				_smoothingHistory[i - 1] = _smoothingHistory[i];
			}

			if (_smoothingHistory.Length > 0)
			{
				_smoothingHistory[_smoothingHistory.Length - 1] = Vector2F.Zero;
			}

			// This runs after the shift, so slot i is released i + 1 calls from now. With 16
			// samples the loop also fills the slot that was just zeroed.
			for (int i = 0; i < samples; i++)
			{
				_smoothingHistory[i] += additional;
			}

			_mouseMovement = Vector2I.Zero;

			return roundMove;
		}

		public bool IsGamePadDownLinger(GamePadAxis axis)
		{
			return _gamepadState[(int)axis].Value.Values.DownLinger;
		}

		public bool IsGamePadDownClick(GamePadAxis axis)
		{
			return _gamepadState[(int)axis].Value.DownClick;
		}

		public bool IsGamePadDownClickRepeatable(GamePadAxis axis)
		{
			return _gamepadState[(int)axis].Value.DownClickRepeatable;
		}

		public bool IsGamePadDoublePressed(GamePadAxis axis)
		{
			return _gamepadState[(int)axis].Value.Values.DoublePressedLevel;
		}

		public bool IsGamePadDoublePressedClick(GamePadAxis axis)
		{
			return _gamepadState[(int)axis].Value.Values.DoublePressedLevel && _gamepadState[(int)axis].Value.DownClick;
		}
	}
}
