/*
 * Drives the loading screen overlay. Show and Hide send open and close calls, and the overlay's
 * show, hide and skip callbacks update local state. _open tracks requests made here and _active
 * tracks the overlay's confirmation. As a result the screen pauses the game and captures input
 * from the open request until the overlay confirms closing. Progress is pushed both as a
 * percentage and as a done/total bundle count.
 */
using System.Globalization;
using Plukit.Base;
using Dornenor.Rendering;

namespace Dornenor.Client {
    public class LoadingScreenController {
        public bool SkipPressed { get; private set; }
        private bool _open;
        private bool _active;
        private int _percentage;
        private bool _skipButtonShow;
        private int _totalBundles;
        /// <summary>
        /// True between Hide and the overlay's hide confirmation; Refresh uses it to avoid sending
        /// a second close.
        /// </summary>
        private bool _closing;

        public LoadingScreenController() {
            Bind();

            this.SkipPressed = false;
        }

        public bool IsOpen() {
            return _open;
        }

        public bool IsVisible() {
            return _open && _active;
        }

        public bool IsActive() {
            return _open || _active;
        }

        public bool CaptureInput() {
            return this.IsActive();
        }

        public bool PauseGame() {
            return this.IsActive();
        }

        private void Bind() {
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Bind("onShowLoadingScreen", OnShow);
            overlay.Bind("onHideLoadingScreen", OnHide);
            overlay.Bind("onSkipLoadingScreen", OnSkip);
        }

        private void OnSkip(string arg) {
            this.SkipPressed = true;
        }

        public void Show(bool fadeIn) {
            // Refuses to reopen while an earlier open or close is still pending.
            if (_open || _active) {
                return;
            }
            _open = true;
            _totalBundles=0;
            // Setting -1 ensures the next SetPercentage call is sent, even with 0.
            _percentage = -1;
            this.SkipPressed = false;
            var overlay = ClientContext.WebOverlayRenderer;
            
            var serialized = BlobAllocator.Blob(true);
            
            serialized.SetBool("fadeIn", fadeIn);

            overlay.Call("openLoadingScreen", serialized.ToString());
            
            Blob.Deallocate(ref serialized);
        }

        private void OnShow(string arg) {
            _active = true;
        }

        public void Hide() {
            if (!_open) return;
            _open = false;
            var overlay = ClientContext.WebOverlayRenderer;

            overlay.Call("closeLoadingScreen");
            
            _closing = true;
        }

        private void OnHide(string arg) {
            if (!_active) return;
            _active = false;
            _open = false;
            _totalBundles = 0;
            _closing = false;
        }

        public void Refresh() {
            var open = _open;
            var closing = _closing;
            Reset();
            
            // Reset cleared the flags, so Show can resend the open call, without fading in. If the
            // screen was neither open nor closing, a close is sent so the overlay matches local
            // state.
            if (open) Show(false);
            else if (!closing) ClientContext.WebOverlayRenderer.Call("closeLoadingScreen");
            // Skip button visibility survives refreshes until CleanupOldSession clears it.
            if (_skipButtonShow) ClientContext.WebOverlayRenderer.Call("showSkipButton");
        }

        public void Reset() {
            _open = false;
            _active = false;
            _closing = false;
            
            _totalBundles = 0;
        }

        public void ShowSkipButton() {
            _skipButtonShow = true;
            ClientContext.WebOverlayRenderer.Call("showSkipButton");
        }

        public void SetPercentage(int percentage) {
            if (_percentage == percentage) return;
            _percentage = percentage;
            ClientContext.WebOverlayRenderer.Call("loadingScreenPercentage", _percentage.ToString(CultureInfo.InvariantCulture));
        }

        public void ResetBundleCount() {
            _totalBundles = 0;
        }
        
        /// <summary>
        /// The total is the largest remaining count seen since the last reset, so done = total -
        /// remain. For example, 8 remaining and then 3 remaining give 0 of 8, then 5 of 8. Nothing
        /// is sent while the total is below 1.
        /// </summary>
        public void UpdateBundles(int remain) {
            if (remain > _totalBundles) _totalBundles = remain;
            if (_totalBundles < 1) return;
            var blob = BlobAllocator.Blob(true);
            blob.SetLong("done", _totalBundles - remain);
            blob.SetLong("total", _totalBundles);
            ClientContext.WebOverlayRenderer.Call("updateBundles", blob.ToString());
            Blob.Deallocate(ref blob);
        }

        public void CleanupOldSession() {
            if (_open) Hide();
            Reset();
            this.SkipPressed = false;
            // The percentage is left at 0, so SetPercentage(0) is skipped until Show sets it back
            // to -1.
            _percentage = 0;
            _skipButtonShow = false;
        }
    }
}
