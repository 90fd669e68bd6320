using Plukit.Base;
using Dornenor.Input;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Client.MiniGame {
	/// <summary>
	/// Runs the arcade mini-game page that a game machine opens. The game itself plays in the
	/// page; this side opens and closes it, pauses it with the game (night transitions, pause
	/// menu) and forwards the Main button, as fishing does. _open means the host requested it,
	/// _active that the page confirmed it, _paused mirrors the pause sent.
	/// </summary>
	public sealed class MiniGameController
	{
		private bool _open;
		private bool _active;
		private bool _paused;

		/// <summary>
		/// Last Main button state sent to the page; only changes are forwarded.
		/// </summary>
		private bool _prevMainDown;

		public MiniGameController()
		{
			Bind();
		}

		public bool IsOpen()
		{
			return _open;
		}

		public bool CaptureInput()
		{
			return _open || _active;
		}

		private void Bind()
		{
			var renderer = ClientContext.WebOverlayRenderer;
			renderer.Bind("onShowMiniGame", OnShow);
			renderer.Bind("onHideMiniGame", OnHide);
			renderer.Bind("sendMiniGameButtonState", SendButtonState);
		}

		public void Show()
		{
			if(_open) {
				return;
			}

			_open = true;
			// Selfie mode is left before the game opens, as for fishing.
			ClientContext.UserInput.ExitSelfieMode();

			var renderer = ClientContext.WebOverlayRenderer;
			renderer.Call("openMiniGame", Translations());
		}

		/// <summary>
		/// The page's labels and the button that plays, in the player's language and bindings.
		/// </summary>
		private static string Translations()
		{
			var blob = BlobAllocator.Blob(true);
			blob.SetString("buttonTranslation", ClientContext.InputSource.Translate(GameLogicalButton.Main));
			blob.SetString("exitTranslation", ClientContext.InputSource.GetCancelTranslation());
			var text = blob.ToString();
			Blob.Deallocate(ref blob);
			return text;
		}

		private void OnShow(string arg)
		{
			_active = true;
			_paused = false;
			SendButtonState("");
		}

		private void OnHide(string arg)
		{
			if(!_active) {
				return;
			}

			_open = false;
			_active = false;
			_paused = false;
		}

		public void Pause()
		{
			if(_paused) {
				return;
			}
			_paused = true;

			ClientContext.WebOverlayRenderer.Call("pauseMiniGame");
		}

		public void Resume()
		{
			if(!_paused) {
				return;
			}
			_paused = false;

			ClientContext.WebOverlayRenderer.Call("resumeMiniGame");
		}

		private void SendButtonState(string arg)
		{
			_prevMainDown = ClientContext.InputSource.IsGameDown(GameLogicalButton.Main);
			ClientContext.WebOverlayRenderer.Call(_prevMainDown ? "miniGameButtonDown" : "miniGameButtonUp");
		}

		public void Hide()
		{
			if(!_open) {
				return;
			}
			_open = false;

			ClientContext.WebOverlayRenderer.Call("closeMiniGame");
		}

		public void Reset()
		{
			_open = false;
			_active = false;
			_paused = false;
		}

		public void Refresh()
		{
			bool open = _open;
			Reset();
			if(open) {
				Show();
			}
		}

		/// <summary>
		/// Follows the game's pause while open, and sends Main button edges unless paused.
		/// </summary>
		public void Update(EntityId playerId, Universe universe)
		{
			if(!_open) {
				return;
			}

			if(universe.IsGamePaused()) {
				if(_active) {
					Pause();
				}
			} else if(_paused) {
				Resume();
			}

			if(ClientContext.InputSource.IsGameDown(GameLogicalButton.Main) != _prevMainDown) {
				_prevMainDown = !_prevMainDown;
				if(_paused) {
					return;
				}
				ClientContext.WebOverlayRenderer.Call(_prevMainDown ? "miniGameButtonDown" : "miniGameButtonUp");
			}
		}
	}
}
