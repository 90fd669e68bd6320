/*
 * Draws an item wheel for the local avatar's hotbar: nearby items are shown as spinning voxel
 * icons on an oval, stack counts are drawn next to them, and a web overlay shows the wheel's back
 * panel and control hints. Update and Draw both call Animate, which eases the wheel's rotation
 * toward the active slot. Draw opens or closes the overlay depending on menus, conversations and
 * interruptions, and records that state in _showingBack. Update only pushes new control hints
 * while the overlay is open. Each distinct hint payload is prepared once and kept in a cache.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Input;
using Dornenor.Items;
using Dornenor.Logic;
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Dornenor.Rendering {
	sealed class ItemWheelRenderer: IDisposable {
		/// <summary>
		/// Slots are evenly spaced, so neighbouring slots are 2π/10 radians (36 degrees) apart.
		/// </summary>
		const int NumberOfWheelSlots = 10;
		const float ArmLength = 320;

		/// <summary>
		/// Indexed by a slot's distance from the active slot (0, 1 or 2); the icon loop only draws
		/// slots within two of the active one, so no other index is reached.
		/// </summary>
		static readonly float[] ItemScales = new float[] { 0.025f, 0.015f, 0.0085f };

		/// <summary>
		/// Offset from the viewport-size point, scaled by the UI zoom factor when the wheel centre
		/// is computed.
		/// </summary>
		Vector2F _wheelOffset = new Vector2F(-140, -25);
		int _itemIndex;
		float _wheelRotation;
		bool _leftHanded;
		/// <summary>
		/// True once openItemWheel has been sent and closeItemWheel has not; this keeps each open
		/// or close call from repeating every frame.
		/// </summary>
		bool _showingBack;

		ControlHintVerbs _controlHints;

		readonly TextRenderer _textRenderer = new TextRenderer(false);
		/// <summary>
		/// Keyed on both hint contexts and both translated verbs; entries are only added, one per
		/// distinct combination.
		/// </summary>
		readonly Dictionary<Quad<ControlHintContext, ControlHintContext, string, string>, string> _controlHintJsonCache = new Dictionary<Quad<ControlHintContext, ControlHintContext, string, string>, string>();

		public void Dispose() {
			Dispose(true);
		}

		private void Dispose(bool disposing) {
		}

		public void Update(Universe universe, AvatarController avatarController) {
			var avatar = universe.LocalAvatar();
			if (avatar == null) {
				return;
			}

			Animate(avatarController);

			var newHintVerbs = avatarController.GetControlHintVerbs();

			// _controlHints keeps its last value across close and reopen, so hints are resent only
			// when the verbs actually differ.
			if (_showingBack && !_controlHints.Equals(newHintVerbs))
				ChangeControlHints(newHintVerbs);
		}

		private void ChangeControlHints(ControlHintVerbs controlHints) {
			_controlHints = controlHints;

			// A null or empty verb counts as absent and gets the missing context.
			bool hasMainVerb = !string.IsNullOrEmpty(_controlHints.VerbMain);
			bool hasAltVerb = !string.IsNullOrEmpty(_controlHints.VerbAlt);

			ControlHintContext hintMain;
			if (hasMainVerb) {
				if (_controlHints.Rotate) {
					// While the mod wheel is open, the rotate verb can be done with either du-pad-left or right,
					// both of which are bound to GameLogicalButtons.Next and GameLogicalButtons.Previous.
					if (!ClientContext.InputSource.TryGetControlHintContext(GameLogicalButton.Next, "dornenor.controlHint.itemWheel.Rotate", out hintMain))
						ClientContext.InputSource.TryGetControlHintContext(GameLogicalButton.Previous, "dornenor.controlHint.itemWheel.Rotate", out hintMain);
				} else {
					// While the mod wheel is open, the main interact can only be done on the main button GameLogicalButtons.Main.
					ClientContext.InputSource.TryGetControlHintContext(GameLogicalButton.Main, "dornenor.controlHint.itemWheel.Interact", out hintMain);
				}
			} else {
				// There are no main controls
				hintMain = ClientContext.InputSource.MissingContext;
			}

			ControlHintContext hintAlt;
			if (hasAltVerb) {
				// While the mod wheel is open, the alt interact can only be done on the alt button GameLogicalButtons.Alt.
				ClientContext.InputSource.TryGetControlHintContext(GameLogicalButton.Alt, "dornenor.controlHint.itemWheel.Interact", out hintAlt);
			} else {
				// There are no alt controls
				hintAlt = ClientContext.InputSource.MissingContext;
			}

			// Absent verbs become empty strings, so equal situations always produce equal cache
			// keys.
			string verbMain = hasMainVerb ? ClientContext.LanguageDatabase.GetTranslationString(_controlHints.VerbMain) : "";
			string verbAlt = hasAltVerb ? ClientContext.LanguageDatabase.GetTranslationString(_controlHints.VerbAlt) : "";

			var cacheKey = new Quad<ControlHintContext, ControlHintContext, string, string>(hintMain, hintAlt, verbMain, verbAlt);

			string ctrlHintsJson;
			// On a miss, the two contexts and verbs go into a blob, which is serialized and turned
			// into a prepared updateControlHint call; the blob is deallocated only after its
			// string is taken.
			if (!_controlHintJsonCache.TryGetValue(cacheKey, out ctrlHintsJson)) {
				var json = BlobAllocator.Blob(true);
				hintMain.ToBlob(json.FetchBlob("hintMain"));
				hintAlt.ToBlob(json.FetchBlob("hintAlt"));
				json.SetString("verbMain", verbMain);
				json.SetString("verbAlt", verbAlt);
				ctrlHintsJson = ClientContext.WebOverlayRenderer.PrepareCallFunction("updateControlHint", json.ToString());
				_controlHintJsonCache.Add(cacheKey, ctrlHintsJson);
				Blob.Deallocate(ref json);
			}

			// The prepared call runs whether it was cached or just built.
			ClientContext.WebOverlayRenderer.CallPreparedFunction(ctrlHintsJson);
		}

		public void Draw(DeviceContext graphics, ref Matrix4F matrix, Entity avatar, AvatarController avatarController) {
			if (avatar == null) {
				return;
			}

			// Animating here too keeps the rotation moving every drawn frame.
			Animate(avatarController);

			bool shouldHide = ClientContext.OverlayController.IsMenuOpen()
				|| avatar.PlayerEntityLogic.LockedInConversation
				|| ClientContext.OverlayController.Interruptions.IsOpen();

			// While hidden, nothing is drawn and the overlay is closed only if it was open.
			if (shouldHide) {
				if (_showingBack) {
					ClientContext.WebOverlayRenderer.Call("closeItemWheel");
					_showingBack = false;
				}
				return;
			}

			if (!_showingBack) {
				ClientContext.WebOverlayRenderer.Call("openItemWheel");
				_showingBack = true;
			}

			float scale = 0.4f * Constants.UIZoomFactor;

			RenderWheelItemVoxels(graphics, ref matrix, scale, avatar, avatarController);
			RenderWheelItemCounts(graphics, ref matrix, scale, avatar, avatarController);
		}

		private void RenderWheelItemCounts(DeviceContext graphics, ref Matrix4F matrix, float scale, Entity avatar, AvatarController avatarController) {
			var activeIdx = avatarController.ActiveItemIndex();
			for (var i = 0; i < NumberOfWheelSlots; i++) {
				// idx runs from active−5 to active+4, but only active−1, active and active+1 pass
				// the check; for active 3, slots 2, 3 and 4 get counts.
				var idx = (i - 5) + avatarController.ActiveItemIndex();
				if (idx < activeIdx - 1 || idx > activeIdx + 1) {
					continue;
				}
				int count;
				Item item = avatar.Inventory.GetHotbarItem(idx, out count);
				if (item == Item.NullItem) {
					continue;
				}

				// Counts of one or less are left out.
				if (count <= 1) {
					continue;
				}

				var pos = ItemWheelCellPosition(graphics, idx, scale);
				_textRenderer.DrawInteger(count, pos + new Vector2F(Constants.ItemCountOffsetX, Constants.ItemCountOffsetY));
			}

			// Integers are queued in the loop and drawn together here.
			_textRenderer.Draw(graphics);
		}

		private void Animate(AvatarController avatarController) {
			_itemIndex = avatarController.ActiveItemIndex();
			// Target rotation puts the active slot at angle −π/2 in ItemWheelCellPosition (top of
			// the oval); for index 2 this is −0.4π − 0.5π = −0.9π.
			var wheelRot = (float)(-2 * Math.PI * _itemIndex / NumberOfWheelSlots + -Math.PI / 2);

			// Speed is the wrapped angular gap divided by π/2, clamped to the speed limits; a gap
			// of π/4 gives 0.5 before clamping, and wrapping makes the wheel turn the short way.
			double wheelSpeed = Math.Min(Constants.WheelSpeedMax, Math.Max(Constants.WheelSpeedMin,
				Math.Abs(MathHelper.WrapAngle(wheelRot - _wheelRotation)) / (Math.PI / 2)));

			_wheelRotation = Interpolation.LinearWrap((float)wheelSpeed, _wheelRotation, wheelRot, -MathHelper.Pi, MathHelper.Pi);
		}

		private void RenderWheelItemVoxels(DeviceContext graphics, ref Matrix4F matrix, float scale, Entity avatar, AvatarController avatarController) {
			// The projection matrix is changed for every icon, so it is saved and restored by hand
			// besides the pushed state and shader.
			graphics.PushRenderState();

			var originalProjectionMatrix = graphics.GetProjectionMatrix();
			var overlayMat = graphics.GetOverlayMatrix();
			graphics.PushShader();

			graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "VoxelOverlayStippleCC" : "VoxelOverlayStipple"));

			// Seconds since DateTime(0), taken modulo 2π, serve as a shared spin angle, so every
			// icon turns in step.
			double epoch = (DateTime.UtcNow - new DateTime(0)).TotalMilliseconds * 0.001 % (2 * Math.PI);

			var activeIdx = avatarController.ActiveItemIndex();
			for (var i = 0; i < NumberOfWheelSlots; i++) {
				var idx = (i - 5) + activeIdx;
				if (idx < activeIdx - 2 || idx > activeIdx + 2) {
					continue;
				}

				var stack = avatar.Inventory.GetHotbarItem(idx);

				if (stack.Item == Item.NullItem) {
					continue;
				}

				var pos = ItemWheelCellPosition(graphics, idx, scale);
				// Each icon gets its own projection, translated to its cell's projection-space
				// position and combined with the overlay matrix.
				var c = graphics.ScreenPosToProjectionPos(pos);
				var ipm = Matrix4F.CreateTranslation(new Vector3F(c.X, c.Y, 0));
				ipm = Matrix4F.Multiply(overlayMat, ipm);
				graphics.SetProjectionMatrix(ref ipm);

				var itemScale = ItemScales[Math.Abs(idx - activeIdx)] ;
				// The active slot is drawn without stipple, and the stipple shader is restored
				// after it.
				if (idx == activeIdx) {
					graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "VoxelOverlayCC": "VoxelOverlay"));
				}

				// Scale first, then spin about Up, tilt by −0.35 about Left, push back 0.2, and
				// finally apply the caller's matrix.
				var icon = (Matrix4F.CreateScale(itemScale)).Rotate(
					(float)epoch,
					Vector3F.Up
				).Rotate(
					-0.35f,
					Vector3F.Left
				).Translate(
					new Vector3F(0, 0, -0.2f)
				).Multiply(ref matrix);

				ClientContext.ItemRendererManager.RenderIcon(stack.Item, graphics, ref icon);

				if (idx == activeIdx) {
					graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "VoxelOverlayStippleCC" : "VoxelOverlayStipple"));
				}
			}

			graphics.PopShader();
			graphics.SetProjectionMatrix(ref originalProjectionMatrix);
			graphics.PopRenderState();
		}

		Vector2F ItemWheelCellPosition(DeviceContext graphics, int index, float scale) {
			double angle = index * (2 * Math.PI / NumberOfWheelSlots);
			angle += _wheelRotation;
			var vp = graphics.GetViewPortSize();
			// The viewport size used as a point is its far corner, and the offset moves the centre
			// inward from there.
			var centre = vp.ToVector2F();
			centre += _wheelOffset * Constants.UIZoomFactor;
			if (_leftHanded) {
				// In left-handed mode the offset is subtracted instead of added, which places the
				// wheel on the opposite side.
				centre = centre._0Y() - _wheelOffset * Constants.UIZoomFactor;
			}
			// Horizontal radius is 0.85 of the vertical one, and y is squashed by a further 0.4;
			// at zoom 1 the scale is 0.4, so the arm is 128, giving radii of 108.8 by 51.2.
			var oval = new Vector2F(0.85f, 1.0f) * ArmLength * scale;
			var x = oval.X * Math.Cos(angle);
			var y = oval.Y * Math.Sin(angle) * 0.4f;
			return centre + new Vector2F((float)x, (float)y);
		}

		/// <summary>
		/// The overlay is not told to close here; the next visible Draw sends openItemWheel again.
		/// </summary>
		public void Reset() {
			_leftHanded = false;
			_showingBack = false;
		}
	}
}
