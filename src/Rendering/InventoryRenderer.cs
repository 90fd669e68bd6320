/*
 * Each frame that the inventory menu is visible and native rendering is not suppressed, draws item
 * icons with counts into the inventory slots and the carried stack at the mouse. It also keeps the
 * controller's quest-slot highlights and item info pane in step with the client inventory. Draw
 * pushes render state and shader before drawing and pops them in reverse order at the end,
 * restoring the saved projection in between. The hidden path returns before any push, so nothing
 * needs popping there.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;

namespace Dornenor.Rendering {
	public sealed class InventoryRenderer : IDisposable {
		/// <summary>
		/// Viewport size seen on the last drawn frame; the controller is told about a resize only
		/// when this differs.
		/// </summary>
		private Vector2I _prevViewPortSize;
		/// <summary>
		/// One flag per slot, true when that slot holds an item with QuestItemComponent; allocated
		/// on the first visible frame with the slot count of that moment.
		/// </summary>
		private bool[] _questItemSlots = null;
		/// <summary>
		/// Set whenever the menu is hidden or suppressed, so the next visible frame pushes the
		/// quest flags even when no slot changed.
		/// </summary>
		private bool _forceUpdate = true;

		public void Dispose() { }

		public void Draw(DeviceContext graphics, ref Matrix4F matrix, Entity avatar, Timestep time) {
			var controller = ClientContext.OverlayController;
			if (!controller.GameMenu.Inventory.IsVisible() || controller.NativeRenderingSuppressed()) {
				_forceUpdate = true;
				return;
			}

			var viewport = graphics.GetViewPortSize();
			if (viewport != _prevViewPortSize) {
				_prevViewPortSize = viewport;
				controller.GameMenu.Inventory.NotifyViewPortResized();
			}

			graphics.PushRenderState();
			var originalProjection = graphics.GetProjectionMatrix();
			graphics.PushShader();
			graphics.SetShader(graphics.GetShader(Dornenor.Core.Constants.ColorCorrectionActive ? "VoxelOverlayCC" : "VoxelOverlay"));
			// Negative z-bias applied to every icon drawn in this pass; it is reset to 0 before
			// the shader is popped.
			graphics.SetShaderValue("xZBias", -0.15f);

			var inventoryController = controller.GameMenu.Inventory;
			var clientInventory = ClientContext.PlayerFacade.ClientInventoryItems;

			inventoryController.UpdatePlayerCurrencyDisplay(avatar.Inventory.GetMoney());

			if (_questItemSlots == null) _questItemSlots = new bool[inventoryController.SlotCount()];

			var changed = false;

			// Compares each slot with last frame's flag and records whether any differ, so
			// UpdateQuestSlots runs only on a change or a forced update.
			for (var i = 0; i < inventoryController.SlotCount(); i++) {
				var item = inventoryController.GetItem(clientInventory, i);

				if (!item.IsNull() && item.Item.GetComponents().Contains<QuestItemComponent>()) {
					if (!_questItemSlots[i]) changed = true;
					_questItemSlots[i] = true;
				} else {
					if (_questItemSlots[i]) changed = true;
					_questItemSlots[i] = false;
				}
			}

			if (changed || _forceUpdate) {
				inventoryController.UpdateQuestSlots(_questItemSlots);
			}

			// Update inventory info display if the selected slot changed (but mouse hasn't moved to another slot)
			if (inventoryController.SelectedSlotIndex >= 0) {
				if ((!inventoryController.IsVisibleSlot(inventoryController.SelectedSlotIndex) ||
				     inventoryController.IsBeingDragged(inventoryController.SelectedSlotIndex))
				    && !inventoryController.IsDragging()
				    && !inventoryController.DisplayingInfoOn(Items.Item.NullItem)) {
					// Empty selected slot or one being dragged with nothing being dragged, clear the info pane.
					inventoryController.UpdateInventoryInfo(Items.Item.NullItem);
				} else if (inventoryController.IsVisibleSlot(inventoryController.SelectedSlotIndex) &&
				           !inventoryController.IsBeingDragged(inventoryController.SelectedSlotIndex)) {
					// If it is not a blank slot, and not being dragged then show the info.
					var item = inventoryController.GetItem(clientInventory, inventoryController.SelectedSlotIndex);
					if (!inventoryController.DisplayingInfoOn(item.Item)) {
						inventoryController.UpdateInventoryInfo(item.Item);
					}
				}
			} else {
				// With no selected slot the pane is cleared; the DisplayingInfoOn check means the
				// update runs only when the pane shows something else.
				if (!inventoryController.DisplayingInfoOn(Items.Item.NullItem)) {
					inventoryController.UpdateInventoryInfo(Items.Item.NullItem);
				}
			}

			for (var i = 0; i < inventoryController.SlotCount(); i++) {
				if (!inventoryController.IsVisibleSlot(i)) {
					continue;
				}

				var item = inventoryController.GetItem(clientInventory, i);
				if (item.IsNull()) {
					continue;
				}

				var count = item.Count;
				if (inventoryController.IsDragging() && inventoryController.DragSource() == i) {
					// Hides the part of the source stack that is being carried. With 10 items and
					// a multiplier of 0.5, ceil(5) = 5 are removed and 5 stay in the slot; a
					// multiplier of 1 leaves 0, and the slot is skipped below.
					count -= (int)System.Math.Ceiling((double)(count * inventoryController.DragCountMultiplier()));
				}

				if (count == 0) {
					continue;
				}

				if (inventoryController.IsBeingDragged(i)) {
					continue;
				}

				var position = inventoryController.GetSlotPosition(i);
				var hovering = inventoryController.IsHovering() && inventoryController.HoverSource() == i;

				ClientContext.ItemRendererManager.RenderMenuItemWithCount(item.Item, count, graphics, position, true, hovering, ref matrix, 0.0f);
			}

			// The carried stack is drawn at the mouse only when the pointer is inside the window
			// and not captured. Both sides round up, so when both counts are 7 at 0.5, the mouse
			// shows ceil(3.5) = 4 and the slot shows 7 - 4 = 3.
			if (inventoryController.IsDragging() && graphics.IsMouseInsideWindow() && !graphics.IsMouseCaptured()) {
				var dragItem = inventoryController.GetDraggedItem(clientInventory);
				if (!dragItem.IsNull()) {
					var dragCount = (int)System.Math.Ceiling(ClientContext.PlayerFacade.CurrentDraggedItemCount * inventoryController.DragCountMultiplier());
					if (dragCount != 0) {
						ClientContext.ItemRendererManager.RenderMenuItemWithCount(dragItem.Item, dragCount, graphics, graphics.GetMousePosition().ToVector2F(), false, true, ref matrix, 0.0f);
					}
				}
			}

			// The z-bias is reset before popping the shader, then projection and render state are
			// restored in reverse order of the pushes.
			graphics.SetShaderValue("xZBias", 0.0f);
			graphics.PopShader();
			graphics.SetProjectionMatrix(ref originalProjection);
			graphics.PopRenderState();
		}
	}
}
