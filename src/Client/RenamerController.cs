/*
 * Controls the overlay's rename dialog for either the player's nickname or an animal entity. Show
 * records the target and opens the dialog. The overlay then calls back "renamerRename" with JSON
 * text, and OnRename turns that into a command for OverlayController. Showing follows the same
 * pattern as the recipe book: _open is set on request and _active on the overlay's confirmation.
 */
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Client {
	public class RenamerController {
		private bool _open;
		private bool _active;
		private bool _textFilterSelected;

		private int _hovering = -1;
		private EntityId _currentId = EntityId.NullEntityId;
		private string _currentName = "";

		/// <summary>
		/// Chooses which command OnRename builds.
		/// </summary>
		private bool _player = false;

		public RenamerController() {
			Bind();
		}

		public bool IsTextFilterFocused() {
			return _textFilterSelected;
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
			var overlay = ClientContext.WebOverlayRenderer;

			overlay.Bind("onShowRenamer", OnShow);
			overlay.Bind("onHideRenamer", OnHide);
			overlay.Bind("renamerRename", OnRename);
			overlay.Bind("setRenamerTextFilterSelected", SetTextFilterSelected);
		}

		private void SetTextFilterSelected(string args) {
			_textFilterSelected = bool.Parse(args);
		}

		private void OnRename(string args) {
			var blob = Plukit.Base.BlobAllocator.Blob(true);
			blob.ReadJson(args);

			var name = blob.GetString("text");
			Plukit.Base.Blob.Deallocate(ref blob);

			var reply = Plukit.Base.BlobAllocator.Blob(true);

			// Player renames send changeNickname with an item flag; others send renameAnimal with
			// the stored entity id.
			if (_player) {
				reply.SetString("action", "changeNickname");
				reply.SetString("name", name);
				reply.SetBool("item", true);
			}
			else {
				reply.SetString("action", "renameAnimal");
				reply.SetString("name", name);
				reply.SetLong("id", _currentId.Id);
			}

			ClientContext.OverlayController.AddCommand(reply);
		}

		public void Show(EntityId id, string name, bool player) {
			// A Show while open is ignored, keeping the first target.
			if (_open) return;

			_open = true;
			_currentId = id;
			_currentName = name;
			_player = player;

			var overlay = ClientContext.WebOverlayRenderer;
			overlay.Call("openRenamer", name);
		}

		public void Update() {
			if (!_open || !_active) {
			}
		}

		private void OnShow(string arg) {
			_active = true;
		}

		public void Hide() {
			if (!_open) return;

			_open = false;

			var overlay = ClientContext.WebOverlayRenderer;
			overlay.Call("closeRenamer");
		}

		private void OnHide(string arg) {
			if (!_active) return;

			_open = false;
			_active = false;
			// Clears the target so a later rename cannot hit a stale entity.
			_player = false;

			_currentName = "";
			_currentId = EntityId.NullEntityId;
		}

		public void Refresh() {
			var show = _open;

			Reset();

			// Reopens with the target and name stored at open time, since Reset cleared _open.
			if (show) Show(_currentId, _currentName, _player);
		}

		public void Reset() {
			_open = false;
			_active = false;
		}

		public bool IsHovering() {
			return !(_hovering == -1);
		}

		public int HoverSource() {
			return _hovering;
		}
	}
}
