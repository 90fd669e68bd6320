/*
 * Asks the player, through a steal prompt in the web overlay, whether to take from a lootable. The
 * answer goes out as a stealPrompt command carrying the choice and the lootable's id. Show stores
 * the id that later answers refer to, and the accept and decline callbacks both lead into Choice.
 * _open follows this side's open and close requests, and _active the overlay's confirmations.
 */
namespace Dornenor.Client {
    using Rendering;
    using Dornenor.Journal;
    using Dornenor.Sky;

    public class StealPromptController {
        private bool _open;
        private bool _active;
        /// <summary>
        /// Id given to the last Show that opened the prompt; Refresh reuses it.
        /// </summary>
        private long _lootableId;

        public StealPromptController() {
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
            renderer.Bind("onShowStealPrompt", this.OnShow);
            renderer.Bind("onHideStealPrompt", this.OnHide);
            renderer.Bind("StealPromptAccept", OnAccept);
            renderer.Bind("StealPromptDecline", OnDecline);
        }

        private void OnAccept(string args) {
            Choice(true);
        }

        private void OnDecline(string args) {
            Choice(false);
        }

        /// <summary>
        /// Answering does not change _open or _active, so the prompt's state is untouched by the
        /// choice itself.
        /// </summary>
        private void Choice(bool decision) {
            var blob = Plukit.Base.BlobAllocator.Blob(true);
            blob.SetString("action","stealPrompt");
            blob.SetBool("choice",decision);
            blob.SetLong("lootableId",_lootableId);
            ClientContext.OverlayController.AddCommand(blob);
        }

        public void Show(long lootableId) {
            // While open, a second Show keeps the first lootable id.
            if (_open) {
                return;
            }

            _open = true;
            _lootableId = lootableId;

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("openStealPrompt");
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
            renderer.Call("closeStealPrompt");
        }

        private void OnHide(string arg) {
            if (!_active) {
                return;
            }

            _open = false;
            _active = false;
        }

        public void Refresh() {
            var restore = _open;
            Reset();
            if (restore) {
                // Reopens for the same lootable after Reset has cleared the flags.
                Show(_lootableId);
            }
        }

        public void Reset() {
            _open = false;
            _active = false;
        }

    }
}
