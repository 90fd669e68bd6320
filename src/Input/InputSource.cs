/*
 * Gathers mouse, keyboard and gamepad state and answers questions about logical game and interface
 * buttons by resolving them through ControlBindings into the keys, buttons and axes that
 * InputSampler tracks. Window messages from MessageLoop arrive in HandleMessage, which passes key
 * presses to the sampler, resamples the mouse and calls the registered message handlers. Update
 * runs each frame: it decides whether the window and the mouse count as active, samples, recenters
 * the cursor while input is captured and advances the sampler. Update must run before the frame's
 * queries, since it sets the _active and _mouseActive flags they check, and most queries answer
 * false or zero while the window is inactive.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Trace;

namespace Dornenor.Input {
	/// <summary>
	/// Provides common access to all input: mouse, keyboard, gamepad, etc. 
	/// </summary>
	public class InputSource : IDisposable {
		/// <summary>
		/// Holds the raw per-device state; most queries here delegate to it.
		/// </summary>
		private readonly InputSampler _sampler;

		/// <summary>
		/// Set from the device context in each Update; while false HandleMessage drops messages and
		/// most queries return false or zero.
		/// </summary>
		private bool _active;

		/// <summary>
		/// A HashSet keeps a delegate registered twice only once; a handler must not register or
		/// unregister during its call, since that changes the set while HandleMessage enumerates
		/// it.
		/// </summary>
		private readonly HashSet<Action<int, IntPtr, IntPtr, MouseState>> _messageHandlers =
			new HashSet<Action<int, IntPtr, IntPtr, MouseState>>();

		/// <summary>
		/// Same rules as the message handlers; these run from Sample only when the wheel value
		/// changed.
		/// </summary>
		private readonly HashSet<Action<int, MouseState>> _scrollHandlers =
			new HashSet<Action<int, MouseState>>();

		/// <summary>
		/// Latest state from Sample; _prevMouse holds the one before it so the wheel delta can be
		/// computed.
		/// </summary>
		private MouseState _mouse;
		/// <summary>
		/// True only when the window is active, the mouse is captured and the viewport size matches
		/// the one recorded at the last captured frame; IsMouseClicked and ConsumeMouseMovement
		/// check it.
		/// </summary>
		private bool _mouseActive;

		/// <summary>
		/// Set when the mouse is captured but not active, and cleared in Update only once all five
		/// mouse buttons are up, so a press begun in that state is not reported through mouse
		/// mappings or IsMouseClicked.
		/// </summary>
		private bool _mouseButtonSuppressed;
		private MouseState _prevMouse;
		/// <summary>
		/// Recorded only while input is captured; a different size makes the next Update treat the
		/// mouse as inactive.
		/// </summary>
		private Vector2I _prevViewPort;

		public ControlBindings ControlBindings;

		/// <summary>
		/// Template for the hint when a button has no mapping in the current mode;
		/// TryGetControlHintContext resolves its Translation key through the language database.
		/// </summary>
		public readonly ControlHintContext MissingContext = ControlHintContext.CreateFromTranslation(
			"dornenor.controlHint.Missing",
			"controlHint.class.Missing",
			"controlHint-missing");

		public InputSource() {
			ControlBindings = new ControlBindings();
			_sampler = new InputSampler();
		}

		/// <summary>
		/// Clears the handler but leaves the window procedure hooked; HookProc invokes the handler
		/// only when it is non-null.
		/// </summary>
		public void Dispose() {
			MessageLoop.UpdateHandleMessage(null);
			_sampler.Dispose();
		}

		/// <summary>
		/// Only the first call hooks the given window; later calls only swap in this instance's
		/// handler, so their handle argument is not used.
		/// </summary>
		public void Bind(IntPtr handle) {
			if (!MessageLoop.IsInitialized()) {
				MessageLoop.Initialize(handle, HandleMessage);
			} else {
				MessageLoop.UpdateHandleMessage(HandleMessage);
			}
		}

		public void ScanDevices() {
			using (new TraceScope(TraceKeys.InputSource_ScanDevices)) {
				_sampler.ScanDevices();
			}
		}

		public void HandleMessage(int msg, IntPtr wParam, IntPtr lParam) {
			if (!_active) {
				return;
			}

			if (MessageLoop.IsWMKeyDown(msg)) {
				// For a key-down message bit 30 of lParam is set when the key was already down, so
				// auto-repeat messages are dropped and only the first press reaches the sampler;
				// bits 16 to 23 hold the scan code, e.g. (0x00250001 >> 16) & 0xff gives 0x25.
				if ((lParam.ToInt64() >> 30 & 1) == 0) {
					_sampler.KeyDown((int)(lParam.ToInt64() >> 16 & 0xff));
				}
			} else if (MessageLoop.IsWMKeyUp(msg)) {
				_sampler.KeyUp((int)(lParam.ToInt64() >> 16 & 0xff));
			}

			// Resampling here gives the handlers the mouse state current at the time of the
			// message.
			Sample();
			foreach(var f in _messageHandlers) {
				f(msg, wParam, lParam, _mouse);
			}
		}

		public void Initialize() {
			// Samples first so the mouse fields hold real state before the bindings are set up.
			Sample();
			ControlBindings.Initialize();
		}

		public bool IsGamePadActive() {
			return _sampler.IsGamePadActive();
		}

		public bool IsGamePadConnected() {
			return _sampler.IsGamePadConnected();
		}

		private void Sample() {
			_mouse = Mouse.GetState();
			// Both HandleMessage and Update sample, so the delta covers the time since whichever
			// ran last; e.g. a previous value of 240 and a current 360 sends 120 to each scroll
			// handler, and the next sample starts from 360, so each turn is reported once.
			var w = _mouse.ScrollWheelValue - _prevMouse.ScrollWheelValue;
			_prevMouse = _mouse;
			if(w != 0) {
				foreach(var f in _scrollHandlers) {
					f(w, _mouse);
				}
			}
			_sampler.Sample(_mouse);
		}

		public void Update(DeviceContext context, GameTime gameTime) {
			_active = context.IsActive();

			var size = context.GetViewPortSize();
			// The viewport check makes the first frame after a resize count as inactive for the
			// mouse, because _prevViewPort is only brought up to date below.
			_mouseActive = _active && context.IsMouseCaptured() && size == _prevViewPort;

			if (!_mouseActive && context.IsMouseCaptured()) {
				_mouseButtonSuppressed = true;
			}

			Sample();

			if (context.IsInputCaptured()) {
				_prevViewPort = size;

				// The cursor is put back at the viewport center each captured frame; an 800 by 600
				// viewport puts it at 400, 300.
				var center = size / 2;
				Mouse.SetPosition(center.X, center.Y);
			}

			_sampler.Update(_active, gameTime.TotalGameTime.TotalMilliseconds);

			// Suppression lasts until every mouse button is released.
			if (!(_sampler.IsLeftMouseButtonDown() ||
				_sampler.IsMiddleMouseButtonDown() ||
				_sampler.IsRightMouseButtonDown() ||
				_sampler.IsXButton1MouseButtonDown() ||
				_sampler.IsXButton2MouseButtonDown())) {
				_mouseButtonSuppressed = false;
			}
		}

		public void RegisterMessageHandler(Action<int, IntPtr, IntPtr, MouseState> handler) {
			_messageHandlers.Add(handler);
		}

		public void UnregisterMessageHandler(Action<int, IntPtr, IntPtr, MouseState> handler) {
			_messageHandlers.Remove(handler);
		}

		public void RegisterScrollHandler(Action<int, MouseState> handler) {
			_scrollHandlers.Add(handler);
		}

		public void UnregisterScrollHandler(Action<int, MouseState> handler) {
			_scrollHandlers.Remove(handler);
		}

		public MouseState GetMouseState() {
			return _mouse;
		}

		public void MoveCursorAside() {
			Mouse.SetPosition(0, 0);
		}

		/// <summary>
		/// Escape or the gamepad Back button; both go through the debug checks, so the result is
		/// false while inactive.
		/// </summary>
		public bool IsCancelDownClicked() {
			return IsDebugKeyDownClicked(ScanCode.Escape) ||
				IsDebugKeyDownClicked(GamePadAxis.Back);
		}

		public string GetCancelTranslation() {
			var translation = IsGamePadActive() ?
				ControlBindings.GetTranslation(GamePadAxis.Back) :
				ControlBindings.GetTranslation(ScanCode.Escape);

			// When the active device's binding has no translation, the interface Back button's
			// translation is used.
			if (translation == null) {
				translation = ClientContext.LanguageDatabase.GetTranslationString
					(InterfaceLogicalButtonHelper.GetTranslationKey(InterfaceLogicalButton.Back));
			}

			return translation;
		}

		public bool TryGetControlHintContext(GameLogicalButton logicalButton, string contextCode, out ControlHintContext context) {
			// The controller is the mode while a gamepad is active, otherwise keyboard and mouse
			// together.
			var mode = IsGamePadActive() ? 
				InputMappingSource.Controller : 
				InputMappingSource.Keyboard | InputMappingSource.Mouse;
			// A false result still fills context: the translated missing hint when no mapping
			// exists, or contextCode with the first mapping's translation and an empty class when
			// no entry matches contextCode.
			if (!ControlBindings.MappingForControlHintContext(logicalButton, mode,
				out var contexts, out var first)) {
				context = ControlHintContext.CreateFromTranslation(MissingContext.Code,
					ClientContext.LanguageDatabase.GetTranslationString(MissingContext.Translation),
					MissingContext.Class);
				return false;
			}

			if (contexts != null && contexts.TryGetValue(contextCode, out context)) {
				return true;
			}

			context = ControlHintContext.CreateFromTranslation(contextCode,
				ControlBindings.TranslateMapping(first),
				"");

			return false;
		}

		public bool TryGetControlHintContext(InterfaceLogicalButton logicalButton, string contextCode, out ControlHintContext context) {
			// Same resolution as the overload above, for interface buttons.
			var mode = IsGamePadActive() ? 
				InputMappingSource.Controller : 
				InputMappingSource.Keyboard | InputMappingSource.Mouse;
			if (!ControlBindings.MappingForControlHintContext(logicalButton, mode,
				out var contexts, out var first)) {
				context = ControlHintContext.CreateFromTranslation(MissingContext.Code,
					ClientContext.LanguageDatabase.GetTranslationString(MissingContext.Translation),
					MissingContext.Class);
				return false;
			}

			if (contexts != null && contexts.TryGetValue(contextCode, out context)) {
				return true;
			}

			context = ControlHintContext.CreateFromTranslation(contextCode,
				ControlBindings.TranslateMapping(first),
				"");

			return false;
		}

		/// <remarks>Use sparingly.</remarks>
		public void GetKeyBindings(Blob blob) {
			ControlBindings.GetKeyBindings(blob);
		}

		/// <summary>
		/// Returns the first down-clicked key in ScanCodeHelper.Values order that is not in
		/// UnMappableScanCodes; it does not check _active, and downCode is meaningful only when the
		/// result is true.
		/// </summary>
		public bool IsAnyScanCodeDownClick(out ScanCode downCode) {
			downCode = default;

			foreach (var code in ScanCodeHelper.Values) {
				if(_sampler.IsKeyDownClick(code) &&
					!Dornenor.Input.ControlBindings.UnMappableScanCodes.Contains(code)) {
					downCode = code;
					return true;
				}
			}

			return false;
		}

		public bool IsAnyMouseDownClick(out MouseAxis downCode) {
			// Left is returned in downCode even when nothing was clicked, so callers must check
			// the result.
			downCode = MouseAxis.Left;

			foreach (var code in MouseAxisHelper.Values) {
				if (_sampler.IsMouseButtonDownClicked(code)) {
					downCode = code;
					return true;
				}
			}

			return false;
		}

		public bool IsAnyGamePadDownClick(out GamePadAxis downCode) {
			// A is returned in downCode even when nothing was clicked, so callers must check the
			// result.
			downCode = GamePadAxis.A;

			foreach (var code in GamePadAxisHelper.Values) {
				if (_sampler.IsGamePadDownClick(code) &&
					!Dornenor.Input.ControlBindings.UnMappableGamePadAxes.Contains(code)) {
					downCode = code;
					return true;
				}
			}

			return false;
		}

		public bool IsInterfaceDownClicked(InterfaceLogicalButton key, bool skipLetters = false) {
			if (!_active) {
				return false;
			}

			// A fresh press is required (clicky is true); repeatable buttons can fire again while
			// held, and mouse mappings are skipped while buttons are suppressed.
			var repeat = InterfaceLogicalButtonHelper.IsRepeaty(key);
			return IsMappingDown(ControlBindings.MappingForInterfaceLogicalButton(key),
				_mouseButtonSuppressed, true, skipLetters, repeat);
		}

		public bool IsInterfaceDown(InterfaceLogicalButton key, bool skipLetters) {
			if (!_active) {
				return false;
			}

			// Asks whether the button is held; the repeat flag has no effect because IsMappingDown
			// reads it only for clicky checks.
			var repeat = InterfaceLogicalButtonHelper.IsRepeaty(key);
			return IsMappingDown(ControlBindings.MappingForInterfaceLogicalButton(key),
				_mouseButtonSuppressed, false, skipLetters, repeat);
		}

		public bool IsGameDoublePressed(GameLogicalButton key) {
			if (!_active) {
				return false;
			}

			// The four movement buttons also accept a left-stick double press in the matching
			// direction whatever the bindings say; after that each bound mapping is tried, with
			// modality not checked here as it is in IsMappingDown.
			switch(key) {
				case GameLogicalButton.Forward: {
					if (_sampler.IsGamePadDoublePressed(GamePadAxis.LeftStickYUp)) {
						return true;
					}
					break;
				}
				case GameLogicalButton.Backward: {
					if (_sampler.IsGamePadDoublePressed(GamePadAxis.LeftStickYDown)) {
						return true;
					}
					break;
				}
				case GameLogicalButton.Left: {
					if (_sampler.IsGamePadDoublePressed(GamePadAxis.LeftStickXLeft)) {
						return true;
					}
					break;
				}
				case GameLogicalButton.Right: {
					if (_sampler.IsGamePadDoublePressed(GamePadAxis.LeftStickXRight)) {
						return true;
					}
					break;
				}
			}

			var mapping = ControlBindings.MappingForGameLogicalButton(key);
			foreach (var map in mapping) {
				if (map.Source == InputMappingSource.Mouse) {
					if (_sampler.IsMouseDoublePressed(map.MouseAxis)) {
						return true;
					}
				}
				if (map.Source == InputMappingSource.Keyboard) {
					if (_sampler.IsKeyDoublePressed(map.KeyboardScanCode)) {
						return true;
					}
				}
				if (map.Source == InputMappingSource.Controller) {
					if (_sampler.IsGamePadDoublePressed(map.GamePadAxis)) {
						return true;
					}
				}
			}
			return false;
		}

		public bool IsGameDoublePressedClick(GameLogicalButton key) {
			if (!_active) {
				return false;
			}

			// Same order as IsGameDoublePressed, using the sampler's click variants.
			switch(key) {
				case GameLogicalButton.Forward: {
					if (_sampler.IsGamePadDoublePressedClick(GamePadAxis.LeftStickYUp)) {
						return true;
					}
					break;
				}
				case GameLogicalButton.Backward: {
					if (_sampler.IsGamePadDoublePressedClick(GamePadAxis.LeftStickYDown)) {
						return true;
					}
					break;
				}
				case GameLogicalButton.Left: {
					if (_sampler.IsGamePadDoublePressedClick(GamePadAxis.LeftStickXLeft)) {
						return true;
					}
					break;
				}
				case GameLogicalButton.Right: {
					if (_sampler.IsGamePadDoublePressedClick(GamePadAxis.LeftStickXRight)) {
						return true;
					}
					break;
				}
			}

			var mapping = ControlBindings.MappingForGameLogicalButton(key);
			foreach (var map in mapping) {
				if (map.Source == InputMappingSource.Mouse) {
					if (_sampler.IsMouseDoublePressedClick(map.MouseAxis)) {
						return true;
					}
				}
				if (map.Source == InputMappingSource.Keyboard) {
					if (_sampler.IsKeyDoublePressedClick(map.KeyboardScanCode)) {
						return true;
					}
				}
				if (map.Source == InputMappingSource.Controller) {
					if (_sampler.IsGamePadDoublePressedClick(map.GamePadAxis)) {
						return true;
					}
				}
			}
			return false;
		}

		public string GetLiveKeyState(ScanCode key) {
			return _sampler.GetLiveKeyState(key);
		}

		public bool IsGameDown(GameLogicalButton key) {
			if (!_active) {
				return false;
			}

			// Whether a click or a hold counts comes from IsClicky; letter skipping and repeat
			// never apply to game buttons.
			var clicky = GameLogicalButtonHelper.IsClicky(key);
			return IsMappingDown(ControlBindings.MappingForGameLogicalButton(key),
				_mouseButtonSuppressed, clicky, false, false);
		}

		private bool IsMappingDown(List<InputMapping> mappings, bool skipMouseInput, bool clicky, bool skipLetters, bool repeat) {
			// Returns true at the first mapping that fires; modality decides whether a mapping is
			// tried at all, then its source and the clicky and repeat flags choose which sampler
			// check applies.
			foreach (var mapping in mappings) {
				var letterCheck = false;
				switch(mapping.Modality) {
					case InputMapping.InputMappingModality.None: {
						break;
					}
					case InputMapping.InputMappingModality.MainUp: {
						// This recursion through IsGameDown ends only if Main's own mappings use
						// neither MainUp nor MainDown.
						if (IsGameDown(GameLogicalButton.Main)) {
							continue;
						}
						break;
					}
					case InputMapping.InputMappingModality.MainDown: {
						if (!IsGameDown(GameLogicalButton.Main)) {
							continue;
						}
						break;
					}
					case InputMapping.InputMappingModality.InterfaceLetters: {
						// With skipLetters only the keyboard side is ignored; a controller or
						// mouse source on such a mapping is still checked.
						letterCheck = skipLetters;
						break;
					}
					case InputMapping.InputMappingModality.NoShiftControlAlt: {
						// Mappings marked this way are skipped while Shift, Control or Alt is
						// held.
						if (_sampler.IsKeyDown(ScanCode.LeftShift) ||
						    _sampler.IsKeyDown(ScanCode.RightShift) ||
						    _sampler.IsKeyDown(ScanCode.Control) ||
						    _sampler.IsKeyDown(ScanCode.Alt)) {
							continue;
						}
						break;
					}
					default:
						throw new ArgumentOutOfRangeException();
				}

				switch(mapping.Source) {
					case InputMappingSource.Keyboard: {
						if (letterCheck) {
							break;
						}

						// A clicky check wants a fresh press, with repeat also accepting the
						// sampler's repeat events; otherwise the held state is enough.
						if (clicky) {
							if (repeat) {
								if (_sampler.IsKeyDownClickRepeatable(mapping.KeyboardScanCode)) {
									return true;
								}
							} else {
								if (_sampler.IsKeyDownClick(mapping.KeyboardScanCode)) {
									return true;
								}
							}
						} else {
							if (_sampler.IsKeyDownLinger(mapping.KeyboardScanCode)) {
								return true;
							}
						}
						break;
					}
					case InputMappingSource.Controller: {
						if (clicky) {
							if (repeat) {
								if (_sampler.IsGamePadDownClickRepeatable(mapping.GamePadAxis)) {
									return true;
								}
							} else {
								if (_sampler.IsGamePadDownClick(mapping.GamePadAxis)) {
									return true;
								}
							}
						} else {
							if (_sampler.IsGamePadDownLinger(mapping.GamePadAxis)) {
								return true;
							}
						}
						break;
					}
					case InputMappingSource.Mouse: {
						// Receives _mouseButtonSuppressed from every caller.
						if (skipMouseInput) {
							break;
						}

						if (clicky) {
							switch(mapping.MouseAxis) {
								case MouseAxis.Left: {
									if (_sampler.IsLeftMouseButtonDownClicked()) {
										return true;
									}
									break;
								}
								case MouseAxis.Middle: {
									if (_sampler.IsMiddleMouseButtonDownClicked()) {
										return true;
									}
									break;
								}
								case MouseAxis.Right: {
									if (_sampler.IsRightMouseButtonDownClicked()) {
										return true;
									}
									break;
								}
								case MouseAxis.XButton1: {
									if (_sampler.IsXButton1MouseButtonDownClicked()) {
										return true;
									}
									break;
								}
								case MouseAxis.XButton2: {
									if (_sampler.IsXButton2MouseButtonDownClicked()) {
										return true;
									}
									break;
								}
								default:
									throw new ArgumentOutOfRangeException();
							}

							switch (mapping.MouseAxis) {
								case MouseAxis.Left: {
									if (_sampler.IsLeftMouseButtonDownClicked()) {
										return true;
									}
									break;
								}
								case MouseAxis.Middle: {
									if (_sampler.IsMiddleMouseButtonDownClicked()) {
										return true;
									}
									break;
								}
								case MouseAxis.Right: {
									if (_sampler.IsRightMouseButtonDownClicked()) {
										return true;
									}
									break;
								}
								case MouseAxis.XButton1: {
									if (_sampler.IsXButton1MouseButtonDownClicked()) {
										return true;
									}
									break;
								}
								case MouseAxis.XButton2: {
									if (_sampler.IsXButton2MouseButtonDownClicked()) {
										return true;
									}
									break;
								}
								default:
									throw new ArgumentOutOfRangeException();
							}
						} else {
							switch (mapping.MouseAxis) {
								case MouseAxis.Left: {
									if (_sampler.IsLeftMouseButtonDownLinger()) {
										return true;
									}
									break;
								}
								case MouseAxis.Middle: {
									if (_sampler.IsMiddleMouseButtonDownLinger()) {
										return true;
									}
									break;
								}
								case MouseAxis.Right: {
									if (_sampler.IsRightMouseButtonDownLinger()) {
										return true;
									}
									break;
								}
								case MouseAxis.XButton1: {
									if (_sampler.IsXButton1MouseButtonDownLinger()) {
										return true;
									}
									break;
								}
								case MouseAxis.XButton2: {
									if (_sampler.IsXButton2MouseButtonDownLinger()) {
										return true;
									}
									break;
								}
								default:
									throw new ArgumentOutOfRangeException();
							}
						}
						break;
					}
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
			return false;
		}

		public bool FullRefreshDownClicked() {
			if (!_active) {
				return false;
			}

			// F5 is fixed here rather than taken from the bindings.
			return _sampler.IsKeyDownClick(ScanCode.F5);
		}

		public Vector2F MovementStick() {
			if(!_active) {
				// An inactive window yields a zero vector so no movement leaks through.
				return Vector2F.Zero;
			}
			return _sampler.MovementStick();
		}

		public Vector2F LookStick() {
			if(!_active) {
				return Vector2F.Zero;
			}
			return _sampler.LookStick();
		}

		public int ScrollWheelValue() {
			return _sampler.ScrollWheelValue();
		}

		public bool IsDebugKeyDownClicked(ScanCode key) {
			if (!_active) {
				return false;
			}

			return _sampler.IsKeyDownClick(key);
		}

		public bool IsDebugKeyDownClicked(GamePadAxis key) {
			if(!_active) {
				return false;
			}

			return _sampler.IsGamePadDownClick(key);
		}

		public bool IsDebugKeyDown(ScanCode key) {
			if(!_active) {
				return false;
			}

			return _sampler.IsKeyDown(key);
		}

		public bool IsDebugKeyDownLinger(ScanCode key) {
			if(!_active) {
				return false;
			}

			return _sampler.IsKeyDownLinger(key);
		}

		public bool IsSwitchItemDownClicked(int i) {
			// Indices 0 to 9 select Slot1 to Slot10 and any other index gives false; whether a
			// hold or a fresh press counts is decided by IsGameDown.
			switch(i) {
				case 0: {
					return IsGameDown(GameLogicalButton.Slot1);
				}
				case 1: {
					return IsGameDown(GameLogicalButton.Slot2);
				}
				case 2: {
					return IsGameDown(GameLogicalButton.Slot3);
				}
				case 3: {
					return IsGameDown(GameLogicalButton.Slot4);
				}
				case 4: {
					return IsGameDown(GameLogicalButton.Slot5);
				}
				case 5: {
					return IsGameDown(GameLogicalButton.Slot6);
				}
				case 6: {
					return IsGameDown(GameLogicalButton.Slot7);
				}
				case 7: {
					return IsGameDown(GameLogicalButton.Slot8);
				}
				case 8: {
					return IsGameDown(GameLogicalButton.Slot9);
				}
				case 9: {
					return IsGameDown(GameLogicalButton.Slot10);
				}
			}

			return false;
		}

		public bool IsMouseClicked() {
			// Requires _mouseActive rather than just _active, and ignores the two X buttons.
			if (_mouseButtonSuppressed || !_mouseActive) {
				return false;
			}

			return _sampler.IsLeftMouseButtonDownClicked() ||
				_sampler.IsMiddleMouseButtonDownClicked() ||
				_sampler.IsRightMouseButtonDownClicked();
		}

		public bool IsControlKeyDown() {
			if (!_active) {
				return false;
			}

			return _sampler.IsKeyDownLinger(ScanCode.Control);
		}

		public bool IsAltKeyDown() {
			if (!_active) {
				return false;
			}

			return _sampler.IsKeyDownLinger(ScanCode.Alt);
		}

		/// <summary>
		/// It is possible that the game is giving wrong control hints between absolute and relative y look behavior.
		/// But this affects only the control hints. All gameplay works as expected.
		/// </summary>
		public bool AbsoluteYLookMode() {
			if (!_active) return false;
			// True while the right stick is pressed or when the constant turns the mode on for
			// good.
			return _sampler.IsGamePadDownLinger(GamePadAxis.RightStick) ||
				Constants.ControllerAbsoluteLookYMode;
		}

		public Vector2I ConsumeMouseMovement(double timeScale) {
			// Returns zero without calling the sampler while the mouse is not active.
			if(!_mouseActive) {
				return Vector2I.Zero;
			}
			return _sampler.ConsumeMouseMovement(timeScale);
		}
		
		public string Translate(GameLogicalButton gameLogicalButton) {
			// The text follows the sampler's current input mode.
			return ControlBindings.Translate(gameLogicalButton, _sampler.Mode);
		}
		
		public string Translate(InterfaceLogicalButton gameLogicalButton) {
			return ControlBindings.Translate(gameLogicalButton, _sampler.Mode);
		}
	}
}
