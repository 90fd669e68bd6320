/*
 * Keeps the client-side state of a box placer settings panel drawn by the web overlay, and relays
 * its saved options back to the game. Show asks the overlay to open and sets _open. The overlay
 * confirms through onShowBoxPlacerSettings, which sets _active. Hide asks it to close, and
 * onHideBoxPlacerSettings clears both flags. A save arrives as JSON; its destructive and hollow
 * values are copied into the fields and forwarded as an updateBuildTool command through
 * ClientContext.OverlayController.
 */
namespace Dornenor.Client
{
    using Microsoft.Xna.Framework.Input;
    using Plukit.Base;
    using Dornenor.Rendering;
    using Dornenor.Tiles;

    public class BoxPlacerSettingsController
    {
        /// <summary>
        /// _open changes when this side asks the overlay to open or close; _active only follows the
        /// overlay's own show and hide callbacks.
        /// </summary>
        private bool _open;
        private bool _active;
        private int _hovering = -1;
        private bool destructive = false;
        private bool hollow = false;
        public BoxPlacerSettingsController()
        {
            this.Bind();
        }

        public bool IsOpen()
        {
            return this._open;
        }

        public bool IsVisible()
        {
            return this._open && this._active;
        }

        /// <summary>
        /// True as soon as either flag is set, so input stays captured while the overlay is still
        /// opening or closing. IsVisible, by contrast, needs both flags.
        /// </summary>
        public bool CaptureInput()
        {
            return this._open || this._active;
        }

        public bool PauseGame()
        {
            return this._open || this._active;
        }

        /// <summary>
        /// Registers the three overlay callbacks; it runs only from the constructor.
        /// </summary>
        private void Bind()
        {
            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Bind("onShowBoxPlacerSettings", this.OnShow);
            renderer.Bind("onHideBoxPlacerSettings", this.OnHide);
            renderer.Bind("boxPlacerSettingsSave", this.OnSave);
        }

        /// <summary>
        /// The incoming blob is freed before a second blob is built, so the command carries only
        /// the action name and the two flags, not any other keys the overlay sent.
        /// </summary>
        private void OnSave(string args)
        {
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(args);
            destructive = blob.GetBool("destructive");
            hollow = blob.GetBool("hollow");
            Blob.Deallocate(ref blob);

            var overlaydata = BlobAllocator.Blob(true);
            overlaydata.SetString("action", "updateBuildTool");
            overlaydata.SetBool("destructive", destructive);
            overlaydata.SetBool("hollow", hollow);
            ClientContext.OverlayController.AddCommand(overlaydata);
        }

        /// <summary>
        /// A call while already open returns early, so new flag values are ignored until the panel
        /// has been closed. The flags are sent as bool.ToString text, "True" or "False".
        /// </summary>
        public void Show(bool destructive, bool hollow)
        {
            if (this._open)
            {
                return;
            }

            this._open = true;
            this.destructive = destructive;
            this.hollow = hollow;
            var renderer = ClientContext.WebOverlayRenderer;

            var blob = BlobAllocator.Blob(true);
            blob.SetString("destructive", destructive.ToString());
            blob.SetString("hollow", hollow.ToString());
            renderer.Call("openBoxPlacerSettings", blob.ToString(), null, null, null, null, null);
            Blob.Deallocate(ref blob);
        }

        public void Update()
        {
            if (!this._open || !this._active)
            {
                return;
            }
        }

        private void OnShow(string arg)
        {
            this._active = true;
        }

        public void Hide()
        {
            if (!this._open)
            {
                return;
            }

            // Only _open is cleared here; _active stays set until the overlay reports
            // onHideBoxPlacerSettings.
            this._open = false;
            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("closeBoxPlacerSettings", null, null, null, null, null, null);
        }

        private void OnHide(string arg)
        {
            // A hide notification that arrives before any show confirmation is ignored.
            if (!this._active)
            {
                return;
            }

            this._open = false;
            this._active = false;
        }

        public void Refresh()
        {
            // Captured before Reset clears it.
            var restore = this._open;
            this.Reset();
            if (restore)
            {
            }
        }

        /// <summary>
        /// Clears both flags without sending a close call to the overlay.
        /// </summary>
        public void Reset()
        {
            this._open = false;
            this._active = false;
        }

        public bool IsHovering()
        {
            return this._hovering != -1;
        }

        public int HoverSource()
        {
            return this._hovering;
        }
    }
}
