/*
 * Tracks a sphere placer settings panel in the web overlay and passes its edits on as build tool
 * updates. Show stores the destructive, hollow and radius values, sends them as text, and marks
 * the panel open. The overlay's callbacks set and clear _active. A save comes back as JSON; its
 * three values are stored and queued as an updateBuildTool command on
 * ClientContext.OverlayController.
 */
namespace Dornenor.Client {
    using Microsoft.Xna.Framework.Input;
    using Plukit.Base;
    using Dornenor.Rendering;
    using Dornenor.Tiles;

    public class SpherePlacerSettingsController {
        private bool _open;
        private bool _active;
        private int _hovering = -1;
        private bool destructive = false;
        private bool hollow = false;
        /// <summary>
        /// Starts at 3 and is replaced by Show and by each save.
        /// </summary>
        private long radius = 3;
        public SpherePlacerSettingsController() {
            this.Bind();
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

        /// <summary>
        /// Hooks the overlay's show, hide and save events; it runs only from the constructor.
        /// </summary>
        private void Bind() {
            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Bind("onShowSpherePlacerSettings", this.OnShow);
            renderer.Bind("onHideSpherePlacerSettings", this.OnHide);
            renderer.Bind("spherePlacerSettingsSave", this.OnSave);
        }

        /// <summary>
        /// The parsed blob is released once the three values are read, and a fresh blob carries
        /// them on with the action name.
        /// </summary>
        private void OnSave(string args) {
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(args);
            destructive = blob.GetBool("destructive");
            hollow = blob.GetBool("hollow");
            // Read as a whole number and forwarded as a long alongside the two flags.
            radius = blob.GetLong("radius");
            Blob.Deallocate(ref blob);

            var overlaydata = BlobAllocator.Blob(true);
            overlaydata.SetString("action", "updateBuildTool");
            overlaydata.SetBool("destructive", destructive);
            overlaydata.SetBool("hollow", hollow);
            overlaydata.SetLong("radius", radius);
            ClientContext.OverlayController.AddCommand(overlaydata);
        }

        public void Show(bool destructive, bool hollow, long radius) {
            // A repeated Show while open keeps the earlier values and sends nothing.
            if (this._open) {
                return;
            }

            this._open = true;
            this.destructive = destructive;
            this.hollow = hollow;
            this.radius = radius;
            var renderer = ClientContext.WebOverlayRenderer;

            var blob = BlobAllocator.Blob(true);
            blob.SetString("destructive", destructive.ToString());
            blob.SetString("hollow", hollow.ToString());
            // The flags go out as "True" or "False", and the radius as its decimal digits, so 3
            // becomes "3".
            blob.SetString("radius", radius.ToString());
            renderer.Call("openSpherePlacerSettings", blob.ToString());
            Blob.Deallocate(ref blob);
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

            // _active stays set until the overlay confirms the close, so input capture lasts until
            // then.
            this._open = false;
            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("closeSpherePlacerSettings");
        }

        private void OnHide(string arg) {
            // A hide callback without a preceding show confirmation leaves both flags as they are.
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

        /// <summary>
        /// Drops both flags locally without telling the overlay to close.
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
