/*
 * Draws the creative catalogue grid in the game menu and keeps its info panel in step with the
 * item pointed at or selected. Draw returns early when the catalogue is hidden or native rendering
 * is suppressed. Otherwise it saves render state, shader and projection, then works in three
 * phases. First it picks the preview item: the hovered slot, else the selected slot, else none,
 * rebuilding the info panel only when that item changes. Then it draws each visible slot's stack
 * minus any part being dragged, and finally the dragged stack at the mouse, before restoring
 * state.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Rendering {
	internal sealed class CreativeCatalogueRenderer : IDisposable {

		/// <summary>
		/// Viewport size from the previous call, used to notify the catalogue once per size change.
		/// </summary>
		private Vector2I _prevViewPortSize;
		private const float ItemScaleFactor = 0.8f;

		public void Dispose() {
		}

		public void Draw(DeviceContext graphics, ref Matrix4F matrix, Entity avatar, Timestep time) {
			var controller = ClientContext.OverlayController;

			if (!controller.GameMenu.Catalogue.IsVisible() || controller.NativeRenderingSuppressed()) {
				return;
			}

			var viewPortSize = graphics.GetViewPortSize();
			if (viewPortSize != this._prevViewPortSize) {
				this._prevViewPortSize = viewPortSize;
				controller.GameMenu.Catalogue.NotifyViewPortResized();
			}

			graphics.PushRenderState();

			var projection = graphics.GetProjectionMatrix();

			graphics.PushShader();
			graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "VoxelOverlayCC" : "VoxelOverlay"));
			// The negative z bias applies to every item drawn in this call and is reset to zero
			// before the shader is popped.
			graphics.SetShaderValue("xZBias", -0.15f);

			var catalogue = controller.GameMenu.Catalogue;

			//Update information about currently previewed item.
			ItemStack previewingItemStack;

			if (catalogue.IsHovering()) {
				previewingItemStack = catalogue.GetItem(avatar.Inventory, catalogue.HoverSource());

				// Hovering an empty slot falls back to the selected slot, so passing over gaps
				// keeps the selected item's info showing.
				if (previewingItemStack.IsNull() && catalogue.SelectedSlotIndex >= 0) {
					previewingItemStack = catalogue.GetItem(avatar.Inventory, catalogue.SelectedSlotIndex);
				}

				// Checking DisplayingInfoOn first means the info panel is rebuilt only when the
				// previewed item actually changes, not every frame.
				if (!catalogue.DisplayingInfoOn(previewingItemStack.Item)) {
					catalogue.UpdateCatalogueInfo(previewingItemStack.Item);
				}
			} else if (catalogue.SelectedSlotIndex >= 0) {
				// If the selected slot is scrolled out of view or is being dragged, the info
				// clears, except during a drag or when it is already empty.
				if ((!catalogue.IsVisibleSlot(catalogue.SelectedSlotIndex) || catalogue.IsBeingDragged(catalogue.SelectedSlotIndex))
					&& !catalogue.IsDragging() && !catalogue.DisplayingInfoOn(Item.NullItem)) {
					catalogue.UpdateCatalogueInfo(Item.NullItem);
				} else if (catalogue.IsVisibleSlot(catalogue.SelectedSlotIndex) && !catalogue.IsBeingDragged(catalogue.SelectedSlotIndex)) {
					previewingItemStack = catalogue.GetItem(avatar.Inventory, catalogue.SelectedSlotIndex);

					if (!catalogue.DisplayingInfoOn(previewingItemStack.Item)) {
						catalogue.UpdateCatalogueInfo(previewingItemStack.Item);
					}
				}
			} else if (!catalogue.DisplayingInfoOn(Item.NullItem)) {
				catalogue.UpdateCatalogueInfo(Item.NullItem);
			}

			//Render the catalogue grid
			for (var i = 0; i < controller.GameMenu.Catalogue.SlotCount(); i++) {
				if (!controller.GameMenu.Catalogue.IsVisibleSlot(i)) { continue; }

				var stack = controller.GameMenu.Catalogue.GetItem(avatar.Inventory, i);
				if (stack.IsNull()) { continue; }

				var count = stack.Count;

				// While dragging from this slot, the slot shows only the remainder; with a count
				// of 5 and a multiplier of 0.5, ceil(2.5) = 3 are dragged and 2 stay, while a
				// multiplier of 1 leaves 0 and the slot is skipped.
				if (controller.GameMenu.Catalogue.IsDragging() && controller.GameMenu.Catalogue.DragSource() == i) {
					count -= (int)Math.Ceiling(count * controller.GameMenu.Catalogue.DragCountMultiplier());
				}

				if (count == 0) { continue; }

				// Slots whose stack is in flight or was just dropped are hidden, so the item is
				// not seen twice.
				if (catalogue.IsBeingDragged(i) || catalogue.PostDragSuppression(i)) { continue; }

				var position = controller.GameMenu.Catalogue.GetSlotPosition(i);

				var hovering = controller.GameMenu.Catalogue.IsHovering() && controller.GameMenu.Catalogue.HoverSource() == i;

				ClientContext.ItemRendererManager.RenderMenuItemWithCount(
					stack.Item,
					count,
					graphics,
					position,
					true,
					hovering,
					ref matrix, 0.0f);
			}

			//If currently dragging, then render the held item at the mouse position
			if (controller.GameMenu.Catalogue.IsDragging() && graphics.IsMouseInsideWindow() &&
			    !graphics.IsMouseCaptured()) {
				// Reached only while dragging with the pointer inside a window that has not
				// captured the mouse; the stack then follows the cursor, drawn in the hovered
				// style.
				var draggedItemStack = controller.GameMenu.Catalogue.GetDraggedItem(avatar.Inventory);

				if (!draggedItemStack.IsNull()) {
					// The same ceiling rule as the slot remainder applies, so any non-zero
					// fractional share shows at least one item.
					var count = (int)Math.Ceiling(ClientContext.PlayerFacade.CurrentDraggedItemCount *
					                              controller.GameMenu.Catalogue.DragCountMultiplier());

					if (count != 0) {
						ClientContext.ItemRendererManager.RenderMenuItemWithCount(
							draggedItemStack.Item,
							count,
							graphics,
							graphics.GetMousePosition().ToVector2F(),
							false,
							true,
							ref matrix, 0.0f);
					}
				}
			}

			// The bias is reset before PopShader, so later draws do not inherit the offset.
			graphics.SetShaderValue("xZBias", 0.0f);

			graphics.PopShader();
			graphics.SetProjectionMatrix(ref projection);
			graphics.PopRenderState();
		}

	}
}
