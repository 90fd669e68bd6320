/*
 * Draws the wardrobe overlay: a rotatable 3D preview of the avatar, the slot grid and any dragged
 * stack. Slot indices below InventoryHotbarSize are read through wardrobe.GetItem. Indices from
 * InventoryHotbarSize upward map to clothing slots (index minus InventoryHotbarSize), each counted
 * as one item. Draw returns when the wardrobe is hidden or native rendering is suppressed.
 * Otherwise it saves state and draws the preview, greyed while a design loads, then switches back
 * to the normal shader. It then updates the info panel from the hovered or selected slot, draws
 * the slots and then the dragged stack, and restores state.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Rendering {
	internal sealed class WardrobeRenderer : IDisposable {

		/// <summary>
		/// Viewport size from the previous call, used to notify the wardrobe once per size change.
		/// </summary>
		private Vector2I _prevViewPortSize;
		/// <summary>
		/// Divisor applied to the preview model's scale.
		/// </summary>
		private const float ScaleFactor = 22.0f;

		public void Dispose() {
		}

		public void Draw(DeviceContext graphics, ref Matrix4F matrix, Entity avatar, EntityPainter avatarPainter, Timestep time) {
			var controller = ClientContext.OverlayController;

			if (!controller.Wardrobe.IsVisible() || controller.NativeRenderingSuppressed()) {
				return;
			}

			// The avatar painter is cast to CharacterPainter because the preview is drawn through
			// its DrawOverlay.
			var avatarPlayerPainter = avatarPainter as CharacterPainter;

			var viewPortSize = graphics.GetViewPortSize();
			if (viewPortSize != this._prevViewPortSize) {
				this._prevViewPortSize = viewPortSize;
				controller.Wardrobe.NotifyViewPortResized();
			}

			var wardrobe = controller.Wardrobe;

			graphics.PushRenderState();

			var projection = graphics.GetProjectionMatrix();
			var overlayProjection = graphics.GetOverlayMatrix();

			graphics.PushShader();

			// The greyed stipple shader marks a design that is still loading; it affects only the
			// avatar preview, because the shader is switched back before the slots are drawn.
			if (wardrobe.LoadingDesign) {
				graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "GreyedVoxelOverlayStippleCC" : "GreyedVoxelOverlayStipple"));
			} else {
				graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "VoxelOverlayCC" : "VoxelOverlay"));
			}

			graphics.SetShaderValue("xZBias", -0.15f);

			// The scale shrinks as the viewport grows; if MinUIScale's height were half the
			// viewport height with a zoom of 1, the scale would be 0.5 / 22, about 0.023.
			var scale = (Constants.MinUIScale * Constants.UIZoomFactor / viewPortSize.ToVector2F()).Y / ScaleFactor;

			var previewPosition = wardrobe.GetCharacterPosition();
			// Half a turn (π) is added to the wardrobe's own rotation before it is applied about
			// the up axis.
			var previewRot = (Math.PI + wardrobe.GetRotation());
			var screenPosition = graphics.ScreenPosToProjectionPos(previewPosition);
			// The projection is replaced with a translation to the preview position on top of the
			// overlay matrix; the saved projection is restored at the end.
			var screenMatrix = Matrix4F.CreateTranslation(new Vector3F(screenPosition.X, screenPosition.Y, 0f));
			screenMatrix = Matrix4F.Multiply(overlayProjection, screenMatrix);
			graphics.SetProjectionMatrix(ref screenMatrix);
			var outerMatrix = Matrix4F.CreateScale(scale).Rotate((float)previewRot, Vector3F.Up);
			// The model is raised slightly in proportion to UI zoom and pushed 0.2 back along z
			// before being combined with the caller's matrix.
			outerMatrix = outerMatrix.Translate(new Vector3F(0f, 0.009f * Constants.UIZoomFactor, -0.2f));
			var innerMatrix = outerMatrix.Multiply(ref matrix);

			avatarPlayerPainter.DrawOverlay(graphics, avatar, ref innerMatrix, time);

			// Switching to the normal shader here keeps slot items from ever using the greyed
			// preview shader.
			graphics.SetShader(graphics.GetShader(Constants.ColorCorrectionActive ? "VoxelOverlayCC" : "VoxelOverlay"));

			Item previewingItem;

			if (wardrobe.IsHovering()) {
				// Hovered indices at or above the hotbar size refer to clothing slots, so the
				// offset is removed before the lookup.
				if (wardrobe.HoverSource() >= Constants.InventoryHotbarSize) {
					previewingItem = avatar.Inventory.GetClothingInSlot(wardrobe.HoverSource() - Constants.InventoryHotbarSize);
				} else {
					previewingItem = wardrobe.GetItem(avatar.Inventory, wardrobe.HoverSource()).Item;
				}

				// An empty hovered slot falls back to the selected slot, using the same index
				// mapping.
				if (previewingItem == Item.NullItem && wardrobe.SelectedSlotIndex >= 0) {
					if (wardrobe.SelectedSlotIndex >= Constants.InventoryHotbarSize) {
						previewingItem = avatar.Inventory.GetClothingInSlot(wardrobe.SelectedSlotIndex - Constants.InventoryHotbarSize);
					} else {
						previewingItem = wardrobe.GetItem(avatar.Inventory, wardrobe.SelectedSlotIndex).Item;
					}
				}

				if (!wardrobe.DisplayingInfoOn(previewingItem)) {
					wardrobe.UpdateWardrobeInfo(previewingItem);
				}
			} else if (wardrobe.SelectedSlotIndex >= 0) {
				// As in the catalogue, the info clears when the selected slot is hidden or being
				// dragged, unless a drag is under way or the info is already empty.
				if ((!wardrobe.IsVisibleSlot(wardrobe.SelectedSlotIndex) || wardrobe.IsBeingDragged(wardrobe.SelectedSlotIndex))
					&& !wardrobe.IsDragging() && !wardrobe.DisplayingInfoOn(Item.NullItem)) {
					wardrobe.UpdateWardrobeInfo(Item.NullItem);
				} else if (wardrobe.IsVisibleSlot(wardrobe.SelectedSlotIndex) && !wardrobe.IsBeingDragged(wardrobe.SelectedSlotIndex)) {
					if (wardrobe.SelectedSlotIndex >= Constants.InventoryHotbarSize) {
						previewingItem = avatar.Inventory.GetClothingInSlot(wardrobe.SelectedSlotIndex - Constants.InventoryHotbarSize);
					} else {
						previewingItem = wardrobe.GetItem(avatar.Inventory, wardrobe.SelectedSlotIndex).Item;
					}

					if (!wardrobe.DisplayingInfoOn(previewingItem)) {
						wardrobe.UpdateWardrobeInfo(previewingItem);
					}
				}
			} else if (!wardrobe.DisplayingInfoOn(Item.NullItem)) {
				wardrobe.UpdateWardrobeInfo(Item.NullItem);
			}

			for (var i = 0; i < wardrobe.SlotCount(); i++) {
				if (!wardrobe.IsVisibleSlot(i)) { continue; }

				int count;
				Item item;

				if (i < Constants.InventoryHotbarSize) {
					var stack = wardrobe.GetItem(avatar.Inventory, i);
					item = stack.Item;
					count = stack.Count;
				} else {
					var index = i - Constants.InventoryHotbarSize;
					item = avatar.Inventory.GetClothingInSlot(index);
					// Clothing slots hold a single item each, so their count is fixed at 1.
					count = 1;
				}

				if (item == Item.NullItem) { continue; }

				// A partial drag from this slot leaves the remainder; the dragged share is rounded
				// up, so a multiplier of 1 leaves 0 and the slot is skipped.
				if (wardrobe.IsDragging() && wardrobe.DragSource() == i) {
					count -= (int)Math.Ceiling(count * wardrobe.DragCountMultiplier());
				}

				if (count == 0) { continue; }

				if (wardrobe.IsBeingDragged(i) || wardrobe.PostDragSuppression(i)) { continue; }

				var position = wardrobe.GetSlotPosition(i);

				var hovering = wardrobe.IsHovering() && wardrobe.HoverSource() == i;

				ClientContext.ItemRendererManager.RenderMenuItemWithCount(item, count, graphics, position, true, hovering, ref matrix, 0.0f);
			}

			// The dragged stack is drawn last at the cursor, only while the pointer is inside a
			// window that has not captured the mouse.
			if (wardrobe.IsDragging() && graphics.IsMouseInsideWindow() && !graphics.IsMouseCaptured()) {
				var draggedItem = wardrobe.GetDraggedItem(avatar.Inventory);

				if (!draggedItem.IsNull()) {
					var count = (int)Math.Ceiling(ClientContext.PlayerFacade.CurrentDraggedItemCount * wardrobe.DragCountMultiplier());

					if (count != 0) {
						ClientContext.ItemRendererManager.RenderMenuItemWithCount(
							draggedItem.Item,
							count,
							graphics,
							graphics.GetMousePosition().ToVector2F(),
							false,
							true,
							ref matrix, 0.0f);
					}
				}
			}

			// The z bias is reset before popping the shader so later draws do not inherit it.
			graphics.SetShaderValue("xZBias", 0.0f);

			graphics.PopShader();
			graphics.SetProjectionMatrix(ref projection);
			graphics.PopRenderState();
		}

	}
}
