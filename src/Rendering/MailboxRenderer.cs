/*
 * Draws the item stacks still unclaimed in the mail the player has selected in the visible
 * mailbox, packing them into consecutive slots. It returns before touching render state when the
 * mailbox is hidden, native rendering is suppressed, or the selection is not item mail. It also
 * returns when the mail is marked claimed or has no item array.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Mail;

namespace Dornenor.Rendering {
	public sealed class MailboxRenderer : IDisposable {
		private Vector2I _prevViewPortSize;

		public void Dispose() { }

		public void Draw(DeviceContext graphics, ref Matrix4F matrix, Entity avatar, Timestep time) {
			var controller = ClientContext.OverlayController;
			if (!controller.Mailbox.IsVisible() || controller.NativeRenderingSuppressed()) return;

			var mailboxController = controller.Mailbox;
			var player = avatar.PlayerEntityLogic;
			// For mail that is not item mail, the as-cast yields null, which ends the draw at the
			// next check.
			var selectedMail = player.Mail[mailboxController.GetSelectedMail()];
			var itemMail = selectedMail as ItemMailItem;

			if (itemMail == null) return;
			if (itemMail.Claimed) return;
			var items = itemMail.GetItems();
			var claimedItems = itemMail.ClaimedItems;
			if (items == null) return;

			// The resize notice comes after the early returns, so a resize that happens while
			// nothing is drawn is reported on the next drawn frame.
			var viewport = graphics.GetViewPortSize();
			if (viewport != _prevViewPortSize) {
				_prevViewPortSize = viewport;
				mailboxController.NotifyViewPortResized();
			}

			graphics.PushRenderState();
			var originalProjection = graphics.GetProjectionMatrix();
			graphics.PushShader();
			graphics.SetShader(graphics.GetShader(Dornenor.Core.Constants.ColorCorrectionActive ? "VoxelOverlayCC" : "VoxelOverlay"));
			graphics.SetShaderValue("xZBias", -0.15f);

			// Only shown stacks take a slot number. With items [A, B, C] and index 0 claimed, B
			// goes to slot 0 and C to slot 1. A stack in a hidden slot still uses up its number.
			var slotCounter = 0;
			for (var i = 0; i < items.Length; i++) {
				var stack = items[i];
				if (stack.IsNull()) {
					continue;
				}

				if (claimedItems.Contains(i)) {
					continue;
				}

				var count = stack.Count;
				if (count == 0) {
					continue;
				}

				// Visibility is checked against the packed slot number.
				if (!mailboxController.IsVisibleSlot(slotCounter)) {
					slotCounter++;
					continue;
				}

				var position = mailboxController.GetSlotPosition(slotCounter);
				var hovering = mailboxController.IsHovering() && mailboxController.HoverSource() == slotCounter;

				ClientContext.ItemRendererManager.RenderMenuItemWithCount(stack.Item, count, graphics, position, true, hovering, ref matrix, 0.0f);
				slotCounter++;
			}

			graphics.SetShaderValue("xZBias", 0.0f);
			graphics.PopShader();
			graphics.SetProjectionMatrix(ref originalProjection);
			graphics.PopRenderState();
		}
	}
}
