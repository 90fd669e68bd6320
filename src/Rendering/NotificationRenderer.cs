/*
 * Draws item icons in the notification slots, up to MaxDisplayedNotifications, for item-received
 * and item-unlocked notifications that have no icon of their own. When a slot's count differs from
 * the controller's last shown count, the icon is drawn slightly enlarged and shrinks back over a
 * window of 1000000 timestep units. When the window ends, the new count is recorded as shown. The
 * start of each window is kept here per slot, while the last shown count is kept by the
 * controller.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.Rendering {
	internal sealed class NotificationRenderer : IDisposable {
		/// <summary>
		/// Extra scale passed to the item renderer at the start of a pulse; it falls linearly to 0
		/// over the window.
		/// </summary>
		private const float MaxUpscale = 0.01f;

		/// <summary>
		/// Start of the running pulse for each slot, or Timestep.Null when none is running; indexes
		/// match the notification slot indexes.
		/// </summary>
		private readonly Timestep[] _lerpStartTimesBySlot = new Timestep[Constants.MaxDisplayedNotifications];
		private Vector2I _prevViewPortSize;

		public void Dispose() { }

		public void Draw(DeviceContext graphics, ref Matrix4F matrix, Entity avatar, Timestep time) {
			var controller = ClientContext.OverlayController.Notifications;
			if (!controller.HasNotifications()) return;

			var viewport = graphics.GetViewPortSize();
			if (viewport != _prevViewPortSize) {
				_prevViewPortSize = viewport;
				controller.NotifyViewPortResized();
			}

			graphics.PushRenderState();
			var originalProjection = graphics.GetProjectionMatrix();
			graphics.PushShader();
			graphics.SetShader(graphics.GetShader(Dornenor.Core.Constants.ColorCorrectionActive ? "VoxelOverlayCC" : "VoxelOverlay"));
			graphics.SetShaderValue("xZBias", -0.15f);

			for (var i = 0; i < Dornenor.Core.Constants.MaxDisplayedNotifications; i++) {
				if (!controller.IsDisplaying(i)) {
					continue;
				}

				var itemReceivedNotification = controller.GetNotification(i) as ItemReceivedNotification;
				if (itemReceivedNotification != null && !itemReceivedNotification.HasIcon()) {
					if (itemReceivedNotification.Item.IsNull()) continue;

					var item = itemReceivedNotification.Item.Item;
					var count = itemReceivedNotification.Item.Count;
					var position = controller.GetSlotPosition(i);
					var upscale = 0.0f;

					// A pulse starts when the count differs and runs to its end even if the count
					// changes back. Taking ClampedInverseLerp as the clamped fraction of the
					// window elapsed, 500000 units in gives 1 - 0.5 = 0.5 and an upscale of 0.005.
					// At or past the end it gives 0, which records the count and clears the start.
					if (controller.LastShownSlotCount(i) != count || _lerpStartTimesBySlot[i] != Timestep.Null) {
						if (_lerpStartTimesBySlot[i] == Timestep.Null) _lerpStartTimesBySlot[i] = time;
						var timeInUpscale = 1.0f - Extensions.ClampedInverseLerp(time.Step, _lerpStartTimesBySlot[i].Step, _lerpStartTimesBySlot[i].Step + 1000000L);
						upscale = MaxUpscale * timeInUpscale;
						if (timeInUpscale <= 0.0f) {
							controller.SetSlotLastShownCount(i, count);
							_lerpStartTimesBySlot[i] = Timestep.Null;
						}
					}
					ClientContext.ItemRendererManager.RenderMenuItemWithCount(item, count, graphics, position, true, false, ref matrix, upscale);
				}

				var itemUnlockedNotification = controller.GetNotification(i) as ItemUnlockedNotification;
				if (itemUnlockedNotification != null && !itemUnlockedNotification.HasIcon()) {
					// Unlocked notifications always count as 1, so a slot whose last shown count
					// was anything else pulses once.
					if (itemUnlockedNotification.Item.Equals(Items.Item.NullItem)) continue;

					var position = controller.GetSlotPosition(i);
					var upscale = 0.0f;

					if (controller.LastShownSlotCount(i) != 1 || _lerpStartTimesBySlot[i] != Timestep.Null) {
						if (_lerpStartTimesBySlot[i] == Timestep.Null) _lerpStartTimesBySlot[i] = time;
						var timeInUpscale = 1.0f - Extensions.ClampedInverseLerp(time.Step, _lerpStartTimesBySlot[i].Step, _lerpStartTimesBySlot[i].Step + 1000000L);
						upscale = MaxUpscale * timeInUpscale;
						if (timeInUpscale <= 0.0f) {
							controller.SetSlotLastShownCount(i, 1);
							_lerpStartTimesBySlot[i] = Timestep.Null;
						}
					}
					ClientContext.ItemRendererManager.RenderMenuItemWithCount(itemUnlockedNotification.Item, 1, graphics, position, true, false, ref matrix, upscale);
				}
			}

			graphics.SetShaderValue("xZBias", 0.0f);
			graphics.PopShader();
			graphics.SetProjectionMatrix(ref originalProjection);
			graphics.PopRenderState();
		}
	}
}
