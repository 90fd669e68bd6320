/*
 * Draws the achievement icons on the game menu's achievements page as spinning 3D overlay models,
 * once per call. Draw returns early unless the page is visible, native rendering is not suppressed
 * and the page's slots are bound. It then saves render state, shader and projection, and clips
 * drawing to the page's content pane. Each achievement whose slot is visible gets a full-colour or
 * greyed stipple shader chosen by its unlock state, and is drawn either as its icon model or
 * through the shared menu item renderer. All changed graphics state is restored before returning.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Rendering {
	internal sealed class AchievementsPageRenderer : IDisposable {

		/// <summary>
		/// Viewport size from the previous call, so the page is notified once per size change
		/// rather than every frame.
		/// </summary>
		private Vector2I _prevViewPortSize;
		private const float ItemScaleFactor = 0.95f;

		public void Dispose() {
		}

		public void Draw(DeviceContext graphics, ref Matrix4F matrix, Entity avatar) {
			var controller = ClientContext.OverlayController;

			if (!controller.GameMenu.AchievementsPage.IsVisible() || controller.NativeRenderingSuppressed()) {
				return;
			}

			if (!controller.GameMenu.AchievementsPage.IsSlotsBound()) {
				return;
			}

			var viewPortSize = graphics.GetViewPortSize();
			if (viewPortSize != this._prevViewPortSize) {
				this._prevViewPortSize = viewPortSize;
				controller.GameMenu.AchievementsPage.NotifyViewPortResized();
			}

			graphics.PushRenderState();

			var projection = graphics.GetProjectionMatrix();
			var overlayProjection = graphics.GetOverlayMatrix();

			graphics.PushShader();
			graphics.SetShaderValue("xZBias", -0.15f);
			// Clips every draw below to the page's content pane; ClearOverlayScissor removes the
			// clip at the end.
			graphics.SetOverlayScissor(controller.GameMenu.AchievementsPage.GetContentPaneCorners());

			// Grows with viewport height and shrinks with UI zoom; with a height equal to the
			// threshold and a zoom of 1 it is 0.95, so an unhovered icon is scaled by 0.02 / 0.95,
			// about 0.021.
			var scale = (viewPortSize.Y / Constants.ViewPortScaleThreshold.Y * ItemScaleFactor) / Constants.UIZoomFactor;
			// Whole seconds since DateTime(0) taken modulo 2π give an angle that advances one
			// radian per second; wrapping before the float cast keeps the angle small enough to
			// stay precise.
			var rot = ((DateTime.UtcNow - new DateTime(0)).TotalMilliseconds * 0.001) % 6.283185307179586;
			var achievementConfigurations = GameContext.AchievementDatabase.GetAllAchievementConfigurations(false);

			foreach (var achievementConfiguration in achievementConfigurations) {
				if (!controller.GameMenu.AchievementsPage.IsSlotVisible(achievementConfiguration.AchievementSlot)) { continue; }

				// Unlocked achievements use the normal overlay shader and locked ones the greyed
				// stipple shader, each in its colour-corrected variant when colour correction is
				// active.
				if (avatar.Achievements.IsUnlocked(achievementConfiguration)) {
					graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "VoxelOverlayCC" : "VoxelOverlay"));
				} else {
					graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "GreyedVoxelOverlayStippleCC" : "GreyedVoxelOverlayStipple"));
				}

				var slotPosition = controller.GameMenu.AchievementsPage.GetSlotPosition(achievementConfiguration.AchievementSlot);
				// Slot positions are multiplied by UIZoomFactor here, so both the icon path and
				// the item path receive zoomed coordinates.
				slotPosition = new Vector2F(slotPosition.X * Constants.UIZoomFactor, slotPosition.Y * Constants.UIZoomFactor);

				var hovering = controller.GameMenu.AchievementsPage.IsHovering()
				               && controller.GameMenu.AchievementsPage.HoverSource() == achievementConfiguration.AchievementSlot;

				// The icon path replaces the projection for each slot with a translation to the
				// slot's projection-space position applied on top of the overlay matrix; the
				// original projection is put back only after the loop.
				if (achievementConfiguration.Icon != null) {
					var screenPosition = graphics.ScreenPosToProjectionPos(slotPosition);
					var screenMatrix = Matrix4F.CreateTranslation(new Vector3F(screenPosition.X, screenPosition.Y, 0f));
					screenMatrix = Matrix4F.Multiply(overlayProjection, screenMatrix);
					graphics.SetProjectionMatrix(ref screenMatrix);
					// Hovering enlarges the icon by half again, 0.03 against 0.02.
					var hoverScale = hovering ? 0.03f : 0.02f;

					// The icon is spun about the up axis by the time-based angle, tilted by a
					// fixed -0.35 radians about the left axis, pushed 0.2 back along z, and then
					// combined with the caller's matrix.
					var outerMatrix = Matrix4F.CreateScale(hoverScale / scale).Rotate((float)rot, Vector3F.Up)
					                          .Rotate(-0.35f, Vector3F.Left);
					outerMatrix = outerMatrix.Translate(new Vector3F(0f, 0f, -0.2f));
					var innerMatrix = outerMatrix.Multiply(ref matrix);

					achievementConfiguration.Icon.Render(graphics, ref innerMatrix);
				} else {
					// An achievement with neither an icon nor an item draws nothing in its slot.
					if (achievementConfiguration.Item != Item.NullItem) {
						ClientContext.ItemRendererManager.RenderMenuItemWithCount(
							achievementConfiguration.Item,
							1,
							graphics,
							slotPosition,
							false,
							hovering,
							ref matrix, 0.0f);
					}

				}
			}

			// The z bias is reset before PopShader, so the next user of the shader does not
			// inherit the -0.15 offset.
			graphics.SetShaderValue("xZBias", 0.0f);

			graphics.PopShader();
			graphics.SetProjectionMatrix(ref projection);
			graphics.ClearOverlayScissor();
			graphics.PopRenderState();
		}

	}
}
