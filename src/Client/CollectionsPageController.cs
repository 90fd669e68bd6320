/*
 * Drives the collections page in the web overlay. It builds a paged list of collectable items for
 * the selected grouping, tracks which slot is hovered or clicked, and sends that slot's name and
 * description back to the overlay. Game code calls Show and Hide, and the overlay confirms through
 * the callbacks registered in Bind, so the page is visible only when both _open and _active are
 * set. Results are rebuilt whenever the grouping changes, padded with Item.NullItem to whole
 * pages, and sorted lazily once an avatar is supplied. Slot indices from the overlay and from
 * hover detection are page-relative and are added to _pageOffset before indexing the list.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Farming;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Client
{
	public class CollectionsPageController
	{
		/// <summary>
		/// _open records the request made from game code; _active is set only when the overlay
		/// reports the page shown, and cleared when it reports it hidden.
		/// </summary>
		private bool _open;
		private bool _active;
		private bool _sorted;
		/// <summary>
		/// Parallel arrays filled by BindSlots; MouseHoverCheck indexes all three with one index,
		/// so _layout and _layoutOrigins must be at least as long as _layoutSizes.
		/// </summary>
		private Vector2F[] _layout;
		private Vector2F[] _layoutOrigins;
		private Vector2F[] _layoutSizes;
		/// <summary>
		/// After UpdateSearchResults the result list length is a non-zero multiple of this page
		/// size.
		/// </summary>
		private const int ItemsPerPage = 16;
		private const string _defaultCollectionTab = "fish";
		/// <summary>
		/// Scratch list the databases fill before the grouping filter copies matches into
		/// _searchResults; it is cleared after each use.
		/// </summary>
		private readonly List<Item> _searchResultsSpare;
		private readonly List<Item> _searchResults;
		/// <summary>
		/// Index of the first entry on the current page; it starts at 0 and only moves in steps of
		/// ItemsPerPage, and AdjustPageOffset keeps it in range.
		/// </summary>
		private int _pageOffset;
		/// <summary>
		/// Set by NotifyViewPortResized and consumed by the next visible Update.
		/// </summary>
		private bool _viewPortResizedNotification;
		private int _prevScrollValue;
		private bool _slotIndexChanged;
		/// <summary>
		/// _slotIndex is the clicked slot reported by the overlay, _hovering is the slot under the
		/// mouse, and _prevHovering is the hovered slot whose text was last sent; -1 means none.
		/// </summary>
		private int _prevHovering = -1;
		private int _hovering = -1;
		private int _slotIndex = -1;
		private string _collectionTab = _defaultCollectionTab;
		private readonly HashSet<string> _emptyFilters = new HashSet<string>();

		public CollectionsPageController()
		{
			Bind();
			_searchResultsSpare = new List<Item>();
			_searchResults = new List<Item>();
		}

		public bool IsOpen()
		{
			return _open;
		}

		/// <summary>
		/// Either flag is enough, so input stays captured between a Show or Hide request and the
		/// overlay's confirmation.
		/// </summary>
		public bool CaptureInput()
		{
			return _open || _active;
		}

		public bool PauseGame()
		{
			return _open || _active;
		}

		public bool IsVisible()
		{
			return _open && _active;
		}

		/// <summary>
		/// Runs from the constructor, so ClientContext.WebOverlayRenderer must exist before this
		/// controller is created.
		/// </summary>
		private void Bind()
		{
			WebOverlayRenderer webOverlayRenderer = ClientContext.WebOverlayRenderer;
			webOverlayRenderer.Bind("onShowCollections", OnShow);
			webOverlayRenderer.Bind("onHideCollections", OnHide);
			webOverlayRenderer.Bind("hideAll_Collections", HideAll);
			webOverlayRenderer.Bind("bindCollectionsSlots", BindSlots);
			webOverlayRenderer.Bind("collectionsPrevious", OnPrevious);
			webOverlayRenderer.Bind("collectionsNext", OnNext);
			webOverlayRenderer.Bind("updateCollectionsGrouping", OnGroupingUpdate);
			webOverlayRenderer.Bind("updateCollectionsInfo", UpdateCollectionsInfo);
			webOverlayRenderer.Bind("buildCollections", BuildCollections);
			webOverlayRenderer.Bind("resetCollectionsOffset", ResetOffset);
		}

		private void ResetOffset(string args)
		{
			_pageOffset = 0;
			AdjustPageOffset();
		}

		/// <summary>
		/// If this passes the end, AdjustPageOffset steps back, so Next on the last page stays
		/// there.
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
		/// Only the action "set" changes the tab, taken from "code", but the results are rebuilt
		/// for any action.
		/// </summary>
		private void OnGroupingUpdate(string args)
		{
			Blob blob = BlobAllocator.Blob(true);
			blob.ReadJson(args);
			string @string = blob.GetString("action", "");
			if (@string == "set")
			{
				_collectionTab = blob.GetString("code");
			}
			Blob.Deallocate(ref blob);
			UpdateSearchResults();
		}

		/// <summary>
		/// Gathers items, plant seeds and tiles, keeps those whose CollectableComponent grouping
		/// equals _collectionTab, then pads with Item.NullItem: 20 matches become 32 entries, and 0
		/// matches become 16 padding entries, so a page always exists.
		/// </summary>
		private void UpdateSearchResults()
		{
			_searchResults.Clear();
			GameContext.ItemDatabase.SearchByFilter(_searchResultsSpare, _emptyFilters, _emptyFilters, _emptyFilters, null, true, false, false, false);
			GameContext.PlantDatabase.GetSeedsByFilter(_searchResultsSpare, PlantDatabase.CreateFilters(null, null, null), PlantDatabase.CreateFilters(null, null, null), null, true, false, false, false);
			GameContext.TileDatabase.SearchByFilter(_searchResultsSpare, _emptyFilters, _emptyFilters, _emptyFilters, null, true, false, false, false);
			foreach (Item item in _searchResultsSpare)
			{
				if (item.GetComponents().Contains<CollectableComponent>() && _collectionTab.Equals(item.GetComponents().Get<CollectableComponent>().Grouping()))
				{
					_searchResults.Add(item);
				}
			}
			_searchResultsSpare.Clear();
			while (_searchResults.Count == 0 || _searchResults.Count%ItemsPerPage != 0) _searchResults.Add(Item.NullItem); 
			// The list may have shrunk, so the offset is pulled back into range, and the new list
			// counts as unsorted.
			AdjustPageOffset();
			_sorted = false;
		}

		/// <summary>
		/// Sorts once per rebuild. Padding goes last, collected items precede uncollected ones, and
		/// within each group higher Priority comes first because b is compared to a. List.Sort is
		/// unstable, so equal entries may swap.
		/// </summary>
		public void SortBasedOnCollectedBy(Entity avatar)
		{
			if (_sorted) return;
			_searchResults.Sort((
				a, b) =>
			{
				if (a == Item.NullItem && b == Item.NullItem) return 0; else
				if (a == Item.NullItem) return 1; else
				if (b == Item.NullItem) return -1; else
					return
							avatar.Collections.ItemCollected(a) == avatar.Collections.ItemCollected(b)
								? b.GetComponents().GetOrDefault<CollectableComponent>().Priority().CompareTo(
									a.GetComponents().GetOrDefault<CollectableComponent>().Priority())
								: avatar.Collections.ItemCollected(a) ? -1 : 1;
			});
			_sorted = true;
		}

		/// <summary>
		/// With 32 entries, an offset of 48 steps to 32 and then to 16, while an offset of -16
		/// skips the loop and is floored to 0.
		/// </summary>
		private void AdjustPageOffset()
		{
			while (!(_pageOffset < _searchResults.Count)) _pageOffset -= ItemsPerPage;
			if (_pageOffset < 0) _pageOffset = 0;
		}

		private void HideAll(string obj)
		{
			Hide();
		}

		/// <summary>
		/// The current wheel value becomes the baseline so earlier scrolling does not page on the
		/// first Update; _active is set later by the overlay's onShowCollections.
		/// </summary>
		public void Show()
		{
			if (_open) return;
			_prevScrollValue = ClientContext.InputSource.ScrollWheelValue();
			_open = true;
			UpdateSearchResults();
			ClientContext.WebOverlayRenderer.Call("openCollections");
		}

		public void Update()
		{
			if (!_open || !_active) return;
			int scroll = ClientContext.InputSource.ScrollWheelValue();
			// Each unit the wheel value fell moves one page forward and each unit it rose moves
			// one page back, until the baseline matches; every step is clamped.
			if (scroll != _prevScrollValue)
			{
				while (scroll < _prevScrollValue)
				{
					OnNext(null);
					_prevScrollValue--;
				}
				while (scroll > _prevScrollValue)
				{
					OnPrevious(null);
					_prevScrollValue++;
				}
			}
			// The flag is cleared before asking the overlay to rebind its slots, so the rebind
			// happens once per resize notification.
			if (_viewPortResizedNotification)
			{
				_viewPortResizedNotification = false;
				ClientContext.WebOverlayRenderer.Call("rebindCollections");
			}
			MouseHoverCheck();
		}

		/// <summary>
		/// A new click wins; otherwise a change of hovered slot is sent, and when hovering ends the
		/// selected slot's text is restored once.
		/// </summary>
		public void UpdateDisplayInfo(Entity avatar)
		{
			if (_slotIndexChanged)
			{
				_slotIndexChanged = false;
				UpdateCollectionsInfoWithSlot(_slotIndex, avatar);
			}
			else if (IsHovering())
			{
				if (_hovering != _prevHovering)
				{
					UpdateCollectionsInfoWithSlot(_hovering, avatar);
					_prevHovering = _hovering;
				}
			}
			else if (_prevHovering != -1)
			{
				_prevHovering = -1;
				UpdateCollectionsInfoWithSlot(_slotIndex, avatar);
			}
		}

		private void OnShow(string arg)
		{
			_active = true;
		}

		/// <summary>
		/// Only asks the overlay to close; _active stays set, so input stays captured until OnHide
		/// runs.
		/// </summary>
		public void Hide()
		{
			if (!_open) return;
			_open = false;
			ClientContext.WebOverlayRenderer.Call("closeCollections");
		}

		/// <summary>
		/// Clears the hover so no stale slot is reported after closing.
		/// </summary>
		private void OnHide(string arg)
		{
			if (!_active) return;
			_open = false;
			_active = false;
			_hovering = -1;
		}

		/// <summary>
		/// Reset clears _open so Show's guard does not skip it; the default tab is restored before
		/// Show rebuilds the results.
		/// </summary>
		public void Refresh()
		{
			bool open = _open;
			Reset();
			_collectionTab = _defaultCollectionTab;
			if (open)
				Show();
		}

		public void Reset()
		{
			_open = false;
			_active = false;
		}

		public bool IsLayoutActive()
		{
			return _layout != null && _layout.Length != 0;
		}

		/// <summary>
		/// Stores the page-relative "slot" and leaves sending the text to the next
		/// UpdateDisplayInfo.
		/// </summary>
		private void UpdateCollectionsInfo(string arg)
		{
			Blob blob = BlobAllocator.Blob(true);
			blob.ReadJson(arg);
			_slotIndex = (int)blob.GetLong("slot");
			Blob.Deallocate(ref blob);
			_slotIndexChanged = true;
		}

		/// <summary>
		/// A negative slot sends nothing. A padding entry falls back to the selected slot's item,
		/// or to empty text if nothing is selected or that slot is padding too. A secret item the
		/// avatar has not collected shows the "unknown" translation with no description.
		/// </summary>
		private void UpdateCollectionsInfoWithSlot(int slot, Entity avatar)
		{
			if (slot < 0) return;
			Item item = _searchResults[slot + _pageOffset];
			string name;
			string description;
			if (item == Item.NullItem)
			{
				if (_slotIndex >= 0)
				{
					if (!(_searchResults[_slotIndex + _pageOffset] == Item.NullItem))
						{
					if (_searchResults[_slotIndex + _pageOffset].GetComponents().GetOrDefault<CollectableComponent>()
						.Secret() && !avatar.Collections.ItemCollected(_searchResults[_slotIndex + _pageOffset]))
					{
						name = ClientContext.LanguageDatabase.GetTranslationString("dornenor.collections.unknown");
						description = "";
					}
					else
					{
						Item selectedItem = _searchResults[_slotIndex + _pageOffset];
						name = selectedItem.GetItemTranslation(ClientContext.LanguageDatabase);
						description = selectedItem.GetItemDescription(ClientContext.LanguageDatabase);
					}
						}
						else
						{
					name = "";
					description = "";
						}
				}
				else
				{
					name = "";
					description = "";
				}
			}
			else if (item.GetComponents().GetOrDefault<CollectableComponent>().Secret() && !avatar.Collections.ItemCollected(item))
			{
				name = ClientContext.LanguageDatabase.GetTranslationString("dornenor.collections.unknown");
				description = "";
			}
			else
			{
				name = item.GetItemTranslation(ClientContext.LanguageDatabase);
				description = item.GetItemDescription(ClientContext.LanguageDatabase);
			}
			Blob blob = BlobAllocator.Blob(true);
			blob.SetString("name", name);
			blob.SetString("description", description);
			ClientContext.WebOverlayRenderer.Call("setCollectionsInfo", blob.ToString());
			Blob.Deallocate(ref blob);
		}

		public bool IsHovering()
		{
			return _hovering != -1;
		}

		public int HoverSource()
		{
			return _hovering;
		}

		/// <summary>
		/// The incoming args are not read. Codes and images are keyed by list index as a string, so
		/// two collections give "0" and "1" with a count of 2. The first collection then becomes
		/// the tab.
		/// </summary>
		private void BuildCollections(string args)
		{
			WebOverlayRenderer webOverlayRenderer = ClientContext.WebOverlayRenderer;
			Blob blob = BlobAllocator.Blob(true);
			Blob codesBlob = blob.FetchBlob("collections");
			Blob imagesBlob = blob.FetchBlob("collectionImages");
			List<CollectionDefinition> collections = new List<CollectionDefinition>();
			GameContext.CollectionDatabase.GetCollections(collections);
			foreach (CollectionDefinition collection in collections)
			{
				string id = IntegerStrings.ToString(collections.IndexOf(collection));
				codesBlob.SetString(id, collection.Code);
				imagesBlob.SetString(id, collection.UiImage);
			}
			codesBlob.SetLong("count", collections.Count);
			webOverlayRenderer.Call("buildCollections", blob.ToString());
			if (collections.Count > 0)
			{
				_collectionTab = collections.First().Code;
				UpdateSearchResults();
			}
			Blob.Deallocate(ref blob);
		}

		/// <summary>
		/// _layout is null after ClearLayout, so IsVisibleSlot should be checked first.
		/// </summary>
		public Vector2F GetSlotPosition(int i)
		{
			return _layout[i];
		}

		public bool IsVisibleSlot(int i)
		{
			if (_layout == null || i >= _layout.Length) return false; else
				return true;
		}

		public int SlotCount()
		{
			return Constants.CollectionsSearchCount;
		}

		/// <summary>
		/// Each call replaces all three arrays: positions and origins come from left/top, and sizes
		/// from width/height.
		/// </summary>
		public void BindSlots(string arg)
		{
			Blob blob = BlobAllocator.Blob(true);
			blob.ReadJson(arg);
			List<BlobEntry> layoutEntries = blob.FetchList("collectionsLayout");
			_layout = new Vector2F[layoutEntries.Count];
			for (int index = 0; index < layoutEntries.Count; index++)
			{
				Blob entryBlob = layoutEntries[index].Blob();
				_layout[index] = new Vector2F(entryBlob.GetLong("left"), entryBlob.GetLong("top"));
			}
			List<BlobEntry> originEntries = blob.FetchList("collectionsLayoutOrigins");
			_layoutOrigins = new Vector2F[originEntries.Count];
			for (int index = 0; index < originEntries.Count; index++)
			{
				Blob entryBlob = originEntries[index].Blob();
				_layoutOrigins[index] = new Vector2F(entryBlob.GetLong("left"), entryBlob.GetLong("top"));
			}
			List<BlobEntry> sizeEntries = blob.FetchList("collectionsLayoutSizes");
			_layoutSizes = new Vector2F[sizeEntries.Count];
			for (int index = 0; index < sizeEntries.Count; index++)
			{
				Blob entryBlob = sizeEntries[index].Blob();
				_layoutSizes[index] = new Vector2F(entryBlob.GetLong("width"), entryBlob.GetLong("height"));
			}
			Blob.Deallocate(ref blob);
		}

		/// <summary>
		/// Afterwards IsLayoutActive and IsVisibleSlot return false, and MouseHoverCheck no longer
		/// updates _hovering.
		/// </summary>
		public void ClearLayout()
		{
			_layout = null;
			_layoutOrigins = null;
			_layoutSizes = null;
		}

		/// <summary>
		/// Boxes are in screen pixels, which are overlay units times UIZoomFactor. With zoom 2,
		/// position and origin (100, 50) and size (40, 30), X spans 160..240 and Y spans 60..115.
		/// The first hit wins and no hit sets -1; while hidden, _hovering keeps its value.
		/// </summary>
		public void MouseHoverCheck()
		{
			if (IsVisible() && _layoutSizes != null)
			{
				MouseState state = ClientContext.InputSource.GetMouseState();
				for (int i = 0; i < _layoutSizes.Length; i++)
				{
					if (state.X >= _layout[i].X * Constants.UIZoomFactor - _layoutSizes[i].X * Constants.UIZoomFactor / 2 &&
					    state.X <= _layoutOrigins[i].X * Constants.UIZoomFactor + _layoutSizes[i].X * Constants.UIZoomFactor / 2 &&
					    state.Y >= _layout[i].Y * Constants.UIZoomFactor - _layoutSizes[i].Y * Constants.UIZoomFactor / 1.5f &&
					    state.Y <= _layoutOrigins[i].Y * Constants.UIZoomFactor + _layoutSizes[i].Y * Constants.UIZoomFactor / 4)
					{
						_hovering = i;
						return;
					}
				}
				_hovering = -1;
			}
		}

		/// <summary>
		/// index is page-relative, like the overlay's slot indices.
		/// </summary>
		public Item GetItem(int index)
		{
			return _searchResults[index + _pageOffset];
		}

		public void NotifyViewPortResized()
		{
			_viewPortResizedNotification = true;
		}
	}
}
