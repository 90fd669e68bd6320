/*
 * Drives the night transition screen in the web overlay: a tip, a season calendar with festival
 * days, a time-skip overlay, and a handshake for closing. SetupNightTransition builds and caches
 * the screen data, and ShowNightTransition sends it and opens the screen. AllowHideNightTransition
 * then shows a continue prompt; after that the overlay's hide request sets the flag that
 * CloseRequested returns, and HideNightTransition closes the screen. _open records the request and
 * _active the overlay's confirmation. The overlay's onHide call ends the cycle by clearing the
 * faint request and triggering new-day mail.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Input;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Client
{
	public class InterruptionOverlayController
	{
		private bool _open;
		private bool _active;
		/// <summary>
		/// Set only by the overlay's hide request after the prompt is shown; cleared by a new setup
		/// and by HideNightTransition.
		/// </summary>
		private bool _closeRequested;
		/// <summary>
		/// Until the continue prompt is shown, hide requests from the overlay are ignored and
		/// PauseGame returns false.
		/// </summary>
		private bool _shownCloseButton;
		private bool _shownTimeSkipOverlay;

		/// <summary>
		/// Screen data from SetupNightTransition, sent on each ShowNightTransition; null before
		/// setup and after CleanupOldSession.
		/// </summary>
		private string _cachedData;

		public InterruptionOverlayController()
		{
			Bind();
		}

		public bool CloseRequested()
		{
			return _closeRequested;
		}

		public bool IsOpen()
		{
			return _open;
		}

		public bool IsActive()
		{
			return _active;
		}

		public bool IsVisible()
		{
			return _open && _active;
		}

		public bool ShownTimeSkipOverlay()
		{
			return _shownTimeSkipOverlay;
		}

		/// <summary>
		/// The time-skip overlay captures input by itself, even before the night screen opens.
		/// </summary>
		public bool CaptureInput()
		{
			return _active || _open || _shownTimeSkipOverlay;
		}

		/// <summary>
		/// Pauses only after the continue prompt is up, while the screen is requested or confirmed.
		/// </summary>
		public bool PauseGame()
		{
			return _shownCloseButton && (_active || _open);
		}

		private void Bind()
		{
			var renderer = ClientContext.WebOverlayRenderer;
			renderer.Bind("onShowInterruptionOverlay", OnShow);
			renderer.Bind("onHideInterruptionOverlay", OnHide);
			renderer.Bind("requestNewNightTransitionHint", RequestNewHint);
			renderer.Bind("requestHideNightTransition", OnRequestHide);
		}

		public void Update(Timestep timestep)
		{
		}

		/// <summary>
		/// Ignored while the screen is open, so the data already shown is not replaced. The season
		/// index is whole seasons elapsed modulo 4, and currentDay is the remainder; for example,
		/// day DaysPerSeason*5+3 gives season index 1 and day 3.
		/// </summary>
		public void SetupNightTransition(int targetDay, HashSet<int> festDays)
		{
			if(_open) {
				return;
			}
			
			var tipCodes = ClientContext.NightTransitionTipCodes;

			int tipIndex = GameContext.RandomSource.Next(tipCodes.Length);
			var data = BlobAllocator.Blob(true);
			data.SetString("text", ClientContext.LanguageDatabase.GetTranslationString(tipCodes[tipIndex]));
			data.SetLong("hintNumber", tipIndex);
			int seasonIndex = targetDay / Constants.DaysPerSeason % 4;
			var season = SeasonHelper.FromInt(seasonIndex);
			data.SetString("season", ClientContext.LanguageDatabase.GetTranslationString(SeasonHelper.GetCode(season)));
			data.SetLong("days", Constants.DaysPerSeason);
			data.SetLong("currentDay", targetDay % Constants.DaysPerSeason);
			// Each festival day becomes a key of a nested object set to true, for example
			// {"festivalDays":{"7":true}}.
			var festivalDays = data.FetchBlob("festivalDays");
			foreach (int day in festDays) {
				festivalDays.SetBool(IntegerStrings.ToString(day), true);
			}
			_cachedData = data.ToString();
			_closeRequested = false;
			Blob.Deallocate(ref data);
		}

		private static void RequestNewHint(string args)
		{
			// A non-numeric args makes int.Parse throw. The number is passed through Wrap(0,
			// Length) before it indexes the tip list.
			int id = int.Parse(args);

			var tipCodes = ClientContext.NightTransitionTipCodes;
			id = id.Wrap(0, tipCodes.Length);

			var blob = BlobAllocator.Blob(true);
			blob.SetString("text", ClientContext.LanguageDatabase.GetTranslationString(tipCodes[id]));
			blob.SetLong("hintNumber", id);

			var renderer = ClientContext.WebOverlayRenderer;
			renderer.Call("changeNightTransitionHint", blob.ToString());

			Blob.Deallocate(ref blob);
		}

		public void ShowNightTransition()
		{
			// Refuses while the screen is requested or still confirmed, so it cannot reopen until
			// the overlay's own hide has arrived.
			if(_open || _active) {
				return;
			}

			_open = true;

			if(!_shownTimeSkipOverlay) {
				ShowTimeSkipOverlay();
			}

			var renderer = ClientContext.WebOverlayRenderer;
			renderer.Call("setNightTransitionInfo", _cachedData);
			renderer.Call("showNightTransition");

			// Every showing starts without the continue prompt.
			_shownCloseButton = false;
		}

		public void ShowTimeSkipOverlay()
		{
			if(_shownTimeSkipOverlay) {
				return;
			}

			_shownTimeSkipOverlay = true;
			var renderer = ClientContext.WebOverlayRenderer;
			renderer.Call("showTimeSkipOverlay");
		}

		private void OnShow(string arg)
		{
			_active = true;
		}

		/// <summary>
		/// Ignored until AllowHideNightTransition has run.
		/// </summary>
		private void OnRequestHide(string arg)
		{
			if(!_shownCloseButton) {
				return;
			}

			_closeRequested = true;
		}

		public void AllowHideNightTransition()
		{
			if(_shownCloseButton) {
				return;
			}
			
			var renderer = ClientContext.WebOverlayRenderer;

			// The continue button text and the Accept button translation become format arguments 0
			// and 1.
			string text = string.Format(ClientContext.LanguageDatabase.GetTranslationString("dornenor.nightTransition.PressToContinue"), ClientContext.LanguageDatabase.GetTranslationString("dornenor.nightTransition.PressContinueButton"),
				ClientContext.InputSource.Translate(InterfaceLogicalButton.Accept));
			renderer.Call("setNightTransitionCanBeClosed", text);
			_shownCloseButton = true;
			ClientContext.SoundManager.PlaySound("dornenor.sounds.ui.NightTranision.end");
		}

		/// <summary>
		/// Closes the screen, resets facade state for each dialog that is not open, and resumes
		/// fishing or the minigame if open. _active stays set until the overlay's onHide arrives.
		/// </summary>
		public void HideNightTransition()
		{
			if(!_open) {
				return;
			}

			_open = false;
			_closeRequested = false;
			
			var renderer = ClientContext.WebOverlayRenderer;
			renderer.Call("hideNightTransition");
			if (!ClientContext.OverlayController.CharacterCreator.IsOpen()) {
				ClientContext.PlayerFacade.ResetVanity();
			}
			if(!ClientContext.OverlayController.Wardrobe.IsOpen()) {
				ClientContext.PlayerFacade.ResetWardrobe();
			}
			if(!ClientContext.OverlayController.Mailbox.IsOpen()) {
				ClientContext.PlayerFacade.ResetMailbox();
			}
			if(!ClientContext.OverlayController.ShippingCatalogue.IsOpen()) {
				ClientContext.PlayerFacade.ResetShippingCatalogue();
			}
			if(!ClientContext.OverlayController.TotemRequirements.IsOpen()) {
				ClientContext.PlayerFacade.CloseTotemRequirements();
			}
			if(ClientContext.OverlayController.Fishing.IsOpen()) {
				ClientContext.OverlayController.Fishing.Resume();
			}
			if(ClientContext.OverlayController.MiniGameController.IsOpen()) {
				ClientContext.OverlayController.MiniGameController.Resume();
			}
			_shownCloseButton = false;
			_shownTimeSkipOverlay = false;
			ClientContext.PlayerFacade.ExitSleepRequest();
			ClientContext.OverlayController.Notifications.HideSleepNotifs();
		}

		/// <summary>
		/// Confirmation from the overlay that it has hidden; ignored unless the show was confirmed
		/// first.
		/// </summary>
		private void OnHide(string arg)
		{
			if (!_active) {
				return;
			}
			
			_open = false;
			_active = false;
			_shownTimeSkipOverlay = false;
			ClientContext.PlayerFacade.ToggleFaintRequest(false);
			ClientContext.OverlayController.Clock.TriggerNewDayMail();
		}

		public void Refresh()
		{
			// Reset clears _open and _shownTimeSkipOverlay, so ShowNightTransition passes its
			// guard and shows the time-skip overlay again with the cached data.
			bool wasOpen = _open;
			Reset();
			if(wasOpen) {
				ShowNightTransition();
			}
		}

		public void Reset()
		{
			_open = false;
			_active = false;
			_shownTimeSkipOverlay = false;
		}

		public void CleanupOldSession()
		{
			// Must run before Reset, because HideNightTransition returns early once _open is
			// false.
			if(_open) {
				HideNightTransition();
			}

			Reset();

			_closeRequested = false;
			_shownCloseButton = false;
			_shownTimeSkipOverlay = false;
			_cachedData = null;
		}
	}
}
