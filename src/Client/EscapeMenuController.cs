/*
 * Opens and closes the in-game escape menu in the web overlay and routes its buttons to other
 * overlay controllers and the player facade. Show and Hide set _open, the overlay's callbacks set
 * _active, and input is captured and the game paused while either flag is set. The main-menu and
 * exit buttons only raise flags that outside code polls; OnWentToMainMenu clears the first, while
 * the exit flag is cleared only by Reset.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Player;
using Dornenor.Rendering;

namespace Dornenor.Client
{
	public class EscapeMenuController
	{
		private bool _open;
		private bool _goToMainMenu;
		private bool _exitRequested;
		private bool _active;

		public EscapeMenuController()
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

		public bool PauseGame()
		{
			return _open || _active;
		}

		public void Toggle()
		{
			if (_open)
				Hide();
			else
				Show();
		}

		private void Bind()
		{
			WebOverlayRenderer webOverlayRenderer = ClientContext.WebOverlayRenderer;
			webOverlayRenderer.Bind("onShowEscapeMenu", OnShow);
			webOverlayRenderer.Bind("onHideEscapeMenu", OnHide);
			webOverlayRenderer.Bind("hideAll_Esc", ClientContext.OverlayController.OnHideAll);
			webOverlayRenderer.Bind("showOptionsMenu", ShowOptions);
			webOverlayRenderer.Bind("returnHome", ReturnHome);
			webOverlayRenderer.Bind("showCharacterDesignerMenu", ShowCharacterDesigner);
			webOverlayRenderer.Bind("showJournal", ShowJournal);
			webOverlayRenderer.Bind("showGuidesMenu", ShowGuidesMenu);
			webOverlayRenderer.Bind("goToMainMenu", OnGoToMainMenu);
			webOverlayRenderer.Bind("exitGame", OnExitGame);
			webOverlayRenderer.Bind("showEscapeMenu", Show);
		}

		private void Show(string args)
		{
			Show(false);
		}

		/// <summary>
		/// Turns camera mode off. Teleport is disabled if the caller asks for it or the player
		/// cannot teleport. The designer flag uses bool.ToString, which yields "True" or "False",
		/// capitalised unlike the literals above.
		/// </summary>
		public void Show(bool disableTeleport=false)
		{
			if (_open) return;
			_open = true;
			Constants.CameraMode = false;
			WebOverlayRenderer webOverlayRenderer = ClientContext.WebOverlayRenderer;
			var t = "false";
			if(disableTeleport || ClientContext.PlayerFacade.PlayerCantTeleport()) t = "true";
			var singlePlayer = "false";
			if(ClientContext.IsSinglePlayer) singlePlayer = "true";
			webOverlayRenderer.Call("showEscapeMenu", t, singlePlayer);
			webOverlayRenderer.Call("showDornenorNetAddress", ClientContext.PlayerFacade.GetActiveDornenorNetAddress());
			webOverlayRenderer.Call("showCharacterDesignerInEscapeMenu", (!ClientContext.PlayerFacade.PlayerStatusEffects.Contains(PlayerStatusEffects.Transformed)).ToString());
			ClientContext.SoundManager.PlaySound("dornenor.sounds.ui.Menu.open");
		}

		/// <summary>
		/// Unlike the journal and guides entries, this leaves the escape menu open.
		/// </summary>
		private void ShowCharacterDesigner(string obj)
		{
			ClientContext.OverlayController.CharacterCreator.Show(false);
		}

		private void ShowJournal(string obj)
		{
			Hide();
			ClientContext.OverlayController.QuestLog.Show();
		}

		private void ShowGuidesMenu(string obj)
		{
			Hide();
			ClientContext.OverlayController.GuidesMenuController.Show();
		}

		private void OnShow(string arg)
		{
			if (_active) return;
			_active = true;
		}

		public void Hide()
		{
			if (!_open) return;
			_open = false;
			ClientContext.WebOverlayRenderer.Call("hideEscapeMenu");
		}

		/// <summary>
		/// Plays the close sound and resets the dialogue look timer, but only if the overlay had
		/// reported the menu shown.
		/// </summary>
		private void OnHide(string arg)
		{
			if (!_active) return;
			_active = false;
			_open = false;
			ClientContext.SoundManager.PlaySound("dornenor.sounds.ui.Menu.close");
			ClientContext.UserInput.ResetDialogueLookTimer();
		}

		/// <summary>
		/// Reset also clears the main-menu and exit flags; on reopening, teleport is allowed unless
		/// the player cannot teleport.
		/// </summary>
		public void Refresh()
		{
			bool open = _open;
			Reset();
			if (open)
				Show();
		}

		private static void ShowOptions(string arg)
		{
			ClientContext.OverlayController.Options.Show();
		}

		private static void ReturnHome(string arg)
		{
			ClientContext.PlayerFacade.ReturnHome();
		}

		private void OnGoToMainMenu(string arg)
		{
			GoToMainMenu();
		}

		private void GoToMainMenu()
		{
			_goToMainMenu = true;
		}

		public bool GoingToMainMenu()
		{
			return _goToMainMenu;
		}

		public void OnWentToMainMenu()
		{
			_goToMainMenu = false;
		}

		private void OnExitGame(string arg)
		{
			ExitGame();
		}

		private void ExitGame()
		{
			_exitRequested = true;
		}

		public bool ExitRequested()
		{
			return _exitRequested;
		}

		public void Reset()
		{
			_open = false;
			_active = false;
			_goToMainMenu = false;
			_exitRequested = false;
		}

		/// <summary>
		/// Sets both flags without waiting for onShowEscapeMenu, so input is captured and IsVisible
		/// is true at once.
		/// </summary>
		public void ShowControllerHint(bool initialShow)
		{
			WebOverlayRenderer webOverlayRenderer = ClientContext.WebOverlayRenderer;
			webOverlayRenderer.Call("showControlHints", initialShow.ToString());
			_open = true;
			_active = true;
		}

		public bool IsVisible()
		{
			return _open && _active;
		}
	}
}
