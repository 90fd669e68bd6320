/*
 * Opens a sign settings panel in the web overlay with a blob of sign data, and turns the panel's
 * save into a setSignData command for ClientContext.OverlayController. It also records whether the
 * panel's text filter field has focus, as reported through setSignTextFilterSelected. _open
 * follows Show and Hide, while _active follows the overlay's show and hide callbacks.
 */
namespace Dornenor.Client {
    using Microsoft.Xna.Framework.Input;
    using Plukit.Base;
    using Dornenor.Rendering;
    using Dornenor.Tiles;

    public class SignSettingsController {
        private bool _open;
        private bool _active;
        /// <summary>
        /// Reported by the overlay and read by IsTextFilterFocused; neither Reset nor closing
        /// clears it.
        /// </summary>
        private bool _textFilterSelected;
        /// <summary>
        /// The blob passed to Show; only its string form is sent to the overlay.
        /// </summary>
        private Blob _data;
        private int _hovering = -1;

        public SignSettingsController() {
            this.Bind();
        }

        private void SetTextFilterSelected(string args) {
            // bool.Parse accepts "true" or "false" in any letter case and throws on anything else.
            _textFilterSelected = bool.Parse(args);
        }

        public bool IsTextFilterFocused() {
            return _textFilterSelected;
        }

        public bool IsOpen() {
            return this._open;
        }

        public bool IsVisible() {
            return this._open && this._active;
        }

        public bool CaptureInput() {
            return this._open || this._active;
        }

        public bool PauseGame() {
            return this._open || this._active;
        }

        private void Bind() {
            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Bind("onShowSignSettings", this.OnShow);
            renderer.Bind("onHideSignSettings", this.OnHide);
            renderer.Bind("signSettingsSave", this.OnSave);
            renderer.Bind("setSignTextFilterSelected", this.SetTextFilterSelected);

        }

        /// <summary>
        /// Every field the overlay saved is kept and the action key is added on top, replacing any
        /// action the JSON already held.
        /// </summary>
        private void OnSave(string args) {
            var overlaydata = BlobAllocator.Blob(true);
            overlaydata.ReadJson(args);
            overlaydata.SetString("action", "setSignData");
            ClientContext.OverlayController.AddCommand(overlaydata);
        }

        public void Show(Blob data) {
            // While open, a second Show is ignored and the first data blob stays stored.
            if (this._open) {
                return;
            }

            this._open = true;
            this._data = data;

            var renderer = ClientContext.WebOverlayRenderer;

            renderer.Call("openSignSettings", _data.ToString());
        }

        public void Update() {
            if (!this._open || !this._active) {
                return;
            }
        }

        private void OnShow(string arg) {
            this._active = true;
        }

        public void Hide() {
            if (!this._open) {
                return;
            }

            this._open = false;
            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("closeSignSettings");
        }

        private void OnHide(string arg) {
            if (!this._active) {
                return;
            }

            this._open = false;
            this._active = false;
        }

        public void Refresh() {
            var restore = this._open;
            this.Reset();
            if (restore) {
            }
        }

        public void Reset() {
            this._open = false;
            this._active = false;
        }

        public bool IsHovering() {
            return this._hovering != -1;
        }

        public int HoverSource() {
            return this._hovering;
        }
    }
}
