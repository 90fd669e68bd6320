/*
 * Connects a web overlay's wardrobe screen to the game client. Overlay callbacks registered in the
 * constructor set the open state, slot layout, drag state, selected slot and character rotation,
 * and Update is polled to reconcile that state with mouse input and player data. Drag events from
 * the overlay become command blobs (swapOrCombineItems, changeClothing, dropItem) queued on the
 * overlay controller. Slot indexes below InventoryHotbarSize are hotbar slots, and higher indexes
 * are clothing slots offset by that size. The screen counts as visible only when the game side has
 * opened it (_open) and the overlay has confirmed it (_active).
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Dornenor.Player;
using Plukit.Base;
using Microsoft.Xna.Framework.Input;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Translation;

namespace Dornenor.Client {
    public class WardrobeController {
        /// <summary>
        /// Set by Show and cleared by Hide, OnHide and Reset; this is the game-side request to open
        /// the screen.
        /// </summary>
        private bool _open;
        /// <summary>
        /// Set only when the overlay reports onShowWardrobe, and cleared by OnHide and Reset.
        /// </summary>
        private bool _active;

        public bool LoadingDesign { get; private set; }
        /// <summary>
        /// Set by stop and drop drag events; Update then releases the drag once the dragged count
        /// times _dragMultiplier falls to zero or below.
        /// </summary>
        private bool _checkDragCounts;
        /// <summary>
        /// Sent as "count" with each right-button drop and reset to 0 by ReleaseDrag.
        /// </summary>
        private int _rightClicksSinceLastDrag;

        private Vector2F _characterPosition;
        /// <summary>
        /// Per-slot parallel arrays filled by BindSlots. MouseHoverCheck loops over
        /// _layoutSizes.Length and indexes the other two arrays, so they need at least that many
        /// entries.
        /// </summary>
        private Vector2F[] _layout;
        private Vector2F[] _layoutOrigins;
        private Vector2F[] _layoutSizes;
        /// <summary>
        /// Both fields hold a slot index, and -1 means no slot.
        /// </summary>
        private int _dragging = -1, _hovering = -1;
        /// <summary>
        /// Source slot of the last real drop, cleared 200 ms after the drop by Update or straight
        /// away by a same-slot left-button drop.
        /// </summary>
        private int _postDragSuppression = -1;
        private readonly Stopwatch _postDragSuppressionTimeout = Stopwatch.StartNew();

        public int SelectedSlotIndex { get; private set; }

        /// <summary>
        /// Fraction of the dragged stack in play: 1 for a left-button start and 0.5 for a
        /// right-button start, then recomputed on hotbar-to-hotbar drops.
        /// </summary>
        private double _dragMultiplier;

        /// <summary>
        /// Last mouse X of a rotation drag, where -1 means no rotation drag is in progress.
        /// </summary>
        private int _lastX = -1;
        private double _rotation;
        private Item _displayedItem = Item.NullItem;
        private bool _viewPortResizedNotification;

        public WardrobeController() {
            Bind();
            SelectedSlotIndex = -1;
            LoadingDesign = false;
        }

        public bool IsOpen() {
            return _open;
        }

        /// <summary>
        /// True while either flag is set, so input is already captured between Show and the
        /// overlay's confirmation.
        /// </summary>
        public bool CaptureInput() {
            return _open || _active;
        }

        public bool PauseGame() {
            return _open || _active;
        }

        public bool IsVisible() {
            return _open && _active;
        }

        /// <summary>
        /// Runs from the constructor, so ClientContext.WebOverlayRenderer must exist before a
        /// controller is built. The names must match the calls the overlay makes.
        /// </summary>
        private void Bind() {
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Bind("onShowWardrobe", OnShow);
            overlay.Bind("onHideWardrobe", OnHide);
            overlay.Bind("hideAll_Wardrobe", HideAll);
            overlay.Bind("warBindSlots", BindSlots);
            overlay.Bind("warDrag", Drag);
            overlay.Bind("updateWardrobeInfo", UpdateWardrobeDisplayInfo);
            overlay.Bind("wardrobeRotateButtonClick", RotateButtonClick);
            overlay.Bind("OnMouseDragWardrobe", OnMouseDrag);
            overlay.Bind("OnMouseUpWardrobe", OnMouseup);
        }

        private void HideAll(string obj) {
            Hide();
        }

        /// <summary>
        /// Only asks the overlay to open; _active becomes true later, when the overlay calls
        /// onShowWardrobe.
        /// </summary>
        public void Show() {
            if (_open) {
                return;
            }
            _open = true;
            LoadingDesign = false;

            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Call("openWardrobe");
        }

        /// <summary>
        /// Does nothing unless the screen is both open and active. Each pass updates the loading
        /// flag, expires drop suppression, rebinds the layout after a resize, checks drag counts,
        /// ends rotation drags and refreshes the hover slot.
        /// </summary>
        public void Update() {
            if (!_open || !_active) {
                return;
            }

            var design = ClientContext.PlayerFacade.GetCharacterDesign();

            // While the design is uninitialized, LoadingDesign keeps its previous value.
            if (!design.IsUninitialized()) {
                if (!ClientContext.PlayerFacade.GetCharacterModelDirty()) {
                    LoadingDesign = false;
                } else {
                    LoadingDesign = true;
                }
            }

            if (_postDragSuppression != -1) {
                if (_postDragSuppressionTimeout.ElapsedMilliseconds >= 200) {
                    _postDragSuppression = -1;
                }
            }

            var overlay = ClientContext.WebOverlayRenderer;
            // A resize notice is taken only once and handled here, while the screen is visible.
            if (_viewPortResizedNotification) {
                _viewPortResizedNotification = false;
                overlay.Call("rebindWardrobe");
            }

            if (_checkDragCounts) {
                // For example, a count of 0 gives a product of 0, so the drag is released and the
                // overlay is told.
                if (ClientContext.PlayerFacade.CurrentDraggedItemCount * _dragMultiplier <= 0) {
                    _checkDragCounts = false;
                    ReleaseDrag(overlay);
                }
            }

            if (_lastX != -1) {
                var mouseState = ClientContext.InputSource.GetMouseState();
                // Ends a rotation drag once all three buttons are up, even if the overlay's
                // mouse-up callback never arrived.
                if (mouseState.LeftButton == ButtonState.Released && mouseState.MiddleButton == ButtonState.Released &&
                    mouseState.RightButton == ButtonState.Released) {
                    _lastX = -1;
                    overlay.Call("releaseWardrobeRotate");
                }
            }
            MouseHoverCheck();
        }

        private void OnShow(string arg) {
            _active = true;
        }

        /// <summary>
        /// Clears only _open and asks the overlay to close; _active stays set until the overlay
        /// calls onHideWardrobe.
        /// </summary>
        public void Hide() {
            if (!_open) {
                return;
            }
            _open = false;

            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Call("closeWardrobe");
        }

        /// <summary>
        /// Ignored unless active. It clears both flags, drops any drag and resets the player's
        /// wardrobe.
        /// </summary>
        private void OnHide(string arg) {
            if (!_active) {
                return;
            }
            _open = false;
            _active = false;

            var overlay = ClientContext.WebOverlayRenderer;
            ReleaseDrag(overlay);
            ClientContext.PlayerFacade.ResetWardrobe();
        }

        /// <summary>
        /// Reset clears _open, so the following Show call is not skipped by its already-open check
        /// and reopens the overlay.
        /// </summary>
        public void Refresh() {
            var open = _open;
            Reset();
            if (open) {
                Show();
            }
        }

        public void Reset() {
            if (_active) {
                ClientContext.PlayerFacade.ResetWardrobe();
            }
            _open = false;
            _active = false;
        }

        public int SlotCount() {
            // Hotbar slots come first, followed by the clothing slots.
            return Constants.InventoryHotbarSize + Constants.ClothingSlotCount;
        }

        public bool IsLayoutActive() {
            return (_layout != null) && (_layout.Length != 0);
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

        /// <summary>
        /// Has no bounds check; callers can test the index first with IsVisibleSlot.
        /// </summary>
        public Vector2F GetSlotPosition(int i) {
            return _layout[i];
        }

        public Vector2F GetSlotSize(int i) {
            return _layoutSizes[i];
        }

        public bool IsVisibleSlot(int i) {
            return (_layout != null && i < _layout.Length);
        }

        public bool IsBeingDragged(int i) {
            // False for partial drags whose multiplier is below 1.
            return (i == _dragging && _dragMultiplier >= 1);
        }

        public bool PostDragSuppression(int i) {
            return i == _postDragSuppression;
        }

        /// <summary>
        /// Parses JSON holding the lists "layout" (left/top), "layoutOrigins" (left/top) and
        /// "layoutSizes" (width/height), plus a "char" blob. Each call replaces all three arrays,
        /// and the character position is read as doubles.
        /// </summary>
        public void BindSlots(string arg) {
            var source = BlobAllocator.Blob(true);
            source.ReadJson(arg);
            {
                var layout = source.FetchList("layout");
                _layout = new Vector2F[layout.Count];
                for (var i = 0; i < layout.Count; i++) {
                    var pos = layout[i].Blob();
                    _layout[i] = new Vector2F((float)pos.GetLong("left"), (float)pos.GetLong("top"));
                }
            }
            {
                var origin = source.FetchList("layoutOrigins");
                _layoutOrigins = new Vector2F[origin.Count];
                for (var i = 0; i < origin.Count; i++) {
                    var pos = origin[i].Blob();
                    _layoutOrigins[i] = new Vector2F((float)pos.GetLong("left"), (float)pos.GetLong("top"));
                }
            }
            {
                var size = source.FetchList("layoutSizes");
                _layoutSizes = new Vector2F[size.Count];
                for (var i = 0; i < size.Count; i++) {
                    var pos = size[i].Blob();
                    _layoutSizes[i] = new Vector2F((float)pos.GetLong("width"), (float)pos.GetLong("height"));
                }
            }
            _characterPosition = new Vector2F((float)source.FetchBlob("char").GetDouble("left"), (float)source.FetchBlob("char").GetDouble("top"));
            Blob.Deallocate(ref source);
        }

        public void ClearLayout() {
            _layout = null;
            _layoutOrigins = null;
            _layoutSizes = null;
        }

        public void ReleaseDrag(WebOverlayRenderer overlay) {
            ReleaseDrag();
            overlay.Call("releaseCurrentWarItem");
        }

        /// <summary>
        /// Returns the drag state to its defaults. The overload above also tells the overlay to
        /// release the item it shows.
        /// </summary>
        public void ReleaseDrag() {
            _dragging = -1;
            _dragMultiplier = 1;
            _rightClicksSinceLastDrag = 0;
        }

        public void OnMouseDrag(string xPos) {
            // Int32.Parse throws if the overlay sends text that is not an integer.
            Int32 x = Int32.Parse(xPos, CultureInfo.InvariantCulture);
            // The first event of a drag only records the start, so its delta is zero. For example,
            // with _lastX at 100 and x at 130, rotation grows by 30 divided by the sensitivity
            // divisor.
            if (_lastX == -1) {
                _lastX = x;
            }
            _rotation += ((x - _lastX)) / Constants.CharacterCreatorMouseDragRotationSensitivityDivisor;
            _lastX = x;
        }

        public double GetRotation() {
            return _rotation;
        }

        public void OnMouseup(string arg) {
            _lastX = -1;
        }

        /// <summary>
        /// Each click acts like a 10-unit mouse drag. "right" lowers the rotation and "left" raises
        /// it; any other argument throws.
        /// </summary>
        void RotateButtonClick(string args) {
            switch (args) {
                case "right": {
                    _rotation -= 10 / Constants.CharacterCreatorMouseDragRotationSensitivityDivisor;
                    break;
                }
                case "left": {
                    _rotation += 10 / Constants.CharacterCreatorMouseDragRotationSensitivityDivisor;
                    break;
                }
                default:
                    throw new Exception("Invalid direction for rotation of character creation.");
            }
        }

        /// <summary>
        /// Reads a JSON blob with "action" (start, stop, drop or discard), an optional "button",
        /// "id" and, for drops, "target". The source blob is freed at the end or before the early
        /// return.
        /// </summary>
        public void Drag(string arg) {
            var source = BlobAllocator.Blob(true);
            source.ReadJson(arg);
            var action = source.GetString("action");
            var rightButtonClick = source.GetString("button", "") == "right";
            if (action == "start") {
                _dragging = (int)source.GetLong("id");
                _dragMultiplier = rightButtonClick ? .5f : 1;
            }
            if (action == "stop") {
                ReleaseDrag();
                // The drag is cleared at once, but Update still checks the counts afterward.
                _checkDragCounts = true;
            }
            if (action == "drop") {
                _checkDragCounts = true;
                var from = source.GetLong("id");
                var to = source.GetLong("target");
                // Dropping a slot onto itself with the left button changes nothing and clears
                // suppression.
                if (from == to && !rightButtonClick) {
                    Blob.Deallocate(ref source);
                    _postDragSuppression = -1;
                    return;
                }
                _postDragSuppression = (int)from;
                _postDragSuppressionTimeout.Restart();
                // When both slots are hotbar slots, the items are swapped or combined.
                if (from < Constants.InventoryHotbarSize && to < Constants.InventoryHotbarSize) {
                    var blob = BlobAllocator.Blob(true);
                    blob.SetString("action", "swapOrCombineItems");
                    blob.SetLong("from", from);
                    blob.SetLong("to", to);
                    // For a right-button drop, one item is taken off the remaining share. With 10
                    // items and multiplier 0.5, this gives (ceil(5) − 1) / 10 = 0.4. A left-button
                    // drop gives (10 × m) / 10, which leaves m unchanged.
                    _dragMultiplier = (rightButtonClick
                        ? ((Math.Ceiling(ClientContext.PlayerFacade.CurrentDraggedItemCount * _dragMultiplier) - 1) / ClientContext.PlayerFacade.CurrentDraggedItemCount)
                        : ((ClientContext.PlayerFacade.CurrentDraggedItemCount) * _dragMultiplier) / (ClientContext.PlayerFacade.CurrentDraggedItemCount));
                    // With no dragged items the division above has no usable result, so the
                    // multiplier falls back to 1.
                    if (ClientContext.PlayerFacade.CurrentDraggedItemCount <= 0) _dragMultiplier = 1;
                    blob.SetDouble("multiplier", _dragMultiplier);
                    if (rightButtonClick) {
                        // Pre-increment, so the first right-button drop after a drag starts sends
                        // 1.
                        blob.SetLong("count", ++_rightClicksSinceLastDrag);
                    }
                    ClientContext.OverlayController.AddCommand(blob);
                } else {
                    // The lower index is taken as the item slot and the higher one, minus the
                    // hotbar size, as the clothing slot. For example, with a hotbar size of 10,
                    // dropping 12 onto 3 gives itemSlot 3 and clothingSlot 2.
                    long itemSlot;
                    long clothingSlot;
                    if (from > to) {
                        itemSlot = to;
                        clothingSlot = from - Constants.InventoryHotbarSize;
                    } else {
                        itemSlot = from;
                        clothingSlot = to - Constants.InventoryHotbarSize;
                    }
                    var blob = BlobAllocator.Blob(true);
                    blob.SetString("action", "changeClothing");
                    blob.SetLong("itemSlot", itemSlot);
                    blob.SetLong("clothingSlot", clothingSlot);
                    ClientContext.OverlayController.AddCommand(blob);
                }
            }
            if (action == "discard") {
                var id = source.GetLong("id");
                var blob = BlobAllocator.Blob(true);
                blob.SetString("action", "dropItem");
                blob.SetLong("index", id);
                ClientContext.OverlayController.AddCommand(blob);
            }
            Blob.Deallocate(ref source);
        }

        /// <summary>
        /// Works in zoomed screen space. A slot's box runs from layout.X − width/2 to origin.X +
        /// width/2 and from layout.Y − height/1.5 to origin.Y + height/4. The first matching slot
        /// wins and no match gives -1. While the screen is hidden, _hovering keeps its last value.
        /// </summary>
        public void MouseHoverCheck() {
            if (IsVisible() && _layoutSizes != null) {
                var mouse = ClientContext.InputSource.GetMouseState();
                var length = _layoutSizes.Length;
                for (var i = 0; i < length; i++) {
                    if (mouse.X >= _layout[i].X * Constants.UIZoomFactor - (_layoutSizes[i].X * Constants.UIZoomFactor)/2f  && mouse.X <= _layoutOrigins[i].X * Constants.UIZoomFactor + (_layoutSizes[i].X * Constants.UIZoomFactor) / 2f
                        && mouse.Y >= _layout[i].Y * Constants.UIZoomFactor - (_layoutSizes[i].Y * Constants.UIZoomFactor)/1.5f && mouse.Y <= _layoutOrigins[i].Y * Constants.UIZoomFactor + (_layoutSizes[i].Y * Constants.UIZoomFactor) / 4f) {
                        _hovering = i;
                        return;
                    }
                }
                _hovering = -1;
            }
        }

        private void UpdateWardrobeDisplayInfo(string arg) {
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);
            // Reads "slot" from the overlay's JSON as the selected slot.
            SelectedSlotIndex = (int)blob.GetLong("slot");
            Blob.Deallocate(ref blob);
        }

        public bool DisplayingInfoOn(Item item) {
            return _displayedItem.Same(item);
        }

        /// <summary>
        /// Sends the name, description and, when set, the description image to the overlay. A clone
        /// of the item is stored so that DisplayingInfoOn can compare later items with Same.
        /// </summary>
        public void UpdateWardrobeInfo(Item item) {
            var overlay = ClientContext.WebOverlayRenderer;
            var database = ClientContext.LanguageDatabase;

            var blob = BlobAllocator.Blob(true);

            blob.SetString("name", item.GetItemTranslation(database));
            blob.SetString("description", item.GetItemDescription(database));
            if (item != Item.NullItem && !item.Configuration.DescriptionImage.IsNullOrEmpty()) blob.SetString("image", item.Configuration.DescriptionImage);
            overlay.Call("setWardrobeInfo", blob.ToString());
            Blob.Deallocate(ref blob);
            if (item != Item.NullItem) {
                _displayedItem = item.Clone(null);
            } else {
                _displayedItem = Item.NullItem;
            }
        }

        public ItemStack GetDraggedItem(EntityInventory inventory) {
            var dragSource = DragSource();
            // A hotbar source returns the inventory stack. A clothing source wraps that clothing
            // item in a stack of 1.
            if (dragSource < Constants.InventoryHotbarSize) {
                return GetItem(inventory, dragSource);
            } else {
                return new ItemStack(inventory.GetClothingInSlot(dragSource - Constants.InventoryHotbarSize), 1);
            }
        }

        public ItemStack GetItem(EntityInventory inventory, int index) {
            return inventory.GetItemStack(index);
        }

        /// <summary>
        /// Only sets a flag; the rebind happens on the next Update while the screen is visible.
        /// </summary>
        public void NotifyViewPortResized() {
            _viewPortResizedNotification = true;
        }

        public Vector2F GetCharacterPosition() {
            // Scaled by UIZoomFactor, like the slot positions in MouseHoverCheck.
            return (_characterPosition) * Constants.UIZoomFactor;
        }
    }
}
