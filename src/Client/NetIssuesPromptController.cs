/*
 * Shows a network issues prompt in the web overlay at most once until Reset. _open tracks this
 * side's requests, _active the overlay's confirmation, and _shownOnce whether the prompt has been
 * dismissed.
 */
namespace Dornenor.Client {
    using Rendering;

    public class NetIssuesPromptController {
        private bool _open;
        private bool _active;
        /// <summary>
        /// Set only when the overlay confirms the prompt was hidden; after that, Show does nothing.
        /// </summary>
        private bool _shownOnce;

        public NetIssuesPromptController() {
            Bind();
        }

        public bool IsOpen() {
            return _open;
        }

        public bool IsVisible() {
            return _open && _active;
        }

        public bool CaptureInput() {
            return _open || _active;
        }

        public bool PauseGame() {
            return _open || _active;
        }

        private void Bind() {
            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Bind("onShowNetIssuesPrompt", this.OnShow);
            renderer.Bind("onHideNetIssuesPrompt", this.OnHide);
        }

        public void Show() {
            // Refused while the prompt is already open or after a confirmed dismissal.
            if(_open || _shownOnce) {
                return;
            }

            _open = true;

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("openNetIssuesPrompt");
        }

        public void Update() {
            if (!_open || !_active) {
                return;
            }
        }

        private void OnShow(string arg) {
            _active = true;
        }

        public void Hide() {
            if (!_open) {
                return;
            }

            _open = false;

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("closeNetIssuesPrompt");
        }

        private void OnHide(string arg) {
            if (!_active) {
                return;
            }

            _open = false;
            _active = false;
            // Marked only on a confirmed hide, so a Hide whose confirmation never arrives does not
            // count as shown.
            _shownOnce = true;
        }

        public void Refresh() {
            var restore = _open;
            Reset();
            if (restore) {
                Show();
            }
        }

        public void Reset() {
            _open = false;
            _active = false;
            // Clearing _shownOnce lets the prompt appear again. Refresh calls Reset first, so its
            // Show is not blocked by an earlier dismissal.
            _shownOnce = false;
        }

    }
}
