/*
 * Drives a creative-mode catalogue panel that a web overlay draws, and maps its slots onto hotbar
 * slots and pages of search results. The constructor registers named overlay callbacks, and the
 * overlay calls them to report visibility, slot geometry, filter changes, paging and drag
 * gestures. Filter changes rebuild a padded result list that is paged in steps of 20, and slot ids
 * at or above InventoryHotbarSize map into the current page through _pageOffset. Drops and
 * quick-adds become buy, sell, swap and drop commands queued on OverlayController. Update must run
 * each frame to apply scroll paging, creative-mode changes, resize rebinds, drag release checks
 * and hover tracking.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Translation;

namespace Dornenor.Client
{
	public class CreativeCatalogueController
	{
		/// <summary>
		/// Set and cleared by Show and Hide; Hide clears it only on the client side, before the
		/// overlay confirms.
		/// </summary>
		private bool _open;
		/// <summary>
		/// Set only when the overlay reports onShowCatalogue and cleared by OnHide, so between Show
		/// and that confirmation, or Hide and onHideCatalogue, input is still captured but the
		/// panel is not visible.
		/// </summary>
		private bool _active;
		/// <summary>
		/// Slot id of the drag source, or -1 when nothing is dragged.
		/// </summary>
		private int _dragging = -1;
		private int _hovering = -1;

		/// <summary>
		/// Source slot of the most recent drop; Update resets it to -1 once
		/// _postDragSuppressionTimeout reaches 200 ms.
		/// </summary>
		private int _postDragSuppression = -1;
		private readonly Stopwatch _postDragSuppressionTimeout = Stopwatch.StartNew();

		/// <summary>
		/// Armed by a drag stop or drop; Update then releases the drag once the held count times
		/// _dragMultiplier falls to zero or below.
		/// </summary>
		private bool _checkDragCounts;
		/// <summary>
		/// Number of right-button drops in the current drag, sent as "count" with swap commands and
		/// reset by ReleaseDrag.
		/// </summary>
		private int _rightClicksSinceLastDrag;
		private bool _textFilterSelected;

		public int SelectedSlotIndex { get; private set; }

		/// <summary>
		/// The three arrays come from BindSlots and are indexed by slot id; MouseHoverCheck reads
		/// all three using the length of _layoutSizes.
		/// </summary>
		private Vector2F[] _layout;
		private Vector2F[] _layoutOrigins;
		private Vector2F[] _layoutSizes;

		/// <summary>
		/// Fraction of the held stack still being dragged: 1.0 for a left-button start, 0.5 for a
		/// right-button start, then recalculated on each drop.
		/// </summary>
		private double _dragMultiplier;

		private const int ItemsPerPage = 20;
		/// <summary>
		/// Holds the real matches followed by Item.NullItem padding, up to a non-zero multiple of
		/// 20, so any slot on the current page can be indexed.
		/// </summary>
		private readonly List<Item> _searchResults;
		/// <summary>
		/// Index of the first result on the shown page; it only moves in steps of 20 and is clamped
		/// at 0, so it stays a multiple of ItemsPerPage.
		/// </summary>
		private int _pageOffset;

		private Item _displayedItem = Item.NullItem;

		private readonly HashSet<string> _colorFilter = new HashSet<string>();
		private readonly HashSet<string> _categoryFilter = new HashSet<string>();
		private readonly HashSet<string> _textFilter = new HashSet<string>();

		private bool _viewPortResizedNotification;

		private int _prevScrollValue;
		/// <summary>
		/// Number of real matches, not counting the NullItem padding.
		/// </summary>
		private int _searchResultCount = 0;

		/// <summary>
		/// Last creative-mode value sent to the overlay, so Update only sends it again when it
		/// changes.
		/// </summary>
		private bool _creative;

		public CreativeCatalogueController()
		{
			Bind();
			_searchResults = new List<Item>();
			// -1 means no slot is selected.
			SelectedSlotIndex = -1;
		}

		public bool IsTextFilterFocused()
		{
			return this._textFilterSelected;
		}

		public bool IsOpen()
		{
			return this._open;
		}

		public bool CaptureInput()
		{
			return this._open || this._active;
		}

		public bool PauseGame()
		{
			return this._open || this._active;
		}

		public bool IsVisible()
		{
			return this._open && this._active;
		}

		private void Bind()
		{
			var overlay = ClientContext.WebOverlayRenderer;
			overlay.Bind("onShowCatalogue", this.OnShow);
			overlay.Bind("onHideCatalogue", this.OnHide);

			overlay.Bind("hideAll_Catalogue", this.HideAll);
			overlay.Bind("bindSlots", this.BindSlots);

			overlay.Bind("drag", this.Drag);
			overlay.Bind("quickAddItems", this.QuickAddItems);

			overlay.Bind("filterTextUpdate", OnTextUpdate);
			overlay.Bind("updateFilter", OnCategoryUpdate);
			overlay.Bind("updateColor", OnColorUpdate);
			overlay.Bind("cataloguePrevious", OnPrevious);
			overlay.Bind("catalogueNext", OnNext);
			overlay.Bind("updateCatalogueInfo", UpdateCatalogueDisplayInfo);
			overlay.Bind("setCatalogueTextFilterSelected", this.SetTextFilterSelected);
		}

		private void SetTextFilterSelected(string args)
		{
			// bool.Parse accepts only "true" or "false" text, ignoring case.
			_textFilterSelected = bool.Parse(args);
		}

		private void OnNext(string obj)
		{
			// Example with 45 results and offset 40: Next moves it to 60, and AdjustPageOffset
			// takes it back to 40, so the last page stays shown.
			_pageOffset += ItemsPerPage;
			AdjustPageOffset();
		}

		private void OnPrevious(string obj)
		{
			_pageOffset -= ItemsPerPage;
			AdjustPageOffset();
		}

		private void OnColorUpdate(string args)
		{
			var blob = BlobAllocator.Blob(true);
			blob.ReadJson(args);
			var update = blob.GetString("action");

			// Any action other than "set" leaves the colour filter empty; "set" replaces it with
			// the lower-cased whitespace-separated tokens, so " Red  Blue" becomes {red, blue}.
			this._colorFilter.Clear();
			if (update == "set") {
				this._colorFilter.AddAll(blob.GetString("code").Trim().ToLowerInvariant().Split(new [] { " ", "\t"}, StringSplitOptions.RemoveEmptyEntries));
			}

			Blob.Deallocate(ref blob);

			this.UpdateSearchResults();
		}

		private void OnCategoryUpdate(string args)
		{
			var blob = BlobAllocator.Blob(true);
			blob.ReadJson(args);
			var update = blob.GetString("action");

			this._categoryFilter.Clear();
			if (update == "set") {
				this._categoryFilter.AddAll(blob.GetString("code").Trim().ToLowerInvariant().Split(new [] { " ", "\t"}, StringSplitOptions.RemoveEmptyEntries));
			}

			Blob.Deallocate(ref blob);

			this.UpdateSearchResults();
		}

		private void OnTextUpdate(string args)
		{
			var blob = BlobAllocator.Blob(true);
			blob.ReadJson(args);

			this._textFilter.Clear();
			// Unlike the colour and category handlers this always replaces the tokens; blank text
			// leaves the text filter empty.
			this._textFilter.AddAll(blob.GetString("text").Trim().ToLowerInvariant().Split(new [] { " ", "\t"}, StringSplitOptions.RemoveEmptyEntries));

			Blob.Deallocate(ref blob);

			this.UpdateSearchResults(viaTextFilter: true);
		}

		private void UpdateSearchResults(bool viaTextFilter = false)
		{
			var translation = ClientContext.LanguageDatabase.GetCategoryTranslationMapper();
			// Each database below appends its matches to the same list, so results come in the
			// order items, seeds, tiles, emotes, recipes, clothing, pets.
			this._searchResults.Clear();

			GameContext.ItemDatabase.SearchByFilter(this._searchResults, this._categoryFilter, this._colorFilter, this._textFilter, translation, false, false, false, false);
			GameContext.PlantDatabase.GetSeedsByFilter(this._searchResults, Dornenor.Farming.PlantDatabase.CreateFilters(this._categoryFilter, this._colorFilter, this._textFilter), Dornenor.Farming.PlantDatabase.CreateFilters(null, null, null), translation, false, false, false, false);
			GameContext.TileDatabase.SearchByFilter(this._searchResults, this._categoryFilter, this._colorFilter, this._textFilter, translation, false, false, false, false);
			GameContext.EmoteDatabase.GetEmotesByFilter(this._searchResults, this._categoryFilter, this._colorFilter, this._textFilter, translation, false, false, false);
			GameContext.RecipeDatabase.GetRecipesByFilter(this._searchResults, this._categoryFilter, this._colorFilter, this._textFilter, translation, false, false, false, false);
			GameContext.CharacterDesignDatabase.GetClothingByFilter(this._searchResults, this._categoryFilter, this._colorFilter, this._textFilter, translation, false, false, false, false);
			GameContext.PetDatabase.SearchByFilter(this._searchResults, this._categoryFilter, this._colorFilter, this._textFilter, translation, false, false, false, false);

			// The count is taken before padding, because the padding entries are not results.
			this._searchResultCount = this._searchResults.Count;

			// Pads to a whole page: 0 results gives 20 NullItems and 45 results gives 60 entries.
			while (this._searchResults.Count == 0 || this._searchResults.Count % 20 != 0)
				this._searchResults.Add(Item.NullItem);

			AdjustPageOffset();

			// When typed text finds nothing while category or colour filters are also set, the
			// overlay is asked to clear those other filters.
			if ((this._searchResultCount == 0) && viaTextFilter && (!this._categoryFilter.Empty() || !this._colorFilter.Empty()))
			{
				var overlay = ClientContext.WebOverlayRenderer;
				overlay.Call("clearNonTextCatalogueFilters", "");
			}
		}

		private void AdjustPageOffset()
		{
			// Steps back a page at a time until the offset lands on a real result. With 0 results
			// it drops to -20, and the next line clamps it to 0.
			while (this._pageOffset >= this._searchResultCount)
				this._pageOffset -= 20;
			if (this._pageOffset < 0) this._pageOffset = 0;

			var updatePage = BlobAllocator.Blob(true);
			// Page numbers shown are 1-based: offset 40 gives page 3, and 45 results give a
			// maximum of 3 pages; the maximum is at least 1 even with no results.
			updatePage.SetLong("number", (this._pageOffset / ItemsPerPage) + 1);
			updatePage.SetLong("max", Math.Max((this._searchResultCount + ItemsPerPage - 1) / ItemsPerPage, 1));
			ClientContext.WebOverlayRenderer.Call("updateCataloguePageNo", updatePage.ToString());
			Blob.Deallocate(ref updatePage);
		}

		private void HideAll(string obj)
		{
			this.Hide(-1);
		}

		public void Show(int showTime = -1)
		{
			if (this._open)
				return;

			// Takes the scroll baseline here so that scrolling done before opening does not turn
			// pages in Update.
			this._prevScrollValue = ClientContext.InputSource.ScrollWheelValue();


			this._open = true;
			// Rebuilds results from the filters that are still stored, so reopening keeps the last
			// search.
			this.UpdateSearchResults();
			var overlay = ClientContext.WebOverlayRenderer;
			overlay.Call("setCreativeCatalogue", ClientContext.PlayerFacade.ServerCreativeMode().ToString());
			// A negative showTime is sent as an empty string.
			overlay.Call("openCatalogue",showTime >= 0 ? showTime.ToString() : "");
		}

		public void Update()
		{
			if (!this._open || !this._active)
				return;

			// Ends the grace period that PostDragSuppression reports for the last drop source.
			if (this._postDragSuppression != -1 && this._postDragSuppressionTimeout.ElapsedMilliseconds >= 200)
				this._postDragSuppression = -1;

			var sVal = ClientContext.InputSource.ScrollWheelValue();
			if (sVal != this._prevScrollValue)
			{
				// Each unit of difference moves one page, down for next and up for previous; every
				// step passes through AdjustPageOffset, so paging stops at the first and last
				// pages.
				while (sVal < this._prevScrollValue)
				{
					OnNext(null);
					this._prevScrollValue--;
				}
				while (sVal > this._prevScrollValue)
				{
					OnPrevious(null);
					this._prevScrollValue++;
				}
			}

			var overlay = ClientContext.WebOverlayRenderer;
			var creative = ClientContext.PlayerFacade.ServerCreativeMode();
			// _creative starts false, so the first Update in creative mode also sends the flag.
			if (this._creative != creative)
			{
				overlay.Call("setCreativeCatalogue", creative.ToString());
			}
			this._creative = creative;

			if (this._viewPortResizedNotification)
			{
				this._viewPortResizedNotification = false;
				overlay.Call("rebindCatalogue");
			}

			// After a stop or drop, the drag stays alive until nothing of the held stack remains,
			// then the overlay is told to release it.
			if (this._checkDragCounts && ClientContext.PlayerFacade.CurrentDraggedItemCount * this._dragMultiplier <= 0)
			{
				this._checkDragCounts = false;
				this.ReleaseDrag(overlay);
			}

			MouseHoverCheck();
		}

		private void OnShow(string arg)
		{
			this._active = true;
		}

		public void Hide(int hideTime = -1)
		{
			// Leaves _active set; OnHide clears it when the overlay reports that the panel is
			// hidden.
			if (!this._open)
				return;

			this._open = false;
			var overlay = ClientContext.WebOverlayRenderer;
			overlay.Call("closeCatalogue", hideTime >= 0 ? hideTime.ToString() : "");
		}

		private void OnHide(string arg)
		{
			// Ignores hide reports for a panel the overlay never confirmed as shown.
			if (!this._active)
				return;

			this._open = false;
			this._active = false;

			ClearSearchResults();

			var overlay = ClientContext.WebOverlayRenderer;
			this.ReleaseDrag(overlay);

			if(_searchResultCount == 0) overlay.Call("clearCatalogueFilters");

			ClientContext.UserInput.ResetDialogueLookTimer();
		}

		private void ClearSearchResults()
		{
			_searchResults.Clear();

			// Keeps one page of NullItem entries so slot lookups on page one stay in range after
			// clearing.
			while (this._searchResults.Count == 0 || this._searchResults.Count % ItemsPerPage != 0)
				this._searchResults.Add(Item.NullItem);

			this._searchResultCount = 0;
			this._displayedItem = Item.NullItem;
		}

		public void Refresh()
		{
			var wasOpen = this._open;
			// Reset clears _open, so the Show guard passes and the panel reopens with rebuilt
			// results.
			this.Reset();
			if (wasOpen)
				this.Show(-1);
		}

		public void Reset()
		{
			this._open = false;
			this._active = false;

			ClearSearchResults();
		}

		public int SlotCount()
		{
			// Slot ids run from 0 up to this count: hotbar slots first, then the catalogue slots.
			return Constants.InventoryHotbarSize + Constants.CatalogueSearchCount;
		}

		public bool IsLayoutActive()
		{
			// True only after BindSlots has stored a non-empty layout; null or empty both give
			// false.
			if (this._layout != null && this._layout.Length == 0)
			{
				return false;
			}

			if (this._layout != null) return true;

			return false;
		}

		public bool IsDragging()
		{
			return this._dragging != -1;
		}

		public bool IsHovering()
		{
			return this._hovering != -1;
		}

		public int DragSource()
		{
			return this._dragging;
		}

		public double DragCountMultiplier()
		{
			return this._dragMultiplier;
		}

		public int HoverSource()
		{
			return this._hovering;
		}

		public Vector2F GetSlotPosition(int i)
		{
			// No bounds check is made here; IsVisibleSlot tests the range against the bound
			// layout.
			return this._layout[i];
		}

		public Vector2F GetSlotSize(int i)
		{
			return this._layoutSizes[i];
		}

		public bool IsVisibleSlot(int i)
		{
			if (this._layout == null || i >= this._layout.Length)
				return false;

			// Outside server creative mode only the hotbar slots are shown.
			if (!ClientContext.PlayerFacade.ServerCreativeMode() && i >= Constants.InventoryHotbarSize)
				return false;

			return true;
		}

		public bool IsBeingDragged(int i)
		{
			// False for a right-button drag (0.5) or for a stack that has been partly dropped,
			// since the multiplier is then below 1.
			return i == this._dragging && this._dragMultiplier >= 1.0;
		}

		// Just gives a 200ms grace period between the drag
		// ending and recording its finish inside the view model
		public bool PostDragSuppression(int i)
		{
			// True only for the source slot of the most recent drop, until Update clears it.
			return i == this._postDragSuppression;
		}

		public void BindSlots(string arg)
		{
			var json = BlobAllocator.Blob(true);
			json.ReadJson(arg);

			// Pixel values are read as longs and stored as floats; the three lists are parsed
			// separately and are expected to have matching lengths.
			var layoutList = json.FetchList("layout");
			this._layout = new Vector2F[layoutList.Count];
			for (var i = 0; i < layoutList.Count; i++)
			{
				var blob = layoutList[i].Blob();
				this._layout[i] = new Vector2F(blob.GetLong("left"), blob.GetLong("top"));
			}

			var layoutOriginsList = json.FetchList("layoutOrigins");
			this._layoutOrigins = new Vector2F[layoutOriginsList.Count];
			for (var i = 0; i < layoutOriginsList.Count; i++)
			{
				var blob = layoutOriginsList[i].Blob();
				this._layoutOrigins[i] = new Vector2F(blob.GetLong("left"), blob.GetLong("top"));
			}

			var layoutSizeList = json.FetchList("layoutSizes");
			this._layoutSizes = new Vector2F[layoutSizeList.Count];
			for (var i = 0; i < layoutSizeList.Count; i++)
			{
				var blob = layoutSizeList[i].Blob();
				this._layoutSizes[i] = new Vector2F(blob.GetLong("width"), blob.GetLong("height"));
			}

			Blob.Deallocate(ref json);
		}

		public void ClearLayout()
		{
			// With the layout cleared, IsLayoutActive and IsVisibleSlot return false and
			// MouseHoverCheck returns early.
			this._layout = null;
			this._layoutOrigins = null;
			this._layoutSizes = null;
		}

		public void QuickAddItems(string arg)
		{
			// Parse inputs
			var blob = BlobAllocator.Blob(true);
			blob.ReadJson(arg);

			var index = (int) blob.GetLong("id");
			var quantity = (int) blob.GetLong("quantity", 1);
			var command = BlobAllocator.Blob(true);

			// Add logic for Selling Items from the hotbar
			if (index < Constants.InventoryHotbarSize)
			{
				command.SetString("action", "sellItem");
				command.SetLong("index", index);
				command.SetString("amountType", "single");
				ClientContext.OverlayController.AddCommand(command);
			}
			// Add logic for buying Items from the catalogue to fill empty slots in the Inventory
			else
			{
				// Maps a catalogue slot to its result: slot InventoryHotbarSize + 3 on page 2
				// (offset 20) reads result 23.
				var offset = index - Constants.InventoryHotbarSize;
				var searchListIndex = offset + _pageOffset;

				// Padding slots past the real results do nothing.
				if (searchListIndex >= this._searchResultCount)
					return;

				command.SetString("action", "buyItem");
				command.SetString("mode", "firstFreeSlot");
				command.SetLong("quantity", quantity);

				if (this._searchResults[searchListIndex] != Item.NullItem)
				{
					this._searchResults[searchListIndex].Store(command.FetchBlob("item"));
					ClientContext.OverlayController.AddCommand(command);
				}

				Blob.Deallocate(ref blob);
			}
		}

		public void ReleaseDrag(WebOverlayRenderer overlay)
		{
			this.ReleaseDrag();
			overlay.Call("releaseCurrentItem");
		}

		/// <summary>
		/// Does not clear _checkDragCounts, so a pending count check stays armed.
		/// </summary>
		public void ReleaseDrag()
		{
			this._dragging = -1;
			this._dragMultiplier = 1.0;
			this._rightClicksSinceLastDrag = 0;
		}

		public void Drag(string arg)
		{
			var json = BlobAllocator.Blob(true);
			json.ReadJson(arg);

			var operation = json.GetString("action");
			var rightMouse = json.GetString("button", "") == "right";

			if (operation == "start")
			{
				this._dragging = (int) json.GetLong("id");
				// A right-button drag starts by carrying half the stack.
				this._dragMultiplier = rightMouse ? 0.5f : 1.0f;
			}

			if (operation == "stop")
			{
				ReleaseDrag();
				this._checkDragCounts = true;
			}

			if (operation == "drop")
			{
				this._checkDragCounts = true;
				var fromId = (int) json.GetLong("id");
				var toId = (int) json.GetLong("target");

				// A left-button drop back onto its own slot does nothing; a right-button drop
				// there still goes on and drops one item.
				if (fromId == toId && !rightMouse)
				{
					Blob.Deallocate(ref json);
					this._postDragSuppression = -1;
					return;
				}

				this._postDragSuppression = fromId;
				this._postDragSuppressionTimeout.Restart();

				// Add logic for moving Items within a viewable slot inside the Hotbar and Inventory
				if (fromId < Constants.InventoryHotbarSize && toId < Constants.InventoryHotbarSize)
				{
					var blob = BlobAllocator.Blob(true);
					blob.SetString("action", "swapOrCombineItems");
					blob.SetLong("from", fromId);
					blob.SetLong("to", toId);

					// A right drop leaves one item fewer held: 10 held at 0.5 gives (5 - 1) / 10 =
					// 0.4. A left drop keeps the multiplier as it was.
					this._dragMultiplier = rightMouse
						? (Math.Ceiling(ClientContext.PlayerFacade.CurrentDraggedItemCount *
						                this._dragMultiplier) - 1) /
						  ClientContext.PlayerFacade.CurrentDraggedItemCount
						: ClientContext.PlayerFacade.CurrentDraggedItemCount * this._dragMultiplier /
						  ClientContext.PlayerFacade.CurrentDraggedItemCount;

					// With no held count the division above gives a non-finite value, so the
					// multiplier is reset to 1.
					if(ClientContext.PlayerFacade.CurrentDraggedItemCount <= 0) this._dragMultiplier = 1;

					blob.SetDouble("multiplier", this._dragMultiplier);
					if (rightMouse)
						blob.SetLong("count", ++this._rightClicksSinceLastDrag);
					ClientContext.OverlayController.AddCommand(blob);
				}
				// Add logic for buying Items from the catalogue to fill empty slots in the Inventory
				else if (fromId >= Constants.InventoryHotbarSize && toId < Constants.InventoryHotbarSize)
				{
					// Here fromId is at least InventoryHotbarSize and toId is below it, so this
					// swap always runs: fromId becomes the hotbar target and toId the catalogue
					// source.
					if (fromId > toId)
					{
						var temp = toId;
						toId = fromId;
						fromId = temp;
					}

					var offset = toId - Constants.InventoryHotbarSize;
					var searchListIndex = offset + _pageOffset;

					if (searchListIndex < this._searchResultCount)
					{
						if (this._searchResults[searchListIndex] != Item.NullItem)
						{
							var blob = BlobAllocator.Blob(true);
							blob.SetString("action", "buyItem");
							blob.SetString("mode", "drag");
							blob.SetLong("index", fromId);
							blob.SetLong("quantity", 1);
							this._searchResults[searchListIndex].Store(blob.FetchBlob("item"));

							ClientContext.OverlayController.AddCommand(blob);
						}
					}
				}
				// Add logic for selling Items from the Hotbar
				else if (fromId < Constants.InventoryHotbarSize && toId >= Constants.InventoryHotbarSize)
				{
					// Computed before the multiplier changes: 7 held at 0.5 sells ceil(3.5) = 4.
					var sellQuantity = (long) Math.Ceiling(ClientContext.PlayerFacade.CurrentDraggedItemCount * this._dragMultiplier);
					this._dragMultiplier = rightMouse
						? (Math.Ceiling(ClientContext.PlayerFacade.CurrentDraggedItemCount *
						                this._dragMultiplier) - 1) /
						  ClientContext.PlayerFacade.CurrentDraggedItemCount
						: ClientContext.PlayerFacade.CurrentDraggedItemCount * this._dragMultiplier /
						  ClientContext.PlayerFacade.CurrentDraggedItemCount;

					if(ClientContext.PlayerFacade.CurrentDraggedItemCount <= 0) this._dragMultiplier = 1;

					var blob = BlobAllocator.Blob(true);
					blob.SetString("action", "sellItem");
					blob.SetLong("index", fromId);
					blob.SetString("amountType", rightMouse ? "half" : "all");
					blob.SetLong("heldQuantity", sellQuantity);
					ClientContext.OverlayController.AddCommand(blob);
				}
				// Add logic for moving Items within the Catalogue
				else
				{
					// Moves between two catalogue slots reorder the local result list only and
					// send no command; both slots must hold real results.
					toId -= Constants.InventoryHotbarSize;
					fromId -= Constants.InventoryHotbarSize;

					var offsetTo = toId + _pageOffset;
					var offsetFrom = fromId + _pageOffset;

					if (offsetTo < this._searchResultCount && offsetFrom < this._searchResultCount)
					{
						var res = this._searchResults[offsetTo];
						this._searchResults[offsetTo] = this._searchResults[offsetFrom];
						this._searchResults[offsetFrom] = res;

					}
				}
			}

			if (operation == "discard")
			{
				// A discard sends the slot id as it was given, with no mapping into search
				// results.
				var id = json.GetLong("id");
				var blob = BlobAllocator.Blob(true);
				blob.SetString("action", "dropItem");
				blob.SetLong("index", id);
				ClientContext.OverlayController.AddCommand(blob);
			}

			Blob.Deallocate(ref json);
		}

		public void MouseHoverCheck()
		{
			if (!this.IsVisible())
				return;

			if (this._layoutSizes == null)
				return;

			var mouseState = ClientContext.InputSource.GetMouseState();
			var count = this._layoutSizes.Length;
			// The first slot whose box contains the mouse wins. Bounds are scaled by UIZoomFactor
			// and are asymmetric: with zoom 1, width 40, height 60 and both positions at (100,
			// 100), x runs 80 to 120 and y runs 60 to 115.
			for (var i = 0; i < count; i++)
			{
				if (mouseState.X >= this._layout[i].X * Constants.UIZoomFactor - this._layoutSizes[i].X * Constants.UIZoomFactor / 2f &&
				    mouseState.X <= this._layoutOrigins[i].X * Constants.UIZoomFactor + this._layoutSizes[i].X * Constants.UIZoomFactor / 2f &&
				    mouseState.Y >= this._layout[i].Y * Constants.UIZoomFactor - this._layoutSizes[i].Y * Constants.UIZoomFactor / 1.5f &&
				    mouseState.Y <= this._layoutOrigins[i].Y * Constants.UIZoomFactor + this._layoutSizes[i].Y * Constants.UIZoomFactor / 4f)
				{
					this._hovering = i;
					return;
				}
			}

			this._hovering = -1;
		}

		private void UpdateCatalogueDisplayInfo(string arg)
		{
			var blob = BlobAllocator.Blob(true);
			blob.ReadJson(arg);

			var slot = (int)blob.GetLong("slot");
			// Accepts any slot id below one page plus the hotbar, including negative ids; larger
			// ids leave the selection unchanged.
			if (slot < ItemsPerPage + Constants.InventoryHotbarSize)
				SelectedSlotIndex = slot;

			Blob.Deallocate(ref blob);
		}

		public bool DisplayingInfoOn(Item item)
		{
			// Compares against the item stored by UpdateCatalogueInfo, so callers can tell whether
			// the panel already shows it.
			return this._displayedItem.Same(item);
		}

		public void UpdateCatalogueInfo(Item item)
		{
			var overlay = ClientContext.WebOverlayRenderer;
			var langDb = ClientContext.LanguageDatabase;
			var blob = BlobAllocator.Blob(true);
			// Name and description are sent for every item, including Item.NullItem; the image is
			// added only for a real item with a non-empty DescriptionImage.
			blob.SetString("name", item.GetItemTranslation(langDb));
			blob.SetString("description", item.GetItemDescription(langDb));

			if (item != Item.NullItem)
				if (!item.Configuration.DescriptionImage.IsNullOrEmpty())
					blob.SetString("image", item.Configuration.DescriptionImage);

			overlay.Call("setCatalogueInfo", blob.ToString());

			Blob.Deallocate(ref blob);

			if (item != Item.NullItem)
			{
				// The stored item is the Clone(null) result, and DisplayingInfoOn compares later
				// items against it.
				this._displayedItem = item.Clone(null);
			}
			else
			{
				this._displayedItem = Item.NullItem;
			}
		}

		public ItemStack GetDraggedItem(EntityInventory inventory)
		{
			var index = this.DragSource();
			return this.GetItem(inventory, index);
		}

		public ItemStack GetItem(EntityInventory inventory, int index)
		{
			//Get Items in the Hotbar
			if (index < Constants.InventoryHotbarSize)
			{
				// Hotbar ids read the inventory directly; catalogue ids read the shown page and
				// always give a stack of 1, which may be a padding NullItem.
				return inventory.GetItemStack(index);
			}

			//Get Items in the Catalogue
			return new ItemStack(this._searchResults[index - Constants.InventoryHotbarSize + this._pageOffset], 1);
		}

		public void NotifyViewPortResized()
		{
			// Consumed by the next Update that runs while the panel is visible, which sends
			// rebindCatalogue once.
			this._viewPortResizedNotification = true;
		}
	}
}
