/*
 * Drives the web-overlay popup that announces an unlocked achievement, and keeps a local open flag
 * in step with the overlay. ChangeText sends new text and opens the popup. Update is called with
 * the current time and starts closing the popup once the time given to SetTimeout has passed.
 * Closing takes two steps: Hide asks the overlay to close and marks a fade as running, and only
 * the overlay's "onHideAchievementUnlocked" callback clears the open and fading flags.
 */
using Plukit.Base;
using Dornenor.Rendering;

namespace Dornenor.Client {

    public class AchievementUnlockedOverlayController {

        private bool _open;
        private bool _fading = false;

        private Timestep AchievementPopupTimeOut;

        public AchievementUnlockedOverlayController() {
            Bind();
        }

        public bool IsOpen() {
            return _open;
        }

        public void Toggle() {
            if (_open) {
                Hide();
            } else {
                Show();
            }
        }

        private void Bind() {
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Bind("onHideAchievementUnlocked", OnHidden);
        }

        public void ChangeText(string text) {
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Call("setAchievementUnlockedText", text);
            Show();
        }

        public void SetTimeout(Timestep timeout) {
            AchievementPopupTimeOut = timeout;
        }

        public void Update(Timestep timestep) {
            // A null timeout turns auto-hide off. The _fading check stops Hide from being
            // requested again on every tick while the close animation is still running.
            if (!AchievementPopupTimeOut.IsNull() && timestep > AchievementPopupTimeOut && IsOpen() && !_fading) {
                Hide();
            }
        }

        public void Show() {
            if (_open) return;
            _open = true;
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Call("openAchievementUnlocked");
        }

        public void Hide() {
            if (!_open) return;
            _fading = true;

            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Call("closeAchievementUnlocked");
        }

        private void OnHidden(string arg) {
            _open = false;
            _fading = false;
        }

        public void Refresh() {
            var wasOpen = _open;
            // Reset clears only _open, so Show's guard passes and the open call is sent to the
            // overlay again. _fading is left as it was.
            Reset();

            if (wasOpen)
                Show();
        }

        public void Reset() {
            _open = false;
        }
    }
}
