/*
 * Turns keyboard, mouse, gamepad and scroll input into per-axis force values and a queue of
 * extended action blobs for the local player's entity controller. Update runs once per frame. It
 * zeroes every force except the two look offsets and routes input to the overlay or to gameplay,
 * depending on window focus and overlay state. When the mouse is captured it calls Move and Look,
 * adds button forces and clamps all forces to -1..1. UpdateDriver then hands the states and
 * suppression flag to the controller and drains the queued actions. Look offsets persist across
 * frames and can be locked or steered toward a conversation target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Input;
using Dornenor.Logic;
using Dornenor.Trace;

namespace Dornenor.Client
{
	public sealed class UserInput : IDisposable
	{
		/// <summary>
		/// Defaults to whether a debugger is attached; gates the F2, F3, F6, F7 and F8 keys but not
		/// F4 or F11.
		/// </summary>
		public bool EnableDebugKeys;

		/// <summary>
		/// Axes in the order given by ControlAxisHelper.Values, used to iterate the state map.
		/// </summary>
		private readonly List<ControlAxis> _controls = new List<ControlAxis>();
		private readonly Queue<Blob> _extendedActionQueue = new Queue<Blob>();
		/// <summary>
		/// One state per axis; UserInputState is a struct, so each change is read, modified and
		/// written back to the map.
		/// </summary>
		private readonly ControlAxisMap<UserInputState> _states = new ControlAxisMap<UserInputState>();
		/// <summary>
		/// True unless the captured-mouse gameplay path ran this frame; passed to the controller
		/// together with the states.
		/// </summary>
		private bool _statesSuppressed;
		private Vector2F _absoluteLookDelta;
		/// <summary>
		/// Set at the end of Update when Next and Previous differ by more than 0.1, so the next
		/// frame skips reading the wheel.
		/// </summary>
		private bool _scrollSuppress;
		/// <summary>
		/// Wheel value already consumed. It moves toward the device value by bounded steps in
		/// gameplay and is resynchronised whenever input goes elsewhere.
		/// </summary>
		private int _scrollWheelPosition;
		/// <summary>
		/// Requests mouse capture once gameplay input resumes; set when the mouse is released for
		/// focus loss or an overlay, or by CaptureMouse.
		/// </summary>
		private bool _recaptureMouse;
		/// <summary>
		/// These two flags keep a press that was held while the mouse was captured or an overlay
		/// closed from reaching the Main or Alt axis until that button is released.
		/// </summary>
		private bool _ignoreMainMouseDown;
		private bool _ignoreAltMouseDown;
		/// <summary>
		/// X wraps within -1..1 and Y is clamped between the look limits; mirrored into the two
		/// look-offset axis states.
		/// </summary>
		private Vector2F _lookOffset = Vector2F.Zero;
		/// <summary>
		/// Overlay open state from the previous frame, used to detect the frame an overlay closes.
		/// </summary>
		private bool _prevIsOpen;
		/// <summary>
		/// SetConversationLook sets _justLocked; the next Look call consumes it and sets
		/// _firstLockMove. While either is set, the conversation range limits are not applied.
		/// </summary>
		private bool _justLocked;
		private bool _firstLockMove;
		/// <summary>
		/// Time of the last queued drop, used to repeat drops while the key is held.
		/// </summary>
		private TimeSpan _lastDrop;
		/// <summary>
		/// Game time of the previous Update; feeds the time scale and ResetDialogueLookTimer.
		/// </summary>
		private TimeSpan _prevGameTime;
		/// <summary>
		/// Time of the last look movement; after LookGraceSeconds without movement, the view is
		/// pulled back to the conversation target.
		/// </summary>
		private TimeSpan _lastLook;

		/// <summary>
		/// Look offset the view is held near during a conversation; null when no conversation look
		/// is active.
		/// </summary>
		private Vector2F? _targetConversationLook;
		/// <summary>
		/// Offset where the current pull-back began; cleared when the view matches the target or
		/// has moved within the grace period.
		/// </summary>
		private Vector2F? _pullBackStart;

		/// <summary>
		/// While true, Look returns early and the pull-back is skipped, so only SetLook changes the
		/// offset.
		/// </summary>
		private bool _lockedLook;
		/// <summary>
		/// A selfie request toggles selfie mode once. A camera request blocks chat, menu and Esc
		/// handling until the gameplay path clears it.
		/// </summary>
		private bool _selfieModeRequest = false;
		private bool _cameraModeRequest = false;

		/// <summary>
		/// Records that one Esc press was absorbed by leaving map or selfie mode, so a further Esc
		/// while still in that mode opens the escape menu. Reset once neither mode is active.
		/// </summary>
		private bool _suppressedEscDueToMapORSelfieMode = false;

		public UserInput()
		{
			// Creates a zero-force state for each axis so later lookups by these axes find an
			// entry.
			foreach (var control in ControlAxisHelper.Values)
			{
				_controls.Add(control);
				_states.Add(control, new UserInputState { });
			}

			EnableDebugKeys = Debugger.IsAttached;
		}

		public void Dispose()
		{


		}

		/// <summary>
		/// Call before UpdateDriver each frame. Throws on a null device or a null PlatformManager.
		/// </summary>
		public void Update(DeviceContext device, GameTime gameTime)
		{
			if (device == null)
				throw new ArgumentNullException("device");

			using (new TraceScope(TraceKeys.UserInput_Update))
			{
				// Picks which key binding set the peripherals show, depending on whether the web
				// overlay has input control.
				if (ClientContext.WebOverlayRenderer.HasInputControl())
				{
					ClientContext.PeripheralsManager.SetKeyBindings(ClientContext.InputSource.ControlBindings.InterfaceLogicalColoredMappings);
				}
				else
				{
					ClientContext.PeripheralsManager.SetKeyBindings(ClientContext.InputSource.ControlBindings.GameLogicalColoredMappings);
				}

                // Frame time in reference steps, clamped to 0..10. A frame three reference steps
                // long gives 3; a stall of fifty steps is capped at 10.
                var timeScale = (gameTime.TotalGameTime - _prevGameTime).TotalMilliseconds / Constants.InputTimeStepReferenceMilliseconds;
				if (timeScale < 0.0)
				{
					timeScale = 0.0;
				}
				if (timeScale > 10.0)
				{
					timeScale = 10.0;
				}
				_prevGameTime = gameTime.TotalGameTime;

				// Button and movement forces are rebuilt every frame, while the look offsets keep
				// their value because they hold the absolute view direction.
				foreach (var control in _controls)
				{
					if (control == ControlAxis.LookHorizontalOffset || control == ControlAxis.LookVerticalOffset)
					{
						continue;
					}
					var tmp = _states[control];
					tmp.Force = 0.0f;
					_states[control] = tmp;
				}

				var input = ClientContext.InputSource;
				// Assumed suppressed until the captured-mouse gameplay branch clears it.
				_statesSuppressed = true;

				if (ClientContext.PlatformManager == null)
				{
					throw new NullReferenceException("ClientContext.PlatformManager");
				}

				// Window inactive or platform overlay shown: release the mouse and mark it for
				// recapture. The escape menu opens unless loading, a menu is already open, or a
				// debugger is attached.
				if (!device.IsActive() || ClientContext.PlatformManager.Platform.OverlayActive)
				{
					if (device.IsMouseCaptured())
					{
						_recaptureMouse = true;
						device.ReleaseMouse();
					}

					if (!ClientContext.OverlayController.LoadingScreen.IsOpen())
					{
						if (!Debugger.IsAttached)
						{
							if (!ClientContext.OverlayController.IsMenuOpen())
							{
								ClientContext.OverlayController.Hide(true);
								ClientContext.OverlayController.EscapeMenu.Show(false);
							}
						}
					}

					// Resynchronise the wheel so scrolling done here does not arrive later as a
					// burst.
					_scrollWheelPosition = input.ScrollWheelValue();
				}
				else
				{
					// F11, or Enter while Alt is held, toggles fullscreen; && binds tighter than
					// ||, so Alt matters only for Enter.
					if (input.IsDebugKeyDownClicked(ScanCode.F11) ||
					    input.IsDebugKeyDownClicked(ScanCode.Enter) && input.IsDebugKeyDownLinger(ScanCode.Alt))
					{
						device.ToggleFullscreen();
					}

					if (input.IsDebugKeyDownClicked(ScanCode.F6) && EnableDebugKeys)
					{
						ClientContext.OverlayController.Chat.ConsoleSay("Forcing full garbage collection");
						GameContext.SystemStatus.ForcedFullGarbageCollection(false);
					}

					if (input.IsDebugKeyDownClicked(ScanCode.F7) && EnableDebugKeys)
					{
						// not removed to not break compatibility, but it's unused
						ClientContext.OverlayController.Chat.ConsoleSay("Trace started");
					}

					if (input.IsDebugKeyDownClicked(ScanCode.F8) && EnableDebugKeys)
					{
						// not removed to not break compatibility, but it's unused
						ClientContext.OverlayController.Chat.ConsoleSay("Trace stopped");
					}

					// On the frame an overlay closes, Main or Alt buttons still held are ignored
					// until released.
					if (!ClientContext.OverlayController.IsOpen() && _prevIsOpen)
					{
						_prevIsOpen = ClientContext.OverlayController.IsOpen();
						_ignoreMainMouseDown = input.IsGameDown(GameLogicalButton.Main);
						_ignoreAltMouseDown = input.IsGameDown(GameLogicalButton.Alt);
					}
					else
					{
						_prevIsOpen = ClientContext.OverlayController.IsOpen();
					}

					ClientContext.OverlayController.UpdateModalModes();

					// While the web overlay owns input or the options screen awaits a key, input
					// goes to the overlay and the mouse is released. With a gamepad active, the
					// cursor is moved aside.
					if (ClientContext.WebOverlayRenderer.HasInputControl()
					    || ClientContext.OverlayController.Options.IsWaitingOnKeyBinding())
					{
						if (device.IsMouseCaptured())
						{
							_recaptureMouse = true;
							device.ReleaseMouse();
							if (ClientContext.InputSource.IsGamePadActive())
							{
								ClientContext.InputSource.MoveCursorAside();
							}
						}
						_scrollWheelPosition = input.ScrollWheelValue();
						ClientContext.OverlayController.ProcessInput(ClientContext.OverlayController.Chat.IsOpen());

						if (EnableDebugKeys && input.IsDebugKeyDownClicked(ScanCode.F2) &&
						    ClientContext.OverlayController.ParticleEditor.IsOpen())
						{
							ClientContext.OverlayController.ParticleEditor.Hide();
						}
					}
					else
					{
                        if (ClientContext.WebOverlayRenderer.HasLiteInputControl())
						{
                            ClientContext.OverlayController.ProcessLiteInput(ClientContext.OverlayController.Chat.IsOpen());
						}

						// Capture when recapture is pending or on a click inside the window; the
						// buttons held at that moment are ignored so the capturing click does not
						// act in game.
						if (!device.IsMouseCaptured() && (_recaptureMouse || device.IsMouseInsideWindow() && input.IsMouseClicked()))
						{
							device.CaptureMouse();
							_recaptureMouse = false;
							_ignoreMainMouseDown = input.IsGameDown(GameLogicalButton.Main);
							_ignoreAltMouseDown = input.IsGameDown(GameLogicalButton.Alt);
						}
						ClientContext.OverlayController.Hide(true);

						// Gameplay input is read only while the mouse is captured; otherwise only
						// the wheel position is resynchronised.
						if (device.IsMouseCaptured())
						{
							if (EnableDebugKeys && input.IsDebugKeyDownClicked(ScanCode.F2) && !ClientContext.OverlayController.ParticleEditor.IsOpen())
							{
								ClientContext.OverlayController.ParticleEditor.Show();
							}

	                        // F4 toggles camera mode only when neither Alt nor Control is held.
	                        if (input.IsDebugKeyDownClicked(ScanCode.F4) && !input.IsDebugKeyDownLinger(ScanCode.Alt) && !input.IsDebugKeyDownLinger(ScanCode.Control))
	                        {
	                            Constants.CameraMode = !Constants.CameraMode;
	                            _cameraModeRequest = true;
	                        }

							// Queues openMap with the inverse of the current map mode, and also
							// toggles selfie mode off if it is active.
							if (input.IsGameDown(GameLogicalButton.Map))
							{
								var action = BlobAllocator.Blob(true);
								action.SetString("action", "openMap");
								action.SetBool("mode", !ClientContext.PlayerFacade.IsInMapMode);
								_extendedActionQueue.Enqueue(action);

								_cameraModeRequest = true;

								if (ClientContext.PlayerFacade.IsInSelfieMode)
								{
									_selfieModeRequest = true;
								}
							    
							}

							// Camera swap closes the map if it is open and toggles selfie mode
							// through _selfieModeRequest.
							if (input.IsGameDown(GameLogicalButton.SwapCameraMode))
							{
								if (ClientContext.PlayerFacade.IsInMapMode)
								{
                                    var action = BlobAllocator.Blob(true);
									action.SetString("action", "openMap");
									action.SetBool("mode", false);
									_extendedActionQueue.Enqueue(action);
								}

								_selfieModeRequest = true;
								_cameraModeRequest = true;
							}

							if (EnableDebugKeys && Constants.CameraMode && input.IsDebugKeyDownClicked(ScanCode.F3))
							{
								Constants.advancedCameraMode = !Constants.advancedCameraMode;
							}

							// A double press of Forward queues a sprint action.
							if (input.IsGameDoublePressedClick(GameLogicalButton.Forward))
							{
								var action = BlobAllocator.Blob(true);
								action.SetString("action", "sprint");
								_extendedActionQueue.Enqueue(action);
							}

							// Skipped on any frame a map, camera or selfie request was raised, so
							// the same press cannot also open chat or menus.
							if(!_cameraModeRequest) {
								if (input.IsGameDown(GameLogicalButton.Chat))
								{
									ClientContext.OverlayController.Chat.Show(false);
		                            ExitSpecialCamera();
								}

								if (input.IsGameDown(GameLogicalButton.ChatCommands))
								{
									ClientContext.OverlayController.Chat.Show(true);
		                            ExitSpecialCamera();
								}

								if (input.IsGameDown(GameLogicalButton.Inventory))
								{
									// Inventory, direct inventory and journal do not open during a
									// conversation.
									if (ClientContext.PlayerFacade.CurrentConversationPartner == EntityId.NullEntityId)
									{
										ClientContext.OverlayController.GameMenu.ShowActive();
		                                ExitSpecialCamera();
									}
								}

								if (input.IsGameDown(GameLogicalButton.InventoryDirect))
								{
									if (ClientContext.PlayerFacade.CurrentConversationPartner == EntityId.NullEntityId)
									{
										ClientContext.OverlayController.GameMenu.ShowInventory();
		                                ExitSpecialCamera();
									}
								}

								if (input.IsGameDown(GameLogicalButton.Journal))
								{
									if (ClientContext.PlayerFacade.CurrentConversationPartner == EntityId.NullEntityId)
									{
										ClientContext.OverlayController.QuestLog.Show();
		                                ExitSpecialCamera();
									}
								}

								var inMap = ClientContext.PlayerFacade.IsInMapMode;
								var inSelfie = ClientContext.PlayerFacade.IsInSelfieMode;
								// Outside a conversation, Esc first leaves map or selfie mode and
								// does not ask for the main menu; inside one, showMainMenu stays
								// true. In map mode, the first Esc queues openMap false and sets
								// the suppress flag; a second Esc before the mode clears opens the
								// menu.
								if (input.IsGameDown(GameLogicalButton.Esc))
								{
									var showMainMenu = true;
									if (ClientContext.PlayerFacade.CurrentConversationPartner == EntityId.NullEntityId)
									{
										showMainMenu = false;
										if (inMap)
										{
											var action = BlobAllocator.Blob(true);
											action.SetString("action", "openMap");
											action.SetBool("mode", false);
											_extendedActionQueue.Enqueue(action);
										}
										else if (inSelfie)
										{
											_selfieModeRequest = true;
										}
									}

									if (!(inMap || inSelfie) || this._suppressedEscDueToMapORSelfieMode)
									{
										ClientContext.OverlayController.EscapeMenu.Show(showMainMenu);
									}
									else
									{
										this._suppressedEscDueToMapORSelfieMode = true;
									}
								}

								// Clearing the flag once both modes are left lets the next Esc in
								// map or selfie mode be absorbed again.
								if (!inMap && !inSelfie)
								{
									this._suppressedEscDueToMapORSelfieMode = false;
								}
							}

							if (input.IsGameDown(GameLogicalButton.PickItem))
							{
								var action = BlobAllocator.Blob(true);
								action.SetString("action", "colorpic");
								_extendedActionQueue.Enqueue(action);
							}

							if (input.IsGameDown(GameLogicalButton.DropItem))
							{
								// Holding drop repeats every DropRepeatTimeMS; releasing backdates
								// _lastDrop so the next press drops at once. Without Sneak the
								// action carries quantity 1; with Sneak it carries no quantity.
								if (gameTime.TotalGameTime >= _lastDrop + TimeSpan.FromMilliseconds(Constants.DropRepeatTimeMS))
								{
									var action = BlobAllocator.Blob(true);
									action.SetString("action", "dropItem");

									if (!input.IsGameDown(GameLogicalButton.Sneak))
									{
										action.SetLong("quantity", 1);
									}

									_extendedActionQueue.Enqueue(action);
									_lastDrop = gameTime.TotalGameTime;
								}
							}
							else
							{
								_lastDrop = gameTime.TotalGameTime - TimeSpan.FromMilliseconds(Constants.DropRepeatTimeMS);
							}

							if (input.IsGameDown(GameLogicalButton.SwitchItem))
							{
								var action = BlobAllocator.Blob(true);
								action.SetString("action", "lastItem");
								_extendedActionQueue.Enqueue(action);
							}
			
							if (input.IsGameDown(GameLogicalButton.PlayerList))
							{
								ClientContext.OverlayController.PlayerList.Show();
							}

							// Slots 0..9 each queue a selectByIndex action when their switch-item
							// key is clicked.
							for (int box = 0; box < 10; box++)
							{
								if (input.IsSwitchItemDownClicked(box))
								{
									var action = BlobAllocator.Blob(true);
									action.SetString("action", "selectByIndex");
									action.SetLong("index", box);
									_extendedActionQueue.Enqueue(action);
								}
							}

							// Only this path leaves the states unsuppressed for the controller.
							_statesSuppressed = false;
							Move(device);
							Look(device, timeScale, gameTime);

							// Main and Alt stay 0 while their ignore flag is set; each flag clears
							// on the first frame its button is up.
							AddForce(ControlAxis.Main, _ignoreMainMouseDown ? 0.0f : (input.IsGameDown(GameLogicalButton.Main) ? 1 : 0));
							AddForce(ControlAxis.Alt, _ignoreAltMouseDown ? 0.0f : (input.IsGameDown(GameLogicalButton.Alt) ? 1 : 0));
							if (!input.IsGameDown(GameLogicalButton.Main))
							{
								_ignoreMainMouseDown = false;
							}
							if (!input.IsGameDown(GameLogicalButton.Alt))
							{
								_ignoreAltMouseDown = false;
							}

							AddForce(ControlAxis.Jump, input.IsGameDown(GameLogicalButton.Jump) ? 1 : 0);
							AddForce(ControlAxis.Sneak, input.IsGameDown(GameLogicalButton.Sneak) ? 1 : 0);
							AddForce(ControlAxis.Next, input.IsGameDown(GameLogicalButton.Next) ? 1 : 0);
							AddForce(ControlAxis.Previous, input.IsGameDown(GameLogicalButton.Previous) ? 1 : 0);

							// After LookGraceSeconds without look input, the view glides from its
							// current offset to the target over 0.5 s: X by wrapped lerp, Y
							// linearly. At 0.25 s past the grace time, fac is 0.5. At fac 1 the
							// target is set to the reached offset and _firstLockMove clears, so
							// the range limits apply.
							if (!_lockedLook)
							{
								if (_targetConversationLook != null)
								{
									if (_lookOffset != _targetConversationLook.Value && gameTime.TotalGameTime > _lastLook + TimeSpan.FromSeconds(Constants.LookGraceSeconds))
									{
										if (_pullBackStart == null)
										{
											_pullBackStart = _lookOffset;
										}

										var fac = (float)((gameTime.TotalGameTime - _lastLook - TimeSpan.FromSeconds(Constants.LookGraceSeconds)).TotalMilliseconds / TimeSpan.FromSeconds(0.5).TotalMilliseconds).Clamp(0, 1);

										var newY = MathHelper.Lerp(_pullBackStart.Value.Y, _targetConversationLook.Value.Y, fac);
										var newX = _pullBackStart.Value.X.WrappedLerp(_targetConversationLook.Value.X, fac, -1, 1);
										SetLook(new Vector2F(newX, newY));

										if (fac == 1.0f)
										{
											_targetConversationLook = _lookOffset;
											_firstLockMove = false;
										}
									}
									else
									{
										// Reaching the target or looking again ends the pull-back,
										// so a later one starts from the new offset.
										_pullBackStart = null;
									}
								}
							}

							// Selfie mode toggles here, once per request.
							if (_selfieModeRequest)
							{
								_selfieModeRequest = false;
								ClientContext.PlayerFacade.IsInSelfieMode = !ClientContext.PlayerFacade.IsInSelfieMode;
							}

							if (_cameraModeRequest)
							{
								_cameraModeRequest = false;
							}

							// The consumed position follows the device by one unit per frame plus
							// any excess beyond 10. With position 0 and device 15, delta is 15 and
							// the position advances 1, then 5, to 6; the next frame sees delta 9.
							if (!_scrollSuppress)
							{
								int delta = input.ScrollWheelValue() - _scrollWheelPosition;
								_scrollWheelPosition += delta.Clamp(-1, 1);

								if (Math.Abs(delta) > 10)
								{
									_scrollWheelPosition += delta.Clamp(-1, 1) * (Math.Abs(delta) - 10);
								}

								// Control queues zoom with the raw delta. Alt sends cycleRows with
								// direction ±1 to the inventory latency resolver (as a clone) and
								// to the overlay. Otherwise the delta becomes Next/Previous force,
								// flipped if configured.
								if (delta != 0)
								{
									if (input.IsControlKeyDown())
									{
										var action = BlobAllocator.Blob(true);
										action.SetString("action", "zoom");
										action.SetDouble("delta", delta);
										_extendedActionQueue.Enqueue(action);
									}
									else if (input.IsAltKeyDown())
									{
										var tmpResolver = ClientContext.PlayerFacade.InventoryLatencyResolver;
										var action = BlobAllocator.Blob(true);
										action.SetString("action", "cycleRows");
										action.SetLong("dir", delta.Clamp(-1, 1));
										action.SetLong("commandId", tmpResolver.GetNextCommandId());
										tmpResolver.AddCommand(action.Clone());
										ClientContext.OverlayController.AddCommand(action);
									}
									else
									{
										if (Constants.FlipMouseWheel)
										{
											delta = -delta;
										}
										AddForce(ControlAxis.Next, delta);
										AddForce(ControlAxis.Previous, -delta);
									}
								}
							}

							// Nets scroll and Next/Previous buttons into one positive axis.
							BalanceForce(ControlAxis.Next, ControlAxis.Previous);
						}
						else
						{
							_scrollWheelPosition = input.ScrollWheelValue();
						}
					}
				}
				// Computed before the final clamp, so a wheel delta of 5 counts as unclamped force
				// here.
				_scrollSuppress = Math.Abs(_states[ControlAxis.Next].Force - _states[ControlAxis.Previous].Force) > 0.1;

				// IME is enabled only while the mouse is not captured.
				ImeModeSupport.SetImeMode(!device.IsMouseCaptured());

				// Final clamp to -1..1 covers summed forces such as keys plus stick, or wheel
				// deltas above 1.
				foreach (var control in _controls)
				{
					var tmp = _states[control];
					tmp.Force = tmp.Force.Clamp(-1.0f, 1.0f);
					_states[control] = tmp;
				}
			}
		}

		/// <summary>
		/// Reads the offset back from the two look axis states as clamped at the end of Update.
		/// </summary>
		public Vector2F LookControlValues()
		{
			return new Vector2F(_states[ControlAxis.LookHorizontalOffset].Force, _states[ControlAxis.LookVerticalOffset].Force);
		}

		/// <summary>
		/// Freezes the offset: Look and the conversation pull-back do nothing until
		/// ClearLockedLook.
		/// </summary>
		public void SetLockedLook(Vector2F look)
		{
			SetLook(look);
			_lockedLook = true;
		}

		public void ClearLockedLook()
		{
			_lockedLook = false;
		}

		/// <summary>
		/// The next frames glide the view to this target over 0.5 s; after that, the range limits
		/// around it apply.
		/// </summary>
		public void SetConversationLook(Vector2F look)
		{
			_targetConversationLook = look;
			_justLocked = true;
		}

		public Vector2F GetLook()
		{
			return _lookOffset;
		}

		/// <summary>
		/// Rejects NaN or infinite components; values are stored without wrapping or clamping.
		/// </summary>
		public void SetLook(Vector2F look)
		{
			if (look.IsAnyFactorNanOrInfinity())
			{
				throw new ArgumentOutOfRangeException("look " + look);
			}

			_lookOffset = look;
			var tmp = _states[ControlAxis.LookHorizontalOffset];
			tmp.Force = _lookOffset.X;
			_states[ControlAxis.LookHorizontalOffset] = tmp;
			tmp = _states[ControlAxis.LookVerticalOffset];
			tmp.Force = _lookOffset.Y;
			_states[ControlAxis.LookVerticalOffset] = tmp;
		}

		/// <summary>
		/// Ends conversation steering, so neither range limits nor pull-back apply.
		/// </summary>
		public void ClearTargetConversationLook()
		{
			_targetConversationLook = null;
		}

		/// <summary>
		/// Scales all four axes by one factor so the net (x, y) vector has length at most 1.
		/// Forward 1 and Right 1 give length 1.414, and each becomes about 0.707.
		/// </summary>
		private void NormalizeForce(ControlAxis xp, ControlAxis xm, ControlAxis yp, ControlAxis ym)
		{
			var a = _states[xp];
			var b = _states[xm];
			var c = _states[yp];
			var d = _states[ym];

			var delta = new Vector2F(a.Force - b.Force, c.Force - d.Force);
			if (delta.LengthSquared() <= 1.0f)
			{
				return;
			}

			var value = 1.0f / delta.Length();
			// Reached only for length above 1, so a non-finite factor can only come from a
			// non-finite force.
			if (float.IsNaN(value) || float.IsInfinity(value))
			{
				throw new Exception("Force out of range.");
			}

			a.Force *= value;
			b.Force *= value;
			c.Force *= value;
			d.Force *= value;

			_states[xp] = a;
			_states[xm] = b;
			_states[yp] = c;
			_states[ym] = d;
		}

		/// <summary>
		/// Adds mouse movement (when captured) and look stick to the offset, wraps X, clamps Y,
		/// then applies conversation limits.
		/// </summary>
		private void Look(DeviceContext device, double timeScale, GameTime gameTime)
		{
			if (_lockedLook)
			{
				return;
			}

			var input = ClientContext.InputSource;
			_absoluteLookDelta = Vector2F.Zero;

			if (device.IsMouseCaptured())
			{
				// Sensitivity curve (scale*2)^1.5: a scale of 0.5 gives 1 and a scale of 2 gives
				// 8.
				var mouseBoost = (float)Math.Pow(Constants.MouseVelocityScale * 2.0, 1.5);

				_absoluteLookDelta += input.ConsumeMouseMovement(timeScale).ToVector2F() * Constants.MouseVelocity * mouseBoost;
				if (Constants.FlipMouseY)
				{
					_absoluteLookDelta = new Vector2F(_absoluteLookDelta.X, -_absoluteLookDelta.Y);
				}
				if (Constants.FlipMouseX)
				{
					_absoluteLookDelta = new Vector2F(-_absoluteLookDelta.X, _absoluteLookDelta.Y);
				}
			}

			// Stick look is multiplied by timeScale; mouse movement gets timeScale through
			// ConsumeMouseMovement instead.
			_absoluteLookDelta += ClientContext.InputSource.LookStick() * Constants.RightThumbVelocity * Constants.RightThumbVelocityScale * (float)timeScale;

			// X wraps, so turning past 1 continues from -1; Y stops at the look limits.
			_lookOffset.X = (_lookOffset.X + _absoluteLookDelta.X).Wrap(-1.0f, 1.0f);
			_lookOffset.Y = (_lookOffset.Y + _absoluteLookDelta.Y).Clamp(Constants.LookDownLimit, Constants.LookUpLimit);

			// Absolute Y mode moves pitch half-way toward the stick position, scaled to the larger
			// limit, on each call.
			if (input.AbsoluteYLookMode())
			{
				var highest = Math.Max(Math.Abs(Constants.LookDownLimit), Constants.LookUpLimit);
				var targetOffset = (input.LookStick().Y * highest).Clamp(Constants.LookDownLimit, Constants.LookUpLimit);
				_lookOffset.Y = (_lookOffset.Y * 0.5f + targetOffset * 0.5f);
			}

			if (_targetConversationLook != null && !_firstLockMove && !_justLocked)
			{
				// The allowed X window is target ± ConversationLookLimit, wrapped. If it crosses
				// the ±1 seam, upwards < downwards and the forbidden zone lies between them. An
				// offset inside it snaps to the edge in the direction of motion. With target 0.9
				// and limit 0.2: upwards is -0.9 and downwards 0.7, so 0 snaps to -0.9 when X
				// delta is positive, else 0.7.
				var upwards = (_targetConversationLook.Value.X + Constants.ConversationLookLimit).Wrap(-1, 1);
				var downwards = (_targetConversationLook.Value.X - Constants.ConversationLookLimit).Wrap(-1, 1);
				if (upwards < downwards)
				{
					if (_lookOffset.X > upwards && _lookOffset.X < downwards)
					{
						if (_absoluteLookDelta.X > 0)
						{
							_lookOffset.X = upwards;
						}
						else
						{
							_lookOffset.X = downwards;
						}
					}
				}
				else
				{
					// Without a seam crossing, X is plainly clamped between the two edges.
					_lookOffset.X = (_lookOffset.X).Clamp(downwards, upwards);
				}

				_lookOffset.Y = _lookOffset.Y.Clamp(_targetConversationLook.Value.Y - Constants.ConversationLookLimit, _targetConversationLook.Value.Y + Constants.ConversationLookLimit);
			}

			if (_lookOffset.IsAnyFactorNanOrInfinity())
			{
				throw new Exception("_lookOffset " + _lookOffset);
			}

			var tmp = _states[ControlAxis.LookHorizontalOffset];
			tmp.Force = _lookOffset.X;
			_states[ControlAxis.LookHorizontalOffset] = tmp;
			tmp = _states[ControlAxis.LookVerticalOffset];
			tmp.Force = _lookOffset.Y;
			_states[ControlAxis.LookVerticalOffset] = tmp;
			// The first Look after SetConversationLook backdates _lastLook by the grace period, so
			// the pull-back starts on this Update. Movement cannot reset _lastLook until that
			// pull-back finishes.
			if (_justLocked)
			{
				_lastLook = gameTime.TotalGameTime - TimeSpan.FromSeconds(Constants.LookGraceSeconds);
				_justLocked = false;
				_firstLockMove = true;
			}

			if (_absoluteLookDelta != Vector2F.Zero && !_firstLockMove)
			{
				_lastLook = gameTime.TotalGameTime;
			}
		}

		/// <summary>
		/// Stick input, and keys when input is captured, add to the four move axes. Opposites are
		/// then netted and normalised so diagonals are no faster.
		/// </summary>
		private void Move(DeviceContext device)
		{
			var input = ClientContext.InputSource;
			var leftStick = input.MovementStick();

			AddForce(ControlAxis.MoveForward, Math.Max(0.0f, leftStick.Y));
			AddForce(ControlAxis.MoveBackward, Math.Max(0.0f, -leftStick.Y));
			AddForce(ControlAxis.MoveLeft, Math.Max(0.0f, -leftStick.X));
			AddForce(ControlAxis.MoveRight, Math.Max(0.0f, leftStick.X));

			if (device.IsInputCaptured())
			{
				AddForce(ControlAxis.MoveForward, input.IsGameDown(GameLogicalButton.Forward) ? 1 : 0);
				AddForce(ControlAxis.MoveBackward, input.IsGameDown(GameLogicalButton.Backward) ? 1 : 0);
				AddForce(ControlAxis.MoveLeft, input.IsGameDown(GameLogicalButton.Left) ? 1 : 0);
				AddForce(ControlAxis.MoveRight, input.IsGameDown(GameLogicalButton.Right) ? 1 : 0);
			}

			BalanceForce(ControlAxis.MoveForward, ControlAxis.MoveBackward);
			BalanceForce(ControlAxis.MoveLeft, ControlAxis.MoveRight);
			NormalizeForce(ControlAxis.MoveForward, ControlAxis.MoveBackward, ControlAxis.MoveLeft, ControlAxis.MoveRight);
		}

		/// <summary>
		/// Accumulates onto the axis; NaN or infinity fails here with the axis named.
		/// </summary>
		private void AddForce(ControlAxis control, float force)
		{
			if (float.IsNaN(force) || float.IsInfinity(force))
			{
				throw new ArgumentException("Input force out of range: " + force + " axis: " + control);
			}

			var tmp = _states[control];
			tmp.Force += force;
			_states[control] = tmp;
		}

		/// <summary>
		/// Replaces two opposing forces by their difference on the larger side; 1 and 0.3 become
		/// 0.7 and 0.
		/// </summary>
		private void BalanceForce(ControlAxis a, ControlAxis b)
		{
			var aForce = _states[a];
			var bForce = _states[b];
			var delta = aForce.Force - bForce.Force;

			aForce.Force = delta > 0.0f ? delta : 0.0f;
			bForce.Force = -delta > 0.0f ? -delta : 0.0f;

			_states[a] = aForce;
			_states[b] = bForce;
		}

		/// <summary>
		/// Call after Update. Sends the states and suppression flag, then empties the action queue
		/// in enqueue order.
		/// </summary>
		internal void UpdateDriver(EntityControllerDriver controller)
		{
			controller.UpdateStates(_states, _statesSuppressed);
			while (_extendedActionQueue.Count > 0)
			{
				controller.AddExtendedAction(_extendedActionQueue.Dequeue());
			}
		}

		/// <summary>
		/// Capture happens on the next Update that reaches the gameplay branch with the mouse free.
		/// </summary>
		public void CaptureMouse()
		{
			_recaptureMouse = true;
		}

		public void Initialize()
		{
		}

		/// <summary>
		/// Only raises requests and turns camera mode off; selfie mode itself toggles in the next
		/// gameplay Update.
		/// </summary>
		public void ExitSpecialCamera()
		{
            if (ClientContext.PlayerFacade.IsInSelfieMode)
            {
                _selfieModeRequest = true;
                _cameraModeRequest = true;
            }
            if (Constants.CameraMode)
            {
                _cameraModeRequest = true;
                Constants.CameraMode = false;
            }
		}

		/// <summary>
		/// Leaves selfie mode at once, unlike ExitSpecialCamera.
		/// </summary>
		public void ExitSelfieMode()
		{
			if (ClientContext.PlayerFacade.IsInSelfieMode)
			{
				ClientContext.PlayerFacade.IsInSelfieMode = !ClientContext.PlayerFacade.IsInSelfieMode;
			}
		}

		/// <summary>
		/// Treats the previous frame as the last look, delaying the conversation pull-back by the
		/// grace period.
		/// </summary>
		public void ResetDialogueLookTimer()
		{
			_lastLook = _prevGameTime;
		}
	}

	/// <summary>
	/// Per-axis value; Equals compares only Force.
	/// </summary>
	public struct UserInputState : IEquatable<UserInputState>
	{
		public float Force;

		public bool Equals(UserInputState other)
		{
			return Force == other.Force;
		}
	}
}
