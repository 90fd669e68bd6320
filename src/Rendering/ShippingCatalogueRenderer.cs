/*
 * Draws the shipping catalogue while it is visible and native rendering is not suppressed, in one
 * of two modes. In Buy mode it picks the item to describe, taking the hovered slot first and
 * otherwise the selected slot, and updates the info pane. It then sends throttled price requests
 * through the player facade, draws each visible catalogue slot with a count of 1, and draws the
 * described item large. In the other mode it draws pending orders with their stack counts at the
 * order slot positions. Render state, shader and projection are saved before drawing and restored
 * in reverse order afterwards.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;

namespace Dornenor.Rendering {
	internal sealed class ShippingCatalogueRenderer : IDisposable {
		private Vector2I _prevViewPortSize;
		/// <summary>
		/// Timestep of the last price request. Requests for a priced item repeat only after more
		/// than 1000000 units, or at once when the described item has just changed.
		/// </summary>
		private Timestep _prevTime;

		public void Dispose() { }

		public void Draw(DeviceContext graphics, ref Matrix4F matrix, Entity avatar, Timestep time) {
			var controller = ClientContext.OverlayController;
			var catalogueController = controller.ShippingCatalogue;
			if (!catalogueController.IsVisible() || controller.NativeRenderingSuppressed()) return;


			var viewport = graphics.GetViewPortSize();
			if (viewport != _prevViewPortSize) {
				_prevViewPortSize = viewport;
				catalogueController.NotifyViewPortResized();
			}

			graphics.PushRenderState();
			var originalProjection = graphics.GetProjectionMatrix();
			graphics.PushShader();
			graphics.SetShader(graphics.GetShader(Dornenor.Core.Constants.ColorCorrectionActive ? "VoxelOverlayCC" : "VoxelOverlay"));
			graphics.SetShaderValue("xZBias", -0.15f);

			catalogueController.UpdatePlayerCurrencyDisplay(avatar.Inventory.GetMoney());

			if (catalogueController.Mode == ShippingCatalogueController.ShippingCatalogueMode.Buy) {
				var newItem = false;

				// Update item info display if the selected slot changed (but mouse hasn't moved)
				if (catalogueController.IsHovering()) {
					var item = catalogueController.GetItem(catalogueController.HoverSource());
					// A hover over an empty slot falls back to the selected slot, so the pane
					// keeps showing the selection rather than going blank.
					if (item == Items.Item.NullItem && catalogueController.SelectedSlotIndex >= 0) {
						item = catalogueController.GetItem(catalogueController.SelectedSlotIndex);
					}
					if (!catalogueController.DisplayingInfoOn(item)) {
						catalogueController.UpdateCatalogueInfo(item);
						// newItem lets a price request go out below on this same frame without
						// waiting out the throttle.
						newItem = true;
					}
				} else if (catalogueController.SelectedSlotIndex >= 0) {
					if (!catalogueController.IsVisibleSlot(catalogueController.SelectedSlotIndex) &&
					    !catalogueController.DisplayingInfoOn(Items.Item.NullItem)) {
						catalogueController.UpdateCatalogueInfo(Items.Item.NullItem);
					} else if (catalogueController.IsVisibleSlot(catalogueController.SelectedSlotIndex)) {
						var item = catalogueController.GetItem(catalogueController.SelectedSlotIndex);
						if (!catalogueController.DisplayingInfoOn(item)) {
							catalogueController.UpdateCatalogueInfo(item);
							newItem = true;
						}
					}
				} else {
					if (!catalogueController.DisplayingInfoOn(Items.Item.NullItem)) {
						catalogueController.UpdateCatalogueInfo(Items.Item.NullItem);
					}
				}

				// Draw the catalogue.
				if (catalogueController.IsHovering()) {
					var item = catalogueController.GetItem(catalogueController.HoverSource());
					if (item != Items.Item.NullItem) {
						// Only items with PricingComponent send a request, while DisplayItemPrices
						// runs every frame for any non-null item. For example, with the last
						// request at 3000000, a priced item hovered since then gets its next
						// request on the first frame past 4000000.
						if ((time - _prevTime > 1000000L || newItem) && item.GetComponents().Contains<PricingComponent>()) {
							_prevTime = time;
							ClientContext.PlayerFacade.SendItemPriceRequest(item);
							newItem = false;
						}

						catalogueController.DisplayItemPrices(item);
					}
				} else if (catalogueController.SelectedSlotIndex >= 0 && catalogueController.IsVisibleSlot(catalogueController.SelectedSlotIndex)) {
					var item = catalogueController.GetItem(catalogueController.SelectedSlotIndex);
					if (item != Items.Item.NullItem) {
						if ((time - _prevTime > 1000000L || newItem) && item.GetComponents().Contains<PricingComponent>()) {
							_prevTime = time;
							ClientContext.PlayerFacade.SendItemPriceRequest(item);
							newItem = false;
						}

						catalogueController.DisplayItemPrices(item);
					}
				}

				// Every visible, non-null catalogue entry is drawn with a count of 1, and the
				// hovered slot is highlighted.
				for (var i = 0; i < catalogueController.SlotCount(); i++) {
					if (!catalogueController.IsVisibleSlot(i)) {
						continue;
					}

					var item = catalogueController.GetItem(i);
					if (item == Items.Item.NullItem) {
						continue;
					}

					var position = catalogueController.GetSlotPosition(i);
					var hovering = catalogueController.IsHovering() && catalogueController.HoverSource() == i;

					ClientContext.ItemRendererManager.RenderMenuItemWithCount(item, 1, graphics, position, true, hovering, ref matrix, 0.0f);
				}

				// Display item info mode.
				Item displayItem = Items.Item.NullItem;
				if (catalogueController.IsHovering()) displayItem = catalogueController.GetItem(catalogueController.HoverSource());
				if (displayItem == Items.Item.NullItem && catalogueController.SelectedSlotIndex >= 0 && catalogueController.IsVisibleSlot(catalogueController.SelectedSlotIndex))
					displayItem = catalogueController.GetItem(catalogueController.SelectedSlotIndex);
				if (displayItem != Items.Item.NullItem) {
					var position = catalogueController.GetLargeIconPosition();
					ClientContext.ItemRendererManager.RenderMenuItemWithCount(displayItem, 1, graphics, position, true, false, ref matrix, 2.5f);
				}
			}
			else {
				// Draw pending orders.
				for (var i = 0; i < catalogueController.PendingOrders.Length; i++) {
					if (catalogueController.PendingOrders[i].IsNull()) {
						continue;
					}

					Items.Item item = catalogueController.PendingOrders[i].ItemStack.Item;
					int count = catalogueController.PendingOrders[i].ItemStack.Count;
					Vector2F position = catalogueController.GetOrderSlotPosition(i);
					var hovering = catalogueController.IsHovering() && catalogueController.HoverSource() == i;

					ClientContext.ItemRendererManager.RenderMenuItemWithCount(item, count, graphics, position, true, hovering, ref matrix, 0.0f);
				}
			}

			graphics.SetShaderValue("xZBias", 0.0f);
			graphics.PopShader();
			graphics.SetProjectionMatrix(ref originalProjection);
			graphics.PopRenderState();
		}
	}
}
