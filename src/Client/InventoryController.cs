/*
 * Keeps the inventory overlay in step with game state. It registers handlers for overlay events,
 * forwards open and close requests, and turns drag, drop, discard and row-swap events into
 * commands. Two flags track visibility: _open follows the Show and Hide requests made here, and
 * _active follows the overlay's own show and hide callbacks. Because of this, input and pause stay
 * captured through the transitions. Slot positions and sizes arrive from the overlay as JSON
 * through BindSlots and feed the per-frame hover test in Update. Each command takes an id from the
 * player's inventory latency resolver and goes both to that resolver and to the overlay
 * controller.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Translation;

namespace Dornenor.Client {
	
    public class InventoryController {
        /// <summary>
        /// Slot index of the item being dragged, or -1 when no drag is in progress; _hovering uses
        /// the same -1 convention.
        /// </summary>
        private int _dragging = -1;
        private int _hovering = -1;
        private bool _open;
        private bool _active;
        private int _currencyDisplay = -1;
        public int SelectedSlotIndex { get; private set; }
        private Item _displayedItem = Item.NullItem;
        /// <summary>
        /// Set by stop and drop events so that Update checks whether the carried count has run out,
        /// and releases the drag when it has.
        /// </summary>
        private bool _checkDragCounts;
        /// <summary>
        /// Counts right-click drops since the drag was last released; each right-click drop sends
        /// it as its count.
        /// </summary>
        private int _rightClicksSinceLastDrag;
        private Vector2F[] _layout;
        private Vector2F[] _layoutOrigins;
        private Vector2F[] _layoutSizes;
        /// <summary>
        /// Fraction of the dragged stack being carried: 1 for a full stack, 0.5 at the start of a
        /// right-click drag, and one item less after each right-click drop.
        /// </summary>
        private double _dragMultiplier;
        /// <summary>
        /// Set by NotifyViewPortResized. Only the next Update that runs while the inventory is
        /// visible clears it, and that Update asks the overlay to rebind the slots.
        /// </summary>
        private bool _viewPortResizedNotification;
        /// <summary>
        /// Last creative-mode value seen, so Update resends the catalogue flag only when the mode
        /// changes.
        /// </summary>
        private bool _creative;

        public InventoryController() {
            Bind();
            SelectedSlotIndex = -1;
        }

        public bool IsOpen() {
            return _open;
        }

        /// <summary>
        /// True from the Show request until the overlay confirms hiding, so input stays captured
        /// while the inventory opens and closes.
        /// </summary>
        public bool CaptureInput() {
            return _open || _active;
        }

        public bool PauseGame() {
            return _open || _active;
        }

        /// <summary>
        /// True only once Show was requested and the overlay has confirmed it through
        /// onShowInventory.
        /// </summary>
        public bool IsVisible() {
            return _open && _active;
        }

        private void Bind() {
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Bind("onShowInventory", OnShow);
            overlay.Bind("onHideInventory", OnHide);
            overlay.Bind("hideAll_Inventory", HideAll);
            overlay.Bind("invBindSlots", BindSlots);
            overlay.Bind("invDrag", Drag);
            overlay.Bind("updateInventoryInfo", UpdateInventoryDisplayInfo);
            overlay.Bind("hotswapInventoryRows", HotswapRows);
        }

        private void HideAll(string obj) {
            Hide();
        }

        /// <summary>
        /// Does nothing if already open. A negative showTime sends an empty argument instead of a
        /// number.
        /// </summary>
        public void Show(int showTime = -1) {
            if (_open) {
                return;
            }
            _open = true;
            var overlay = ClientContext.WebOverlayRenderer;
            
            overlay.Call("setCreativeCatalogue", ClientContext.PlayerFacade.ServerCreativeMode().ToString());

            overlay.Call("openInventory", showTime >= 0 ? IntegerStrings.ToString(showTime):"");
        }

        public void Update() {
            // Runs only while the inventory is both requested open and confirmed by the overlay.
            if (!_open || !_active) return;
            
            var overlay = ClientContext.WebOverlayRenderer;

            bool creative = ClientContext.PlayerFacade.ServerCreativeMode();
            if (_creative != creative) {
                overlay.Call("setCreativeCatalogue", creative.ToString());
            }
            _creative = creative;

            if (this._viewPortResizedNotification) {
                this._viewPortResizedNotification = false;
                overlay.Call("rebindInventory");
            }

            // After a stop or drop, the drag ends once the carried amount is zero or less. For
            // example, a count of 10 with multiplier 0 gives 0, which releases the drag and
            // notifies the overlay.
            if (_checkDragCounts && ClientContext.PlayerFacade.CurrentDraggedItemCount * _dragMultiplier <= 0) {
                _checkDragCounts = false;
                this.ReleaseDrag(overlay);
            }
            
            this.MouseHoverCheck();
        }

        private void OnShow(string arg) {
            _active = true;
        }

        public void Hide(int hideTime = -1) {
            if (!_open) {
                return;
            }
            _open = false;
            var overlay = ClientContext.WebOverlayRenderer;

            overlay.Call("closeInventory", hideTime >= 0 ? IntegerStrings.ToString(hideTime):"");
        }

        /// <summary>
        /// Ignores the callback if the overlay never confirmed showing. Any drag in progress is
        /// released, and the overlay is told to drop the item it holds.
        /// </summary>
        private void OnHide(string arg) {
            if (!_active) return;
            _open = false;
            _active = false;
            var overlay = ClientContext.WebOverlayRenderer;
            this.ReleaseDrag(overlay);
            ClientContext.UserInput.ResetDialogueLookTimer();
        }

        private void RefreshDisplay() {
            ClientContext.WebOverlayRenderer.Call("displayInventoryPetals", IntegerStrings.ToString(_currencyDisplay));
        }

        /// <summary>
        /// Reset must run first because it clears _open; otherwise Show would return early and
        /// never resend openInventory.
        /// </summary>
        public void Refresh() {
            var open = _open;
            Reset();
            RefreshDisplay();
            if (open) Show();
        }

        /// <summary>
        /// Clears only the visibility flags; drag, layout and currency state are kept.
        /// </summary>
        public void Reset() {
            _open = false;
            _active = false;
        }

        public int SlotCount() {
            return Constants.InventorySize;
        }

        public bool IsLayoutActive() {
            return _layout != null && _layout.Length != 0;
        }

        public bool IsDragging() {
            return _dragging != -1;
        }

        public bool IsHovering() {
            return _hovering != -1;
        }

        public int DragSource() {
            return _dragging;
        }

        public double DragCountMultiplier() {
            return _dragMultiplier;
        }

        public int HoverSource() {
            return _hovering;
        }

        public Vector2F GetSlotPosition(int i) {
            return _layout[i];
        }

        public Vector2F GetSlotSize(int i) {
            return _layoutSizes[i];
        }

        public bool IsVisibleSlot(int i) {
            return _layout != null && i < _layout.Length;
        }

        /// <summary>
        /// True for the dragged slot only while a full stack is carried; a partial right-click drag
        /// leaves the slot not counted as dragged.
        /// </summary>
        public bool IsBeingDragged(int i) {
            return i == _dragging && _dragMultiplier>=1;
        }

        /// <summary>
        /// Parses the overlay's JSON into three arrays: positions from layout (left, top), second
        /// anchor points from layoutOrigins, and sizes from layoutSizes (width, height).
        /// MouseHoverCheck indexes all three with the same index up to the size count, so the lists
        /// are expected to be of equal length.
        /// </summary>
        public void BindSlots(string arg) {
            var bz = BlobAllocator.Blob(true);
            bz.ReadJson(arg);
            
            var list = bz.FetchList("layout");
            _layout = new Vector2F[list.Count];
            for (var i = 0; i < list.Count; i++) {
                var item = list[i].Blob();
                _layout[i] = new Vector2F(
                    item.GetLong("left"),
                    item.GetLong("top")
                );
            }

            var originList = bz.FetchList("layoutOrigins");
            _layoutOrigins = new Vector2F[originList.Count];
            for (var i = 0; i < originList.Count; i++) {
                var item = originList[i].Blob();
                _layoutOrigins[i] = new Vector2F(
                    item.GetLong("left"),
                    item.GetLong("top")
                );
            }

            var sizeList = bz.FetchList("layoutSizes");
            _layoutSizes = new Vector2F[sizeList.Count];
            for (int i = 0; i < sizeList.Count; i++) {
                var size = sizeList[i].Blob();
                this._layoutSizes[i] = new Vector2F(size.GetLong("width"), size.GetLong("height"));
            }
            Blob.Deallocate(ref bz);
        }

        public void ClearLayout() {
            _layout = null;
            _layoutOrigins = null;
            _layoutSizes = null;
        }

        public void ReleaseDrag(WebOverlayRenderer overlay) {
            this.ReleaseDrag();
            overlay.Call("releaseCurrentInvItem");
        }

        public void ReleaseDrag() {
            _dragging = -1;
            _dragMultiplier = 1;
            _rightClicksSinceLastDrag = 0;
        }

        public void Drag(string arg) {
            var bz = BlobAllocator.Blob(true);
            bz.ReadJson(arg);
            var actionString = bz.GetString("action");
            var isRightClick = bz.GetString("button", "") == "right";

            if (actionString == "start") {
                _dragging = (int)bz.GetLong("id");
                // A right-click drag starts by carrying half the stack.
                _dragMultiplier = isRightClick ? 0.5f : 1;
            }
            if (actionString == "stop") {
                ReleaseDrag();
                _checkDragCounts = true;
            }
            var resolver = ClientContext.PlayerFacade.InventoryLatencyResolver;
            if (actionString == "drop") {
                _checkDragCounts = true;
                var start = bz.GetLong("id");
                var end = bz.GetLong("target");

                // Dropping a left-click drag back onto its own slot sends nothing; the input blob
                // is still freed before returning.
                if (start == end && !isRightClick) {
                    Blob.Deallocate(ref bz);
                    return;
                }

                var command = BlobAllocator.Blob(true);
                command.SetString("action", "swapOrCombineItems");
                command.SetLong("from", start);
                command.SetLong("to", end);
                command.SetLong("commandId", resolver.GetNextCommandId());

                // On a right click, one item fewer is carried, expressed as a fraction of the
                // stack. For example, count 10 and multiplier 0.5 give (ceil(5) - 1) / 10 = 0.4.
                // On a left click, count · multiplier / count leaves the multiplier unchanged for
                // a positive count.
                _dragMultiplier = isRightClick ? (Math.Ceiling(ClientContext.PlayerFacade.CurrentDraggedItemCount * _dragMultiplier) - 1) / ClientContext.PlayerFacade.CurrentDraggedItemCount : ClientContext.PlayerFacade.CurrentDraggedItemCount * _dragMultiplier / ClientContext.PlayerFacade.CurrentDraggedItemCount;

                // With a count of zero or less, the division above gives no usable fraction, so
                // the multiplier falls back to 1.
                if (ClientContext.PlayerFacade.CurrentDraggedItemCount <= 0) _dragMultiplier = 1;

                command.SetDouble("multiplier", _dragMultiplier);

                // Right-click drops also send how many right-click drops have happened since the
                // last release: 1, 2, 3 and so on.
                if (isRightClick) command.SetLong("count", ++_rightClicksSinceLastDrag);

                // The resolver gets command.Clone() and the overlay controller gets the blob
                // itself.
                resolver.AddCommand(command.Clone());
                ClientContext.OverlayController.AddCommand(command);
            }

            // Asks for the item at the given slot to be dropped; drag state is not touched.
            if (actionString == "discard") {
                var index = bz.GetLong("id");

                var command = BlobAllocator.Blob(true);
                command.SetString("action", "dropItem");
                command.SetLong("index", index);
                command.SetLong("commandId", resolver.GetNextCommandId());
                
                resolver.AddCommand(command.Clone());
                ClientContext.OverlayController.AddCommand(command);
            }

            Blob.Deallocate(ref bz);
        }

        /// <summary>
        /// Recomputes only while visible with a layout bound; otherwise _hovering keeps its last
        /// value. The first slot whose box contains the mouse wins, and the box edges are scaled by
        /// UIZoomFactor. Horizontally a box runs from layout X minus half the width to origin X
        /// plus half the width. Vertically it runs from layout Y minus size/1.5 to origin Y plus
        /// size/4. For example, X 100 and width 40 span 80 to 120 before scaling.
        /// </summary>
        public void MouseHoverCheck() {
            if (this.IsVisible() && this._layoutSizes != null) {
                var mouseState = ClientContext.InputSource.GetMouseState();
                var max = this._layoutSizes.Length;
                for (var i = 0; i < max; i++) {
                    if (mouseState.X >= this._layout[i].X * Constants.UIZoomFactor - (this._layoutSizes[i].X * Constants.UIZoomFactor / 2) &&
                        mouseState.X <= this._layoutOrigins[i].X * Constants.UIZoomFactor + (this._layoutSizes[i].X * Constants.UIZoomFactor / 2) &&
                        mouseState.Y >= this._layout[i].Y * Constants.UIZoomFactor - (this._layoutSizes[i].Y * Constants.UIZoomFactor / 1.5f) &&
                        mouseState.Y <= this._layoutOrigins[i].Y * Constants.UIZoomFactor + (this._layoutSizes[i].Y * Constants.UIZoomFactor / 4)) {
                        _hovering = i;
                        return;
                    }
                }
                _hovering = -1;
            }
        }

        private void UpdateInventoryDisplayInfo(string arg) {
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);
            var rootSlot = (int)blob.GetLong("slot");
            SelectedSlotIndex = rootSlot;
            Blob.Deallocate(ref blob);
        }

        public bool DisplayingInfoOn(Item item) {
            return _displayedItem.Same(item);
        }

        /// <summary>
        /// Sends the indices of the true entries as JSON. For example, [false, true, true] becomes
        /// {"questItems": [1,2]}, and an input with no true entries gives an empty array.
        /// </summary>
        public void UpdateQuestSlots(bool[] questItems) {
            var builder = new System.Text.StringBuilder("{\"questItems\": [");

            var first = true;

            for (var i = 0; i < questItems.Length; i++) {
                if (!questItems[i]) continue;
                builder.Append(i);
                builder.Append(',');
                first = false;
            }

            // Strips the trailing comma, but only when at least one index was written.
            if (!first) builder.Remove(builder.Length - 1, 1);

            builder.Append("]}");

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("updateQuestItems", builder.ToString());
        }

        /// <summary>
        /// Sends the translated name and description, plus an image only for a real item with a
        /// non-empty DescriptionImage. A clone of the item is kept for DisplayingInfoOn, while
        /// NullItem is stored as is.
        /// </summary>
        public void UpdateInventoryInfo(Item item) {
            var overlay = ClientContext.WebOverlayRenderer;
            var languageDatabase = ClientContext.LanguageDatabase;
            var blob = BlobAllocator.Blob(true);
            blob.SetString("name", item.GetItemTranslation(languageDatabase));
            blob.SetString("description", item.GetItemDescription(languageDatabase));
            if (!ReferenceEquals(item, Item.NullItem) && !item.Configuration.DescriptionImage.IsNullOrEmpty()) blob.SetString("image", item.Configuration.DescriptionImage);

            overlay.Call("setInventoryInfo", blob.ToString());
            Blob.Deallocate(ref blob);
            
            if (!ReferenceEquals(item, Item.NullItem)) {
                _displayedItem = item.Clone(null);
            } else {
                _displayedItem = Item.NullItem;
            }
        }

        /// <summary>
        /// Passes DragSource unchanged, so the index is -1 when no drag is active.
        /// </summary>
        public ItemStack GetDraggedItem(IEntityInventoryItems inventory) {
            var slot = DragSource();
            return GetItem(inventory, slot);
        }

        public ItemStack GetItem(IEntityInventoryItems inventory, int index) {
            return inventory.GetItemStack(index);
        }

        public void NotifyViewPortResized() {
            _viewPortResizedNotification = true;
        }

        /// <summary>
        /// Skips unchanged values. The field starts at -1, so the first value other than -1 is
        /// always sent.
        /// </summary>
        public void UpdatePlayerCurrencyDisplay(int value) {
            if (value == _currencyDisplay) return;
            _currencyDisplay = value;
            RefreshDisplay();
        }

        /// <summary>
        /// Turns the overlay's row id into a hotSwapRow command and sends it like the other
        /// inventory commands. Only the parsed input blob is freed here.
        /// </summary>
        public void HotswapRows(string args) {
            var latencyResolver = ClientContext.PlayerFacade.InventoryLatencyResolver;
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(args);
            var id = blob.GetLong("id");
            
            var command = BlobAllocator.Blob(true);
            command.SetString("action", "hotSwapRow");
            command.SetLong("row", id);
            command.SetLong("commandId", latencyResolver.GetNextCommandId());
            
            latencyResolver.AddCommand(command.Clone());
            ClientContext.OverlayController.AddCommand(command);
            Blob.Deallocate(ref blob);
        }
    }
}
