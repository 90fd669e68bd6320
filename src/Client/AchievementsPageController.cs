/*
 * Controls the achievements page in the web overlay and tracks which achievement slot the mouse is
 * over. The overlay reports back through bound callbacks: slot layout geometry (BindSlots), the
 * drag offset, the selected slot, and show and hide events. Each Update hit-tests the mouse
 * against that geometry and sends the hovered achievement's translated name, description and
 * rewards to the overlay, or the selected one's when nothing is hovered. _open is set by Show and
 * Hide on this side, and _active by the overlay's callbacks. Update runs only when both flags are
 * set, while input capture and pausing apply when either is set. Slot data is sent once, on the
 * first Show after construction or Refresh.
 */
using System;
using Microsoft.Xna.Framework.Input;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Input;
using Dornenor.Rendering;

namespace Dornenor.Client{

    public class AchievementsPageController {

        private bool _open;
        private bool _active;
        private bool _initialised;
        private bool _mouseInsideWindow;
        private bool _prevMouseInsideWindow;
        private bool _viewPortResizedNotification;
        private bool _slotsBound;
        /// <summary>
        /// These three arrays are filled by BindSlots and indexed by slot order. They hold unscaled
        /// overlay units, which are multiplied by Constants.UIZoomFactor before being compared with
        /// the mouse position.
        /// </summary>
        private Vector2F[] _layout;
        private Vector2F[] _layoutOrigins;
        private Vector2F[] _layoutSizes;
        private Vector2F _contentPaneOffset;
        private Vector2F _contentPaneSize;

        private int _slotIndex;
        /// <summary>
        /// -1 means no slot is hovered. _prevHovering is the slot last pushed to the info panel, so
        /// the info is sent again only when the hover changes.
        /// </summary>
        private int _prevHovering = -1;
        private int _hovering = -1;
        /// <summary>
        /// Caches the slot last sent with displayActiveAchievementSlot. It stays -1 until
        /// DisplayActiveAchievementMarker is first called.
        /// </summary>
        private int _activeAchievementSlot = -1;

        public AchievementsPageController() {
            Bind();
        }

        public bool CaptureInput() {
            return _open || _active;
        }

        public bool PauseGame() {
            return _open || _active;
        }

        public void Update() {
            if (!_open || !_active) return;

            // NotifyViewPortResized only sets a flag. The rebind happens here, on the next Update
            // in which the page is both open and active.
            if (_viewPortResizedNotification) {
                _viewPortResizedNotification = false;
                var overlayController = ClientContext.WebOverlayRenderer;
                overlayController.Call("rebindAchievements");
            }

            if (IsHovering()) {
                // Info is resent when the hovered slot changes or the mouse crosses the content
                // pane edge. It is sent only while the mouse is inside the pane, but the previous
                // values are updated either way.
                if (_hovering != _prevHovering || !_prevMouseInsideWindow.Equals(_mouseInsideWindow)) {
                    if (_mouseInsideWindow)
                          UpdateAchievementsInfoWithSlot(_hovering);
                    _prevHovering = _hovering;
                    _prevMouseInsideWindow = _mouseInsideWindow;
                }
            } else if (_prevHovering != -1) {
                _prevHovering = -1;
                UpdateAchievementsInfoWithSlot(_slotIndex);
            }

            // The hit test runs after the info step, so a new hover result takes effect on the
            // next Update.
            MouseHoverCheck();
        }

        private void Bind() {
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Bind("onHideAchievements", OnHide);
            overlay.Bind("onShowAchievements", OnShow);
            overlay.Bind("bindAchievementsSlots", BindSlots);
            overlay.Bind("hideAll_Achievements", HideAll);
            overlay.Bind("updateAchievementsInfo", UpdateAchievementsInfo);
            overlay.Bind("updateDragOffset", UpdateDragOffset);
        }

        /// <summary>
        /// Expects JSON such as {"slot": 3}. The slot is kept as the selection that the panel
        /// returns to when hovering ends.
        /// </summary>
        private void UpdateAchievementsInfo(string arg) {
            var message = BlobAllocator.Blob(true);
            message.ReadJson(arg);
            _slotIndex = (int)message.GetLong("slot");
            UpdateAchievementsInfoWithSlot(_slotIndex);
            Blob.Deallocate(ref message);
        }

        private void UpdateAchievementsInfoWithSlot(int slot) {
            var achievement = GameContext.AchievementDatabase.GetAchievementConfigurationBySlot(slot);
            // If the database returns no configuration for the slot, nothing is sent to the
            // overlay.
            if (achievement == null) return;
            var overlayController = ClientContext.WebOverlayRenderer;
            var lanDatabase = ClientContext.LanguageDatabase;

            var message = BlobAllocator.Blob(true);
            message.SetString("name", lanDatabase.GetTranslationString(achievement.Code + ".name"));

            // The description is a format string whose {0} is filled with the input binding for a
            // logical button. The button is named by the "<code>.logical" translation and parsed
            // case-insensitively. Main is used if that key is absent or does not parse.
            var logicalButton = GameLogicalButton.Main;
            if (lanDatabase.ContainsTranslationKey(achievement.Code + ".logical")) {
                GameLogicalButton logical;
                if (Enum.TryParse(lanDatabase.GetTranslationString(achievement.Code + ".logical"), true, out logical))
                    logicalButton = logical;
            }

            message.SetString("description", string.Format(lanDatabase.GetTranslationString(achievement.Code + ".description"), ClientContext.InputSource.Translate(logicalButton)));
            // Rewards are sent as a blob keyed "0", "1", and so on, plus a "count" entry. For
            // example, two rewards give keys "0" and "1" and a count of 2.
            var rewardsBlob = message.FetchBlob("rewards");
            for (var i = 0; i < achievement.Rewards.Length; i++) {
                var itemStack = achievement.Rewards[i];
                var rewardBlob = rewardsBlob.FetchBlob(IntegerStrings.ToString(i));
                rewardBlob.SetString("name", itemStack.Item.GetItemTranslation(lanDatabase));
                rewardBlob.SetLong("count", itemStack.Count);
            }
            rewardsBlob.SetLong("count", achievement.Rewards.Length);
            
            overlayController.Call("setAchievementInfo", message.ToString());
            Blob.Deallocate(ref message);
        }

        /// <summary>
        /// Sends closeAchievements through Hide. _active stays set until the overlay's
        /// onHideAchievements callback arrives.
        /// </summary>
        private void HideAll(string obj) {
            Hide();
        }

        private void OnShow(string arg) {
            _active = true;
        }

        /// <summary>
        /// Offset in overlay units, set by the overlay's updateDragOffset callback. It is added to
        /// every slot position in hit tests and in GetSlotPosition.
        /// </summary>
        private Vector2F _dragOffset = new Vector2F(0f, 0f);

        private void UpdateDragOffset(string arg) {
            var message = BlobAllocator.Blob(true);
            message.ReadJson(arg);
            _dragOffset = message.GetVector2F();
            Blob.Deallocate(ref message);
        }

        public void DisplayActiveAchievementMarker(int slot) {
            // Skips the overlay call when the slot has not changed. Show sends the cached slot
            // again every time the page opens.
            if (slot == _activeAchievementSlot) return;
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Call("displayActiveAchievementSlot", IntegerStrings.ToString(slot));
            _activeAchievementSlot = slot;
        }

        /// <summary>
        /// Replaces all three layout arrays and the pane geometry with new values from the overlay.
        /// The long values are converted to floats. _slotsBound stays true even after ClearLayout.
        /// </summary>
        public void BindSlots(string arg) {
            _slotsBound = true;
            var message = BlobAllocator.Blob(true);
            message.ReadJson(arg);

            var layoutEntryList = message.FetchList("achievementsLayout");
            _layout = new Vector2F[layoutEntryList.Count];
            for (var i = 0; i < layoutEntryList.Count; i++) {
                var entry = layoutEntryList[i].Blob();

                _layout[i] = new Vector2F(entry.GetLong("left"), entry.GetLong("top"));
            }

            var layoutOriginsEntryList = message.FetchList("achievementsLayoutOrigins");
            _layoutOrigins = new Vector2F[layoutOriginsEntryList.Count];
            for (var i = 0; i < layoutOriginsEntryList.Count; i++) {
                var entry = layoutOriginsEntryList[i].Blob();

                _layoutOrigins[i] = new Vector2F(entry.GetLong("left"), entry.GetLong("top"));
            }

            var layoutSizesEntryList = message.FetchList("achievementsLayoutSizes");
            _layoutSizes = new Vector2F[layoutSizesEntryList.Count];
            for (var i = 0; i < layoutSizesEntryList.Count; i++) {
                var entry = layoutSizesEntryList[i].Blob();

                _layoutSizes[i] = new Vector2F(entry.GetLong("width"), entry.GetLong("height"));
            }

            var contentPane = message.GetBlob("achievementsPane");
            {
                var offset = contentPane.GetBlob("offset");
                _contentPaneOffset = new Vector2F(offset.GetLong("left"), offset.GetLong("top"));
                var size = contentPane.GetBlob("size");
                _contentPaneSize = new Vector2F(size.GetLong("width"), size.GetLong("height"));
            }

            Blob.Deallocate(ref message);
        }

        public Vector2F GetSlotPosition(int i) {
            // Returns the unscaled position. _layout is null before BindSlots and after
            // ClearLayout, so calling this then throws.
            return new Vector2F(_layout[i].X + _dragOffset.X, _layout[i].Y + _dragOffset.Y);
        }

        public bool IsOpen() {
            return _open;
        }

        public void Show() {
            if (_open) return;

            var overlayController = ClientContext.WebOverlayRenderer;
            // Slot data is sent only on the first Show after construction or after Refresh clears
            // _initialised.
            if (!_initialised) {
                _initialised = true;
                var slotsBlob = BlobAllocator.Blob(true);
                GameContext.AchievementDatabase.StoreAchievementSlotData(slotsBlob);
                overlayController.Call("setupAchievementSlots", slotsBlob.ToString());
                Blob.Deallocate(ref slotsBlob);
            }

            _open = true;

            // Opens on the active achievement's slot when there is one. Otherwise it opens on the
            // last selected slot, which is 0 before any selection.
            if (ClientContext.OverlayController.ActiveAchievement.GetActiveAchievement() != null)
                _slotIndex = ClientContext.OverlayController.ActiveAchievement.GetActiveAchievement().AchievementSlot;

            overlayController.Call("openAchievements", IntegerStrings.ToString(_slotIndex));

            if (_activeAchievementSlot != -1)
                overlayController.Call("displayActiveAchievementSlot", IntegerStrings.ToString(_activeAchievementSlot));
        }

        public void Hide() {
            if (!_open) return;
            _open = false;
            var overlayController = ClientContext.WebOverlayRenderer;
            overlayController.Call("closeAchievements");
        }

        private void OnHide(string arg) {
            // Hide events are ignored until the overlay has reported the page shown with
            // onShowAchievements.
            if (!_active) {
                return;
            }
            _open = false;
            _active = false;
            _hovering = -1;
        }

        public void Refresh() {
            var wasOpen = _open;
            Reset();

            // Clearing _initialised makes the next Show send the slot data again. If the page was
            // open, that happens right away.
            _initialised = false;
            if (wasOpen)
                Show();
        }

        /// <summary>
        /// Leaves the hover state and layout data untouched.
        /// </summary>
        public void Reset() {
            _open = false;
            _active = false;
        }

        public void ClearLayout() {
            _layout = null;
            _layoutOrigins = null;
            _layoutSizes = null;
        }

        public bool IsVisible() {
            return _open;
        }

        public void MouseHoverCheck() {
            if (IsVisible() && _layoutSizes != null) {
                var mousePosition = ClientContext.InputSource.GetMouseState();

                var scaleFactor = Constants.UIZoomFactor;


                // The pane test uses strict bounds in screen pixels: offset times zoom < mouse <
                // (offset + size) times zoom, on each axis.
                _mouseInsideWindow = mousePosition.X > _contentPaneOffset.X * scaleFactor &&
                        mousePosition.Y > _contentPaneOffset.Y * scaleFactor &&
                        mousePosition.X < (_contentPaneOffset.X * scaleFactor + _contentPaneSize.X * scaleFactor) &&
                        mousePosition.Y < (_contentPaneOffset.Y * scaleFactor + _contentPaneSize.Y * scaleFactor);

                // Each slot box runs from _layout minus half its width to _layoutOrigins plus half
                // its width. Vertically it runs from _layout.Y minus size/1.5 to _layoutOrigins.Y
                // plus size/4. Example: zoom 2, layout = origin = (100,200), size (40,60), no drag
                // gives X 160..240 and Y 320..430. The loop bound comes from _layoutSizes, and the
                // first matching slot wins.
                for (var i = 0; i < _layoutSizes.Length; i++) {
                    if (
                        mousePosition.X >= _layout[i].X * Constants.UIZoomFactor + _dragOffset.X * Constants.UIZoomFactor - _layoutSizes[i].X * Constants.UIZoomFactor / 2f &&
                        mousePosition.X <= _layoutOrigins[i].X * Constants.UIZoomFactor + _dragOffset.X * Constants.UIZoomFactor + _layoutSizes[i].X * Constants.UIZoomFactor / 2f &&
                        mousePosition.Y >= _layout[i].Y * Constants.UIZoomFactor + _dragOffset.Y * Constants.UIZoomFactor - _layoutSizes[i].Y * Constants.UIZoomFactor / 1.5f &&
                        mousePosition.Y <= _layoutOrigins[i].Y * Constants.UIZoomFactor + _dragOffset.Y * Constants.UIZoomFactor + _layoutSizes[i].Y * Constants.UIZoomFactor / 4f) {
                        _hovering = i;
                        return;
                    }
                }

                _hovering = -1;
            }
        }

        /// <summary>
        /// A slot counts as visible if its box, widened by a full size on each side, overlaps the
        /// content pane. Example: a pane at (0,0) of size (500,400) and a slot at (520,100) of size
        /// (40,40) give a left edge of 480, which is below 500, so the slot is visible.
        /// </summary>
        public bool IsSlotVisible(int i) {
            if (IsVisible() && _layoutSizes != null) {
                // An index past the end of _layout also returns false, before any array is read.
                if (i < 0) return false; // if no achievement selected, don't update
                if (i >= _layout.Length) return false;
                var scaleFactor = Constants.UIZoomFactor;
                if (_layout[i].X * scaleFactor + _dragOffset.X * scaleFactor - _layoutSizes[i].X * scaleFactor < _contentPaneOffset.X * scaleFactor + _contentPaneSize.X * scaleFactor &&
                    _layout[i].X * scaleFactor + _dragOffset.X * scaleFactor + _layoutSizes[i].X * scaleFactor > _contentPaneOffset.X * scaleFactor &&
                    _layout[i].Y * scaleFactor + _dragOffset.Y * scaleFactor - _layoutSizes[i].Y * scaleFactor < _contentPaneOffset.Y * scaleFactor + _contentPaneSize.Y * scaleFactor &&
                    _layout[i].Y * scaleFactor + _dragOffset.Y * scaleFactor + _layoutSizes[i].Y * scaleFactor > _contentPaneOffset.Y * scaleFactor) {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Returns the pane in screen pixels as (left, top, right, bottom).
        /// </summary>
        public Vector4F GetContentPaneCorners() {
            return new Vector4F(
                _contentPaneOffset.X * Constants.UIZoomFactor,
                _contentPaneOffset.Y * Constants.UIZoomFactor,
                _contentPaneOffset.X * Constants.UIZoomFactor + _contentPaneSize.X * Constants.UIZoomFactor,
                _contentPaneOffset.Y * Constants.UIZoomFactor + _contentPaneSize.Y * Constants.UIZoomFactor
            );
        }
        
        public bool IsHovering() {
            return _hovering != -1;
        }

        public int HoverSource() {
            return _hovering;
        }

        public void NotifyViewPortResized() {
            _viewPortResizedNotification = true;
        }

        public bool IsSlotsBound() {
            return _slotsBound;
        }
    }
}
