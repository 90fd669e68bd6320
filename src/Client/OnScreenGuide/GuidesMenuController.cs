using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Rendering;

namespace Dornenor.Client.OnScreenGuide {
	/// <summary>
	/// The menu of every guide the player has seen, from which any can be read again. The list
	/// follows the player's seen guides; picking one closes the menu and opens that guide.
	/// </summary>
	public sealed class GuidesMenuController {
		private bool _open;
		private bool _active;

		/// <summary>
		/// Codes of the guides the player has seen, sorted so the page shows a stable order.
		/// </summary>
		private readonly List<string> _unlocked = new List<string>();

		public GuidesMenuController() {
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
			renderer.Bind("onShowGuidesMenu", OnShow);
			renderer.Bind("onHideGuidesMenu", OnHide);
			renderer.Bind("guidesMenuOpenGuide", OnOpenGuide);
		}

		public void Show() {
			if (_open) {
				return;
			}

			_open = true;
			ClientContext.WebOverlayRenderer.Call("openGuidesMenu", GuideList());
		}

		/// <summary>
		/// Seen guides that still exist, with their translated titles, keyed "0" to count-1.
		/// </summary>
		private string GuideList() {
			var blob = BlobAllocator.Blob(true);
			var guides = blob.FetchBlob("guides");
			var count = 0;
			foreach (var code in _unlocked) {
				var guide = GameContext.OnScreenGuidesDatabase.GetGuide(code);
				if (guide == null) {
					continue;
				}
				var entry = guides.FetchBlob(IntegerStrings.ToString(count));
				entry.SetString("code", guide.Code);
				entry.SetString("title", ClientContext.LanguageDatabase.GetTranslationString(guide.Code));
				count++;
			}
			guides.SetLong("count", count);
			var text = blob.ToString();
			Blob.Deallocate(ref blob);
			return text;
		}

		private void OnShow(string arg) {
			_active = true;
		}

		public void Hide() {
			if (!_open) {
				return;
			}

			_open = false;
			ClientContext.WebOverlayRenderer.Call("closeGuidesMenu");
		}

		private void OnHide(string arg) {
			if (!_active) {
				return;
			}

			_open = false;
			_active = false;
		}

		/// <summary>
		/// The page passes the code of the guide picked; only a seen guide opens.
		/// </summary>
		private void OnOpenGuide(string code) {
			if (!_unlocked.Contains(code)) {
				return;
			}
			Hide();
			ClientContext.OverlayController.OnScreenGuideController.Show(code);
		}

		/// <summary>
		/// Called with the player's seen guides on every player update; the page hears of it only
		/// when the set changed and the menu is open.
		/// </summary>
		public void UpdateUnlocks(HashSet<string> seenGuides) {
			if (seenGuides.Count == _unlocked.Count) {
				var same = true;
				foreach (var code in _unlocked) {
					if (!seenGuides.Contains(code)) {
						same = false;
						break;
					}
				}
				if (same) {
					return;
				}
			}

			_unlocked.Clear();
			_unlocked.AddRange(seenGuides);
			_unlocked.Sort(System.StringComparer.Ordinal);

			if (_open) {
				ClientContext.WebOverlayRenderer.Call("guidesMenuUpdate", GuideList());
			}
		}

		public void Refresh() {
			var open = _open;
			Reset();
			if (open) {
				Show();
			}
		}

		public void Reset() {
			_open = false;
			_active = false;
		}
	}
}
