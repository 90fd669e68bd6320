/*
 * Runs a fishing minigame in the web overlay. It turns fishing commands polled from the universe
 * into overlay calls, and reports the overlay's result back through the player facade. For a Show
 * command, Initialise builds a blob of strings and button hint classes, caches its JSON text,
 * sends it to the overlay and then opens the overlay. The overlay replies through bound callbacks:
 * onShowFishing marks the game active, onHideFishing clears the state, and onSuccess or onFailure
 * sends the result. _open records the open request, _active records the overlay's confirmation,
 * and _paused follows the universe pause state.
 */
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Gatherables;
using Dornenor.Input;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Client {
	public sealed class FishingController
	{
		/// <summary>
		/// Set by Show and cleared by Hide, OnHide or Reset, so it is true from the request onward,
		/// before the overlay confirms.
		/// </summary>
		private bool _open;
		/// <summary>
		/// True only after the overlay calls onShowFishing; OnHide ignores hide events until then.
		/// </summary>
		private bool _active;
		private bool _paused;

		/// <summary>
		/// JSON text of the last Initialise blob, which RefreshDisplay sends again; null until the
		/// first Initialise.
		/// </summary>
		private string _cachedInitialiseFishing;

		/// <summary>
		/// Main button state last sent to the overlay; Update compares against it so only changes
		/// are forwarded.
		/// </summary>
		private bool _prevMainDown;

		public FishingController()
		{
			Bind();
		}

		public bool IsOpen()
		{
			return _open;
		}

		/// <summary>
		/// Input is captured both while the open request is pending and while the overlay reports
		/// itself active.
		/// </summary>
		public bool CaptureInput()
		{
			return _open || _active;
		}

		private void RefreshDisplay()
		{
			if(_cachedInitialiseFishing != null) {
				ClientContext.WebOverlayRenderer.Call("initialiseFishing", _cachedInitialiseFishing);
			}
		}

		private void Bind()
		{
			var renderer = ClientContext.WebOverlayRenderer;
			renderer.Bind("onShowFishing", OnShow);
			renderer.Bind("onHideFishing", OnHide);
			renderer.Bind("onFailure", OnFailure);
			renderer.Bind("onSuccess", OnSuccess);
			renderer.Bind("sendButtonState", SendButtonState);
		}

		public void Initialise(Blob blob)
		{
			var inputSource = ClientContext.InputSource;
			// Candidates are rods whose config carries a FishingComponent; one is picked at random
			// and supplies only the success message.
			var fishingConfigs = GameContext.ItemDatabase.GetConfigsByKind("dornenor.item.Rod").Where(x => x.Value.Components.Contains<FishingComponent>()).ToList();

			// With no qualifying rod only an empty successString is set, and reelString and
			// releaseString are left out of the blob.
			if(fishingConfigs.Count <= 0) {
				blob.SetString("successString", "");
			} else {
				var rand = GameContext.RandomSource;
				var config = fishingConfigs[rand.Next(fishingConfigs.Count)];
				var reel = string.Empty;

				// The loop skips controller mappings and stops at the first other mapping, adding
				// the mouse reel hint only if that mapping is a mouse. For example, mouse then
				// keyboard gives the mouse text, but keyboard then mouse leaves reel empty.
				if(!inputSource.IsGamePadActive()) {
					foreach(var mapping in inputSource.ControlBindings.MappingForGameLogicalButton(GameLogicalButton.Main)) {
						if(mapping.Source == InputMappingSource.Controller) {
							continue;
						}
						if(mapping.Source == InputMappingSource.Mouse) {
							reel = ClientContext.LanguageDatabase.GetTranslationString("fishing.message.Reel.Mouse");
						}
						break;
					}
				}

				var successConfig = config.Value.Components.Get<FishingComponent>();
				var successTranslations = successConfig.SuccessTranslations;
				// An empty SuccessTranslations list gives an empty string instead of indexing into
				// the list; otherwise one code is drawn from the same random source as the rod.
				blob.SetString("successString", successTranslations.Count <= 0 ? "" : ClientContext.LanguageDatabase.GetTranslationString(successTranslations[rand.Next(successTranslations.Count)]));
				blob.SetString("reelString", string.Format(ClientContext.LanguageDatabase.GetTranslationString("fishing.message.Reel"), inputSource.Translate(GameLogicalButton.Main), reel));
				blob.SetString("releaseString", ClientContext.LanguageDatabase.GetTranslationString("fishing.message.Release"));
			}

			// Set whether or not a rod was found.
			blob.SetDouble("tensionMultiplier", Constants.FishingTimeout);

			// Each of the three hint lookups falls back to an empty context, so all three class
			// keys are always written. The label comes from the first of Normal, Pressed and
			// Released that has a non-empty translation.
			if(!inputSource.TryGetControlHintContext(GameLogicalButton.Main, "dornenor.controlHint.fishing.Normal", out var context)) {
				context = ControlHintContext.CreateFromTranslation(null, "", "");
			}
			blob.SetString("buttonNormalClass", context.Class);
			var translation = context.Translation;

			if(!inputSource.TryGetControlHintContext(GameLogicalButton.Main, "dornenor.controlHint.fishing.Pressed", out context)) {
				context = ControlHintContext.CreateFromTranslation(null, "", "");
			}
			blob.SetString("buttonPressedClass", context.Class);
			if(string.IsNullOrEmpty(translation)) {
				translation = context.Translation;
			}

			if(!inputSource.TryGetControlHintContext(GameLogicalButton.Main, "dornenor.controlHint.fishing.Released", out context)) {
				context = ControlHintContext.CreateFromTranslation(null, "", "");
			}
			blob.SetString("buttonReleasedClass", context.Class);
			if(string.IsNullOrEmpty(translation)) {
				translation = context.Translation;
			}
			blob.SetString("buttonTranslation", translation);
			// Only the string is kept, because Update deallocates the blob right after
			// HandleCommand returns.
			_cachedInitialiseFishing = blob.ToString();
			RefreshDisplay();
		}

		/// <summary>
		/// Confirmation from the overlay that it has opened. Sending the current Main state at once
		/// means the overlay does not start from a stale button state.
		/// </summary>
		private void OnShow(string arg)
		{
			_active = true;
			_paused = false;
			SendButtonState("");
		}

		public void Show()
		{
			if(_open) {
				return;
			}

			_open = true;

			var renderer = ClientContext.WebOverlayRenderer;
			renderer.Call("openFishing");
		}

		/// <summary>
		/// Ignored until onShowFishing has arrived, so an early hide event does not clear _open.
		/// </summary>
		private void OnHide(string arg)
		{
			if(!_active) {
				return;
			}

			_open = false;
			_active = false;
			_paused = false;
		}

		/// <summary>
		/// The _paused guard means the overlay gets one pauseFishing for each pause; Resume mirrors
		/// this with resumeFishing.
		/// </summary>
		public void Pause()
		{
			if(_paused) {
				return;
			}
			_paused = true;

			ClientContext.WebOverlayRenderer.Call("pauseFishing");
		}

		public void Resume()
		{
			if(!_paused) {
				return;
			}
			_paused = false;

			ClientContext.WebOverlayRenderer.Call("resumeFishing");
		}

		private static void OnFailure(string arg)
		{
			ClientContext.PlayerFacade.SendFishingResult(false);
		}

		private static void OnSuccess(string arg)
		{
			ClientContext.PlayerFacade.SendFishingResult(true);
		}

		/// <summary>
		/// The overlay can also call this to resync. Storing the sampled state stops Update from
		/// resending the same change.
		/// </summary>
		private void SendButtonState(string arg)
		{
			_prevMainDown = ClientContext.InputSource.IsGameDown(GameLogicalButton.Main);
			var js = ClientContext.WebOverlayRenderer;
			if(_prevMainDown) {
				js.Call("fishingButtonDown");
			} else {
				js.Call("fishingButtonUp");
			}
		}

		public void Hide()
		{
			if(!_open) {
				return;
			}
			_open = false;

			var renderer = ClientContext.WebOverlayRenderer;
			renderer.Call("closeFishing");
		}

		public void Reset()
		{
			_open = false;
			_active = false;
			_paused = false;
		}

		/// <summary>
		/// Reset clears _open so that Show passes its guard; the cached setup is sent again before
		/// the overlay is reopened.
		/// </summary>
		public void Refresh()
		{
			bool open = _open;
			Reset();
			RefreshDisplay();
			if(open) {
				Show();
			}
		}

		/// <summary>
		/// For Show, the overlay data is initialised before selfie mode is exited and the overlay
		/// opened. Hide only requests closing, and the flags clear when the overlay calls back.
		/// </summary>
		private void HandleCommand(FishingManager.FishingData data)
		{
			switch(data.Command) {
				case FishingManager.FishingCommand.Show:
					Initialise(data.Data);
					ClientContext.UserInput.ExitSelfieMode();
					Show();
					break;
				case FishingManager.FishingCommand.Hide:
					Hide();
					break;
			}
		}

		public void Update(EntityId playerId, Universe universe)
		{
			// Each command's blob is freed after it is handled, so nothing may keep a reference to
			// it.
			while(universe.PollFishingCommand(playerId, out var data)) {
				HandleCommand(data);
				if(data.Data != null) {
					Blob.Deallocate(ref data.Data);
				}
			}

			// Pausing requires a confirmed game. Resuming also requires _open, so a game closed
			// during the pause is not resumed.
			if(universe.IsGamePaused()) {
				if(_active) {
					Pause();
				}
			} else {
				if(_paused && _open) {
					Resume();
				}
			}

			// Edge detection: the stored state flips on each change. While paused the change is
			// recorded but not sent, so after Resume only later changes reach the overlay.
			if(ClientContext.InputSource.IsGameDown(GameLogicalButton.Main) != _prevMainDown) {
				_prevMainDown = !_prevMainDown;
				if(_paused) {
					return;
				}
				var js = ClientContext.WebOverlayRenderer;
				if(_prevMainDown) {
					js.Call("fishingButtonDown");
				} else {
					js.Call("fishingButtonUp");
				}
			}
		}
	}
}
