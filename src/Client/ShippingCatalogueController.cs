/*
 * Runs a shipping catalogue shown in a web overlay. The constructor binds overlay events to
 * handlers that change the filters, page, selected slot and mode, and the game pushes in order
 * totals, prices, item info and currency. Searches over several game databases fill one result
 * list padded to whole pages of 20, which GetItem reads page by page. _open is set by Show, while
 * _active is set only when the overlay reports it is shown, and both must be true for Update and
 * hover tracking to run. Slot geometry comes from BindSlots and is needed before any hover check
 * or slot getter.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Items.Pricing;
using Dornenor.LivingWorld;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Translation;

namespace Dornenor.Client
{
	public class ShippingCatalogueController
	{
		/// <summary>
		/// Picks which slot geometry MouseHoverCheck tests: catalogue slots in Buy, order slots in
		/// ViewOrders.
		/// </summary>
		public enum ShippingCatalogueMode
		{
			Buy,
			ViewOrders
		}

		/// <summary>
		/// _open is set by Show and cleared by Hide, OnHide and Reset. _active is set only by the
		/// overlay's show callback. IsVisible needs both, but CaptureInput and PauseGame need only
		/// one.
		/// </summary>
		private bool _open;
		private bool _active;
		/// <summary>
		/// Both focus flags are reported by the overlay, and IsTextFilterFocused is true while
		/// either input has focus.
		/// </summary>
		private bool _textFilterSelected;
		private bool _orderCountSelected;
		/// <summary>
		/// Index of the hovered slot in the geometry of the current mode, or -1.
		/// </summary>
		private int _hovering = -1;
		/// <summary>
		/// Starts at -1, so the first UpdatePlayerCurrencyDisplay call with any other value pushes
		/// it to the overlay.
		/// </summary>
		private int _currencyDisplay = -1;
		private Item _displayedItem = Item.NullItem;
		/// <summary>
		/// These filter sets hold lowercased whitespace-split tokens and are passed to every
		/// database search in UpdateSearchResults.
		/// </summary>
		private readonly HashSet<string> _colorFilter = new HashSet<string>();
		private readonly HashSet<string> _categoryFilter = new HashSet<string>();
		private readonly HashSet<string> _textFilter = new HashSet<string>();
		/// <summary>
		/// Slot geometry in overlay units, scaled by Constants.UIZoomFactor in MouseHoverCheck. It
		/// is null until BindSlots runs and again after ClearLayout.
		/// </summary>
		private Vector2F[] _layout;
		private Vector2F[] _layoutOrigins;
		private Vector2F[] _layoutSizes;
		private Vector2F[] _orderLayout;
		private Vector2F[] _orderLayoutOrigins;
		private Vector2F[] _orderLayoutSizes;
		private Vector2F _largeIconLayout;
		/// <summary>
		/// This is a page-relative slot index and GetItem adds _pageOffset to it. It is -1 until
		/// the overlay reports a slot.
		/// </summary>
		public int SelectedSlotIndex { get; private set; }

		private const int ItemsPerPage = 20;
		/// <summary>
		/// Padded with Item.NullItem to a multiple of ItemsPerPage, while _searchResultCount keeps
		/// the real match count.
		/// </summary>
		private readonly List<Item> _searchResults;
		private int _searchResultCount;
		/// <summary>
		/// Index of the first result on the current page. It starts at 0, moves in steps of
		/// ItemsPerPage and is clamped by AdjustPageOffset.
		/// </summary>
		private int _pageOffset;
		private bool _viewPortResizedNotification;
		/// <summary>
		/// Scroll wheel value at the last check, so Update can turn wheel movement into page turns.
		/// </summary>
		private int _prevScrollValue;
		private readonly List<ItemPriceInfo> _requestedPrices = new List<ItemPriceInfo>();
		/// <summary>
		/// One entry per delivery slot. The constructor fills every entry with an empty order, so
		/// comparisons and IsNull checks never meet a null element.
		/// </summary>
		public OrderEntry[] PendingOrders { get; private set; }
		public ShippingCatalogueMode Mode { get; private set; }

		public ShippingCatalogueController()
		{
			Bind();

			_searchResults = new List<Item>();

			SelectedSlotIndex = -1;

			Mode = ShippingCatalogueMode.Buy;
			PendingOrders = new OrderEntry[Constants.MaxDeliveredItemsPerDay];
			for (int i = 0; i < PendingOrders.Length; i++)
			{
				PendingOrders[i] = new OrderEntry(new ItemStack(), 0);
			}
		}

		/// <summary>
		/// Takes the typed count from the overlay. Text that is not a number and counts below 1 are
		/// ignored, and larger counts are clamped to the item's stack limit, so 150 with a limit of
		/// 99 sends 99. The selected item is serialized into the command's "item" sub-blob.
		/// </summary>
		private void OrderItem(string args)
		{
			var item = GetItem(SelectedSlotIndex);
			if (item == Item.NullItem) { return; }
			int count;
			if (!int.TryParse(args, out count) || count < 1) { return; }
			if (count > item.Configuration.StackSizeLimit) { count = item.Configuration.StackSizeLimit; }
			var commandBlob = BlobAllocator.Blob(true);
			commandBlob.SetString("action", "orderItem");
			commandBlob.SetLong("count", count);
			item.Store(commandBlob.FetchBlob("item"));
			ClientContext.OverlayController.AddCommand(commandBlob);
		}

		public bool IsTextFilterFocused() { return _textFilterSelected || _orderCountSelected; }
		public bool IsOpen() { return _open; }
		public bool IsVisible() { return _open && _active; }
		public bool CaptureInput() { return _open || _active; }
		public bool PauseGame() { return _open || _active; }

		/// <summary>
		/// Each overlay event name maps to a handler that takes the event's string argument. Some
		/// handlers parse that argument as JSON, some as plain text, and some ignore it.
		/// </summary>
		private void Bind()
		{
			var renderer = ClientContext.WebOverlayRenderer;
			renderer.Bind("onShowShippingCatalogue", OnShow);
			renderer.Bind("onHideShippingCatalogue", OnHide);
			renderer.Bind("orderItem", OrderItem);
			renderer.Bind("hideAll_ShippingCatalogue", HideAll);
			renderer.Bind("shippingBindSlots", BindSlots);
			renderer.Bind("shippingFilterTextUpdate", OnTextUpdate);
			renderer.Bind("shippingUpdateFilter", OnCategoryUpdate);
			renderer.Bind("shippingCataloguePrevious", OnPrevious);
			renderer.Bind("shippingCatalogueNext", OnNext);
			renderer.Bind("updateShippingCatalogueInfo", UpdateCatalogueDisplayInfo);
			renderer.Bind("setShippingCatalogueTextFilterSelected", SetTextFilterSelected);
			renderer.Bind("setShippingCatalogueOrderCountSelected", SetOrderCountSelected);
			renderer.Bind("setShippingCatalogueMode", SetMode);
			renderer.Bind("shippingCatalogueCancelOrder", CancelOrderInSlot);
			renderer.Bind("shippingCatalogueCancelAllOrders", CancelAllOrders);
			renderer.Bind("expediteShipping", ExpediteShipping);
		}
		/// <summary>
		/// Sends only the action with no arguments. The cost shown to the player is computed in
		/// DisplayOrderSalesValues.
		/// </summary>
		private void ExpediteShipping(string args)
		{
			var command = BlobAllocator.Blob(true);
			command.SetString("action", "expediteOrder");
			ClientContext.OverlayController.AddCommand(command);
		}

		/// <summary>
		/// Reads the slot number from JSON. An empty slot is filtered out here, so no cancel
		/// command is sent for it.
		/// </summary>
		private void CancelOrderInSlot(string args)
		{
			var blob = BlobAllocator.Blob(true);
			blob.ReadJson(args);
			int slot = (int)blob.GetLong("slot");
			Blob.Deallocate(ref blob);

			if (PendingOrders[slot].IsNull()) { return; }

			var commandBlob = BlobAllocator.Blob(true);
			commandBlob.SetString("action", "cancelOrder");
			commandBlob.SetLong("slot", slot);
			ClientContext.OverlayController.AddCommand(commandBlob);
		}
		private void CancelAllOrders(string args)
		{
			var commandBlob = BlobAllocator.Blob(true);
			commandBlob.SetString("action", "cancelAllOrders");
			ClientContext.OverlayController.AddCommand(commandBlob);
		}

		/// <summary>
		/// Only the exact string "buy" selects Buy, and any other argument switches to ViewOrders.
		/// </summary>
		private void SetMode(string args)
		{
			if (args.Equals("buy")) { Mode = ShippingCatalogueMode.Buy; }
			else { Mode = ShippingCatalogueMode.ViewOrders; }
		}
		/// <summary>
		/// Ignored while closed. Returns early when every slot equals the stored snapshot, so the
		/// overlay is only redrawn on change. orders must have at least PendingOrders.Length
		/// entries.
		/// </summary>
		public void DisplayOrderSalesValues(OrderEntry[] orders)
		{
			if (!_open) { return; }

			bool hasChanged = false;
			for (int i = 0; i < PendingOrders.Length; i++)
			{
				if (!orders[i].Equals(PendingOrders[i]))
				{
					hasChanged = true;
					break;
				}
			}
			if (!hasChanged) { return; }

			// Array.Clone gives a shallow copy, so later changes to the caller's array do not
			// alter the snapshot used for the next comparison.
			PendingOrders = (OrderEntry[])orders.Clone();

			var blob = BlobAllocator.Blob(true);
			int total = 0;
			int totalOrders = 0;
			for (int i = 0; i < PendingOrders.Length; i++)
			{
				// Each slot's value is the per-item value times the stack count, keyed in the blob
				// by the slot index as a string.
				int itemValue = PendingOrders[i].PerItemValue * PendingOrders[i].ItemStack.Count;
				blob.SetLong(IntegerStrings.ToString(i), itemValue);
				total += itemValue;
				if(!PendingOrders[i].IsNull()) { totalOrders++; }
			}

			// The percentage of the total is truncated to int, and the flat rate is added only
			// when the result is positive, so an empty order list shows an expedite price of 0.
			int expediteCost = (int)(Constants.ExpediteShippingItemCostPercentage * total);
			if (expediteCost > 0) { expediteCost += Constants.ExpediteShippingFlatRate; }

			var renderer = ClientContext.WebOverlayRenderer;
			renderer.Call("displayOrderSalesValues", blob.ToString());
			renderer.Call("updateExpeditePrice", IntegerStrings.ToString(expediteCost), IntegerStrings.ToString(totalOrders));

			Blob.Deallocate(ref blob);
		}

		private void SetTextFilterSelected(string args) { _textFilterSelected = bool.Parse(args); }
		private void SetOrderCountSelected(string args) { _orderCountSelected = bool.Parse(args); }

		/// <summary>
		/// The page step may overshoot, and AdjustPageOffset pulls it back into range.
		/// </summary>
		private void OnNext(string obj)
		{
			_pageOffset += ItemsPerPage;
			AdjustPageOffset();
		}

		private void OnPrevious(string obj)
		{
			_pageOffset -= ItemsPerPage;
			AdjustPageOffset();
		}

		/// <summary>
		/// The "set" action replaces the categories with the lowercased tokens of "code", so "
		/// Seeds\tTools " gives {"seeds","tools"}. Any other action leaves the category filter
		/// empty.
		/// </summary>
		private void OnCategoryUpdate(string args)
		{
			var blob = BlobAllocator.Blob(true);
			blob.ReadJson(args);
			var action = blob.GetString("action");
			_categoryFilter.Clear();
			if (action == "set")
			{
				_categoryFilter.AddAll(blob.GetString("code").Trim().ToLowerInvariant().Split(new[] { " ", "\t" }, StringSplitOptions.RemoveEmptyEntries));
			}
			Blob.Deallocate(ref blob);
			UpdateSearchResults();
		}

		/// <summary>
		/// A missing or blank "text" yields no tokens, which removes the text filter. The search is
		/// flagged as text-driven.
		/// </summary>
		private void OnTextUpdate(string args)
		{
			var blob = BlobAllocator.Blob(true);
			blob.ReadJson(args);
			_textFilter.Clear();
			_textFilter.AddAll(blob.GetString("text", "").Trim().ToLowerInvariant().Split(new[] { " ", "\t" }, StringSplitOptions.RemoveEmptyEntries));
			Blob.Deallocate(ref blob);			
			UpdateSearchResults(true);
		}

		/// <summary>
		/// Does nothing unless open or active. Every database appends its matches to the shared
		/// list, so results are ordered items, seeds, tiles, emotes, recipes, clothing, then pets.
		/// </summary>
		private void UpdateSearchResults(bool viaTextFilter = false)
		{
			if (!_active && !_open) { return; }

			_searchResults.Clear();

			TranslationMapper mapper = ClientContext.LanguageDatabase.GetCategoryTranslationMapper();
			GameContext.ItemDatabase.SearchByFilter(_searchResults, _categoryFilter, _colorFilter, _textFilter, mapper, false, true, true, false);
			GameContext.PlantDatabase.GetSeedsByFilter(_searchResults, PlantDatabase.CreateFilters(_categoryFilter, _colorFilter, _textFilter), PlantDatabase.CreateFilters(null, null, null), mapper, false, true, true, false);
			GameContext.TileDatabase.SearchByFilter(_searchResults, _categoryFilter, _colorFilter, _textFilter, mapper, false, true, true, false);
			GameContext.EmoteDatabase.GetEmotesByFilter(_searchResults, _categoryFilter, _colorFilter, _textFilter, mapper, false, true, false);
			GameContext.RecipeDatabase.GetRecipesByFilter(_searchResults, _categoryFilter, _colorFilter, _textFilter, mapper, false, true, true, false);
			GameContext.CharacterDesignDatabase.GetClothingByFilter(_searchResults, _categoryFilter, _colorFilter, _textFilter, mapper, false, true, true, false);
			GameContext.PetDatabase.SearchByFilter(_searchResults, _categoryFilter, _colorFilter, _textFilter, mapper, false, true, true, false);

			_searchResultCount = _searchResults.Count;

			// Pads to whole pages: 45 matches become 60 entries and 0 matches become 20, so every
			// slot on a page has an entry.
			while (_searchResults.Count == 0 || _searchResults.Count % ItemsPerPage != 0)
			{
				_searchResults.Add(Item.NullItem);
			}

			AdjustPageOffset();

			// When text typing leaves no matches while category or color filters are set, the
			// overlay is asked to clear those other filters.
			if (_searchResultCount == 0 && viaTextFilter && (!_categoryFilter.Empty() || !_colorFilter.Empty()))
			{
				ClientContext.WebOverlayRenderer.Call("clearNonTextShippingCatalogueFilters", "");
			}
		}

		/// <summary>
		/// Steps back one page at a time until the offset is below the match count, then floors it
		/// at 0. With 45 matches and an offset of 60 the offset becomes 40, which is page 3 of
		/// (45+19)/20 = 3. With 0 matches the offset ends at 0 and the maximum shows as 1.
		/// </summary>
		private void AdjustPageOffset()
		{
			while (!(_pageOffset < _searchResultCount)) { _pageOffset -= ItemsPerPage; }
			if (_pageOffset < 0) { _pageOffset = 0; }
			var args = BlobAllocator.Blob(true);
			args.SetLong("number", (_pageOffset / ItemsPerPage) + 1);
			args.SetLong("max", Math.Max((_searchResultCount + ItemsPerPage - 1) / ItemsPerPage, 1));
			ClientContext.WebOverlayRenderer.Call("updateShippingCataloguePageNo", args.ToString());
			Blob.Deallocate(ref args);
		}

		private void HideAll(string obj) { Hide(); }

		/// <summary>
		/// Takes the wheel baseline when opening so earlier scrolling does not turn pages. _open is
		/// set before UpdateSearchResults, because that method returns early while closed.
		/// </summary>
		public void Show()
		{
			if (_open) { return; }
			_prevScrollValue = ClientContext.InputSource.ScrollWheelValue();
			_open = true;
			UpdateSearchResults();
			var commandBlob = BlobAllocator.Blob(true);
			commandBlob.SetString("action", "requestPendingOrders");
			ClientContext.OverlayController.AddCommand(commandBlob);
			ClientContext.WebOverlayRenderer.Call("openShippingCatalogue");
		}

		/// <summary>
		/// Each wheel unit of difference turns one page, with a decreasing value moving forward.
		/// For example, going from 240 to 238 calls OnNext twice. The resize flag is used once, and
		/// hover is checked every frame.
		/// </summary>
		public void Update()
		{
			if (!_open || !_active) { return; }

			int mouseScroll = ClientContext.InputSource.ScrollWheelValue();
			if (mouseScroll != _prevScrollValue)
			{
				while (mouseScroll < _prevScrollValue)
				{
					OnNext(null);
					_prevScrollValue--;
				}
				while (mouseScroll > _prevScrollValue)
				{
					OnPrevious(null);
					_prevScrollValue++;
				}
			}

			var renderer = ClientContext.WebOverlayRenderer;
			if (_viewPortResizedNotification)
			{
				_viewPortResizedNotification = false;
				renderer.Call("rebindShippingCatalogue");
			}
			MouseHoverCheck();
		}

		private void OnShow(string arg) { _active = true; }

		/// <summary>
		/// Clears only _open. _active stays set until the overlay's hide callback reaches OnHide.
		/// </summary>
		public void Hide()
		{
			if (!_open) { return; }
			_open = false;
			ClientContext.WebOverlayRenderer.Call("closeShippingCatalogue");
		}

		private void RefreshDisplay()
		{
			ClientContext.WebOverlayRenderer.Call("displayShippingPlayerPetals", IntegerStrings.ToString(_currencyDisplay));
		}

		private void RefreshCatalogue()
		{
			var renderer = ClientContext.WebOverlayRenderer;
			if (_searchResultCount == 0) { renderer.Call("clearShippingCatalogueFilters"); }
			renderer.Call("rebindShippingCatalogue");
		}

		/// <summary>
		/// Ignored unless the overlay had confirmed showing. It clears both flags and resets the
		/// player-side catalogue state.
		/// </summary>
		private void OnHide(string arg)
		{
			if (!_active) { return; }
			_open = false;
			_active = false;
			ClientContext.PlayerFacade.ResetShippingCatalogue();
			RefreshCatalogue();
		}

		/// <summary>
		/// Remembers whether the catalogue was open, resets it, clears all filters and redraws. If
		/// it was open it reopens, which runs a fresh unfiltered search.
		/// </summary>
		public void Refresh()
		{
			bool open = _open;
			Reset();
			_textFilter.Clear();
			_colorFilter.Clear();
			_categoryFilter.Clear();
			RefreshDisplay();
			RefreshCatalogue();
			if (open) { Show(); }
		}

		/// <summary>
		/// The player-side reset is only sent when the overlay had confirmed showing. Mode always
		/// returns to Buy.
		/// </summary>
		public void Reset()
		{
			if (_active) { ClientContext.PlayerFacade.ResetShippingCatalogue(); }
			_open = false;
			_active = false;
			Mode = ShippingCatalogueMode.Buy;
		}

		/// <summary>
		/// A constant that does not depend on the bound layout.
		/// </summary>
		public int SlotCount() { return Constants.CatalogueSearchCount; }
		public bool IsLayoutActive() { return _layout != null && _layout.Length != 0; }
		public bool IsHovering() { return _hovering != -1; }
		public int HoverSource() { return _hovering; }
		public Vector2F GetLargeIconPosition() { return _largeIconLayout; }
		/// <summary>
		/// These getters index the bound arrays directly, so they need BindSlots first.
		/// IsVisibleSlot checks this against _layout only.
		/// </summary>
		public Vector2F GetSlotPosition(int i) { return _layout[i]; }
		public Vector2F GetOrderSlotPosition(int i) { return _orderLayout[i]; }
		public Vector2F GetSlotSize(int i) { return _layoutSizes[i]; }
		public bool IsVisibleSlot(int i) { return _layout != null && i < _layout.Length; }

		/// <summary>
		/// Replaces every geometry array with the lists from the overlay's JSON. Positions are read
		/// from left/top and sizes from width/height.
		/// </summary>
		public void BindSlots(string arg)
		{
			var blob = BlobAllocator.Blob(true);
			blob.ReadJson(arg);

			var layout = blob.FetchList("layout");
			_layout = new Vector2F[layout.Count];
			for (int i = 0; i < layout.Count; i++)
			{
				var entry = layout[i].Blob();
				_layout[i] = new Vector2F(entry.GetLong("left"), entry.GetLong("top"));
			}

			var layoutOrigins = blob.FetchList("layoutOrigins");
			_layoutOrigins = new Vector2F[layoutOrigins.Count];
			for (int i = 0; i < layoutOrigins.Count; i++)
			{
				var entry = layoutOrigins[i].Blob();
				_layoutOrigins[i] = new Vector2F(entry.GetLong("left"), entry.GetLong("top"));
			}

			var layoutSizes = blob.FetchList("layoutSizes");
			_layoutSizes = new Vector2F[layoutSizes.Count];
			for (int i = 0; i < layoutSizes.Count; i++)
			{
				var entry = layoutSizes[i].Blob();
				_layoutSizes[i] = new Vector2F(entry.GetLong("width"), entry.GetLong("height"));
			}

			var layout_orders = blob.FetchList("orderLayout");
			_orderLayout = new Vector2F[layout_orders.Count];
			for (int i = 0; i < layout_orders.Count; i++)
			{
				var entry = layout_orders[i].Blob();
				_orderLayout[i] = new Vector2F(entry.GetLong("left"), entry.GetLong("top"));
			}

			var layoutOrigins_orders = blob.FetchList("orderLayoutOrigins");
			_orderLayoutOrigins = new Vector2F[layoutOrigins_orders.Count];
			for (int i = 0; i < layoutOrigins_orders.Count; i++)
			{
				var entry = layoutOrigins_orders[i].Blob();
				_orderLayoutOrigins[i] = new Vector2F(entry.GetLong("left"), entry.GetLong("top"));
			}

			var layoutSizes_orders = blob.FetchList("orderLayoutSizes");
			_orderLayoutSizes = new Vector2F[layoutSizes_orders.Count];
			for (int i = 0; i < layoutSizes_orders.Count; i++)
			{
				var entry = layoutSizes_orders[i].Blob();
				_orderLayoutSizes[i] = new Vector2F(entry.GetLong("width"), entry.GetLong("height"));
			}

			var largeIcon = blob.FetchBlob("largeIcon");
			_largeIconLayout = new Vector2F(largeIcon.GetLong("left"), largeIcon.GetLong("top"));

			Blob.Deallocate(ref blob);
		}

		public void ClearLayout()
		{
			_layout = null;
			_layoutOrigins = null;
			_layoutSizes = null;
			_orderLayout = null;
			_orderLayoutOrigins = null;
			_orderLayoutSizes = null;
			_largeIconLayout = Vector2F.Zero;
		}

		/// <summary>
		/// Leaves _hovering unchanged while hidden or unbound. The first slot whose box holds the
		/// mouse wins. For layout and origin (100,200), size (40,60) and zoom 1, the box is X
		/// 80..120 and Y 160..215. The loop length comes from the size array, so the position and
		/// origin arrays must be at least as long.
		/// </summary>
		public void MouseHoverCheck()
		{
			if (IsVisible() && _layoutSizes != null)
			{
				MouseState mouseState = ClientContext.InputSource.GetMouseState();

				if (Mode == ShippingCatalogueMode.Buy)
				{
					int slotCount = _layoutSizes.Length;
					for (int i = 0; i < slotCount; i++)
					{
						if (mouseState.X >= _layout[i].X * Constants.UIZoomFactor - (_layoutSizes[i].X * Constants.UIZoomFactor / 2f)
							&& mouseState.X <= _layoutOrigins[i].X * Constants.UIZoomFactor + (_layoutSizes[i].X * Constants.UIZoomFactor / 2f)
							&& mouseState.Y >= _layout[i].Y * Constants.UIZoomFactor - (_layoutSizes[i].Y * Constants.UIZoomFactor / 1.5f)
							&& mouseState.Y <= _layoutOrigins[i].Y * Constants.UIZoomFactor + (_layoutSizes[i].Y * Constants.UIZoomFactor) / 4f)
						{
							_hovering = i;
							return;
						}
					}
					_hovering = -1;
				}
				else
				{
					int slotCount = _orderLayoutSizes.Length;
					for (int i = 0; i < slotCount; i++)
					{
						if (mouseState.X >= _orderLayout[i].X * Constants.UIZoomFactor - (_orderLayoutSizes[i].X * Constants.UIZoomFactor / 2f)
							&& mouseState.X <= _orderLayoutOrigins[i].X * Constants.UIZoomFactor + (_orderLayoutSizes[i].X * Constants.UIZoomFactor / 2f)
							&& mouseState.Y >= _orderLayout[i].Y * Constants.UIZoomFactor - (_orderLayoutSizes[i].Y * Constants.UIZoomFactor / 1.5f)
							&& mouseState.Y <= _orderLayoutOrigins[i].Y * Constants.UIZoomFactor + (_orderLayoutSizes[i].Y * Constants.UIZoomFactor) / 4f)
						{
							_hovering = i;
							return;
						}
					}
					_hovering = -1;
				}
			}
		}

		/// <summary>
		/// Ignored while closed. Otherwise it copies the entries, so the caller's list is not kept.
		/// </summary>
		public void UpdateDisplayPrice(List<ItemPriceInfo> prices)
		{
			if (!_open) { return; }
			_requestedPrices.Clear();
			_requestedPrices.AddAll(prices);
		}

		/// <summary>
		/// Finds the first cached price whose item code matches. It sends the stack limit and buy
		/// price, or "-" when the item's pricing marks it not buyable. When no price matches, the
		/// overlay's price display is cleared.
		/// </summary>
		public void DisplayItemPrices(Item item)
		{
			foreach (ItemPriceInfo priceInfo in _requestedPrices)
			{
				if (item.GetItemCode() == priceInfo.ItemCode)
				{
					var blob = BlobAllocator.Blob(true);
					blob.SetLong("maxStack", item.Configuration.StackSizeLimit);
					PricingComponent pricingComponent = item.GetComponents().GetOrDefault<PricingComponent>();
					if (!pricingComponent.Buyable){ blob.SetString("buyprice", "-"); }
					else blob.SetString("buyprice", IntegerStrings.ToString(priceInfo.BuyPrice));
					ClientContext.WebOverlayRenderer.Call("setShippingCatalogueItemPrices", blob.ToString());
					Blob.Deallocate(ref blob);
					return;
				}
			}
			ClientContext.WebOverlayRenderer.Call("clearShippingCatalogueItemPrice");
		}

		/// <summary>
		/// The overlay reports a page-relative slot, which OrderItem and GetItem combine with
		/// _pageOffset.
		/// </summary>
		private void UpdateCatalogueDisplayInfo(string arg)
		{
			var blob = BlobAllocator.Blob(true);
			blob.ReadJson(arg);
			SelectedSlotIndex = (int)blob.GetLong("slot");
			Blob.Deallocate(ref blob);
		}

		public bool DisplayingInfoOn(Item item) { return _displayedItem.Same(item); }

		/// <summary>
		/// Name and description are always sent, even for Item.NullItem. The image is added only
		/// for a real item with a non-empty description image. A clone is kept for
		/// DisplayingInfoOn.
		/// </summary>
		public void UpdateCatalogueInfo(Item item)
		{
			var languageDatabase = ClientContext.LanguageDatabase;
			var blob = BlobAllocator.Blob(true);
			blob.SetString("name", item.GetItemTranslation(languageDatabase));
			blob.SetString("description", item.GetItemDescription(languageDatabase));
			if (item != Item.NullItem && !item.Configuration.DescriptionImage.IsNullOrEmpty())
			{
				blob.SetString("image", item.Configuration.DescriptionImage);
			}
			ClientContext.WebOverlayRenderer.Call("setShippingCatalogueInfo", blob.ToString());
			Blob.Deallocate(ref blob);
			if (item != Item.NullItem)
			{
				_displayedItem = item.Clone(null);
			}
			else
			{
				_displayedItem = Item.NullItem;
			}
		}

		/// <summary>
		/// Skips the overlay call when the value is unchanged.
		/// </summary>
		public void UpdatePlayerCurrencyDisplay(int value)
		{
			if (value == _currencyDisplay) { return; }
			_currencyDisplay = value;
			RefreshDisplay();
		}

		/// <summary>
		/// Update consumes this flag on its next visible frame and asks the overlay to rebind.
		/// </summary>
		public void NotifyViewPortResized() { _viewPortResizedNotification = true; }
		/// <summary>
		/// Because of the padding, indexes 0 to 19 on any page in range land inside the list.
		/// </summary>
		public Item GetItem(int index) { return _searchResults[index + _pageOffset]; }
	}
}
