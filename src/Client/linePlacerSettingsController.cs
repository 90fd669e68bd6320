/*
 * Tracks a line-placer settings panel drawn by the web overlay. Show sends the current destructive
 * and supported flags to the overlay script. The overlay's callbacks then mark the panel active,
 * close it, or save it. Saved values are stored and forwarded to the OverlayController as an
 * "updateBuildTool" command. _open is set by Show and Hide, while _active changes only through the
 * callbacks and Reset. Visibility needs both flags, but input capture and pausing need either.
 */
namespace Dornenor.Client {
public class LinePlacerSettingsController {
        private bool _open;
        private bool _active;
        private int _hovering = -1;

        private bool destructive = false;
        private bool supported = false;


        public LinePlacerSettingsController() {
            // Binding happens in the constructor, so ClientContext.WebOverlayRenderer must exist
            // when this object is created.
            Bind();
        }

        public bool IsOpen() {
            return this._open;
        }

        public bool IsVisible() {
            return this._open && this._active;
        }

        /// <summary>
        /// Input is captured from Show onward, before the overlay confirms, and until the overlay
        /// reports it has hidden.
        /// </summary>
        public bool CaptureInput() {
            return this._open || this._active;
        }

        public bool PauseGame() {
            return this._open || this._active;
        }

        private void Bind() {
            var web = ClientContext.WebOverlayRenderer;
            web.Bind("onShowLinePlacerSettings", OnShow);
            web.Bind("onHideLinePlacerSettings", OnHide);
            web.Bind("linePlacerSettingsSave", OnSave);
        }

        private void OnSave(string args) {

            var blob = Plukit.Base.BlobAllocator.Blob(true);
            // The JSON is read into a pooled blob, which is released before a new blob is built
            // for the command.
            blob.ReadJson(args);

            this.destructive = blob.GetBool("destructive");
            this.supported = blob.GetBool("supported");

            Plukit.Base.Blob.Deallocate(ref blob);

            var data = Plukit.Base.BlobAllocator.Blob(true);
            data.SetString("action", "updateBuildTool");
            data.SetBool("destructive", destructive);
            data.SetBool("supported", supported);

            ClientContext.OverlayController.AddCommand(data);
        }

        public void Show(bool destructive, bool supported) {
            if (this._open) {
                return;
            }

            this._open = true;

            this.destructive = destructive;
            this.supported = supported;

            var web = ClientContext.WebOverlayRenderer;
            var blob = Plukit.Base.BlobAllocator.Blob(true);
            // bool.ToString sends the text "True" or "False", not JSON booleans.
            blob.SetString("destructive", destructive.ToString());
            blob.SetString("supported", supported.ToString());
            web.Call("openLinePlacerSettings", blob.ToString());
            Plukit.Base.Blob.Deallocate(ref blob);
        }

        public void Update() {
            if (!this._open || !this._active) {
                return;
            }
        }

        private void OnShow(string arg) {
            _active = true;
        }

        public void Hide() {

            // Only _open is cleared here. _active stays set until the overlay's
            // onHideLinePlacerSettings callback arrives.
            if (!this._open) {
                return;
            }

            this._open = false;

            var web = ClientContext.WebOverlayRenderer;
            web.Call("closeLinePlacerSettings");
        }

        private void OnHide(string arg) {
            // A hide callback that arrives while the panel is not active is ignored.
            if (!this._active) {
                return;
            }

            this._open = false;
            this._active = false;
        }

        public void Refresh() {
            bool reopen = this._open;

            Reset();

            if (reopen) {

            }
        }

        /// <summary>
        /// Clears both flags locally without telling the overlay.
        /// </summary>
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
