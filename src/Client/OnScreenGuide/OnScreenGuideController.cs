using Plukit.Base;
using Dornenor.Rendering;

namespace Dornenor.Client.OnScreenGuide {
	/// <summary>
	/// Shows one on-screen guide; the page holds each guide's pages and art by code, this side
	/// names the guide and gives its title in the player's language (the code is its key). Help
	/// blocks, dialogue, commands and the guides menu open it with a blob naming the guide
	/// ("guide"). _open means the host requested it, _active that the page confirmed it.
	/// </summary>
	public sealed class OnScreenGuideController {
		private bool _open;
		private bool _active;

		/// <summary>
		/// Code of the guide shown, kept so a page reload shows it again.
		/// </summary>
		private string _guide;

		public OnScreenGuideController() {
			Bind();
		}

		public bool IsOpen() {
			return _open;
		}

		public bool CaptureInput() {
			return _open || _active;
		}

		private void Bind() {
			var renderer = ClientContext.WebOverlayRenderer;
			renderer.Bind("onShowOnScreenGuide", OnShow);
			renderer.Bind("onHideOnScreenGuide", OnHide);
		}

		public void Show(Blob data) {
			Show(data.GetString("guide", null));
		}

		/// <summary>
		/// An unknown guide is logged and nothing opens; a second guide while one is open is
		/// ignored.
		/// </summary>
		public void Show(string code) {
			if (_open) {
				return;
			}

			var guide = GameContext.OnScreenGuidesDatabase.GetGuide(code);
			if (guide == null) {
				Logger.WriteLine("No such on screen guide: " + code);
				return;
			}

			_open = true;
			_guide = code;
			ClientContext.UserInput.ExitSelfieMode();

			var blob = BlobAllocator.Blob(true);
			blob.SetString("code", guide.Code);
			blob.SetString("title", ClientContext.LanguageDatabase.GetTranslationString(guide.Code));
			ClientContext.WebOverlayRenderer.Call("openOnScreenGuide", blob.ToString());
			Blob.Deallocate(ref blob);
		}

		private void OnShow(string arg) {
			_active = true;
		}

		public void Hide() {
			if (!_open) {
				return;
			}

			_open = false;
			ClientContext.WebOverlayRenderer.Call("closeOnScreenGuide");
		}

		private void OnHide(string arg) {
			if (!_active) {
				return;
			}

			_open = false;
			_active = false;
		}

		public void Refresh() {
			var open = _open;
			Reset();
			if (open) {
				Show(_guide);
			}
		}

		public void Reset() {
			_open = false;
			_active = false;
		}
	}
}
