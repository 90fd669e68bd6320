/*
 * Keeps two flags in step with a web overlay page. _open records that this side asked the page to
 * open; _active records that the page reported, through its onShow callback, that it is showing.
 * Show and Hide only call the overlay when _open changes. The page's hide callback counts only
 * after its show callback. Refresh and Reset clear both flags, for when the overlay state has to
 * be rebuilt.
 */
namespace Dornenor.Client {
    using Rendering;

    /// <summary>
    /// Tells the player that recipes they carry are not learnt yet. The recipe book asks for it
    /// at most once per session; the page closes it when the player confirms.
    /// </summary>
    public class UnlearntRecipesPromptController {
        /// <summary>
        /// _open is set from C#; _active is set only by the page's own callbacks.
        /// </summary>
        private bool _open;
        private bool _active;

        public UnlearntRecipesPromptController() {
            Bind();
        }

        public bool IsOpen() {
            return _open;
        }

        public bool CaptureInput() {
            // Input is captured from the moment Show is called, before the page confirms it is
            // showing.
            return _open || _active;
        }

        private void Bind() {
            var renderer = ClientContext.WebOverlayRenderer;
            // The callbacks are bound once, when the controller is built.
            renderer.Bind("onShowUnlearntRecipesPrompt", this.OnShow);
            renderer.Bind("onHideUnlearntRecipesPrompt", this.OnHide);
        }

        public void Show() {
            // Repeated Show calls open the page only once.
            if (_open) {
                return;
            }

            _open = true;

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("openUnlearntRecipesPrompt");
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
            renderer.Call("closeUnlearntRecipesPrompt");
        }

        private void OnHide(string arg) {
            // A hide callback that comes before any show callback is ignored, so it cannot clear
            // an _open that Show set moments earlier.
            if (!_active) {
                return;
            }

            _open = false;
            _active = false;
        }

        public void Refresh() {
            var restore = _open;
            // Reset clears _open, so the Show that follows calls openUnlearntRecipesPrompt again
            // rather than returning early.
            Reset();
            if (restore) {
                Show();
            }
        }

        /// <summary>
        /// Only the flags are cleared; the overlay page is not told to close.
        /// </summary>
        public void Reset() {
            _open = false;
            _active = false;
        }
    }
}
