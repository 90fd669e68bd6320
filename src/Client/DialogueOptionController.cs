/*
 * Shows dialogue choices in the web overlay and manages the dialogue vignette and its continue
 * hint. ShowDialogueOptions builds the translated question and options from the player facade,
 * caches the JSON so Refresh can resend it, and asks the overlay to open. The overlay then
 * confirms through onShowDialogueOptions, and a chosen option is forwarded to the player facade.
 * UpdateVignette runs each timestep and shows the hint after a period with no action, while
 * RequestDialogueProgressHintHide defers hiding the hint to the next update.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Input;
using Dornenor.Rendering;
using Dornenor.Translation;

namespace Dornenor.Client
{
	public sealed class DialogueOptionController
	{
		private bool _open;
		private bool _active;
		private bool _vignette;
		/// <summary>
		/// Null until ShowDialogueOptions first runs; until then RefreshDisplay sends nothing.
		/// </summary>
		private string _cachedInitialiseOptions;
		/// <summary>
		/// Cleared by Reset, so only the first vignette showing after a Reset displays the hint
		/// immediately.
		/// </summary>
		private bool _shownFirstDialogueLock;
		private bool _showingHint;
		private bool _hintHideRequest;
		private bool _justShown;
		private Timestep _lastAction = Timestep.Null;

		public DialogueOptionController()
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

		private void RefreshDisplay()
		{
			if (_cachedInitialiseOptions != null) ClientContext.WebOverlayRenderer.Call("initialiseDialogueOptions", _cachedInitialiseOptions);
		}

		private void Bind()
		{
			WebOverlayRenderer r = ClientContext.WebOverlayRenderer;
			r.Bind("onShowDialogueOptions", OnShow);
			r.Bind("onHideDialogueOptions", OnHide);
			r.Bind("onSelectChoice", OnSelect);
			r.Bind("progressIntent", OnProgressIntent);
		}

		/// <summary>
		/// Keys are translated as "&lt;DialogueCode&gt;.&lt;key&gt;" and filled with their args;
		/// option i uses DialogueOptionArgs[i], so that list must be at least as long as the
		/// options.
		/// </summary>
		private void Initialise()
		{
			LanguageDatabase r = ClientContext.LanguageDatabase;
			Blob blob = BlobAllocator.Blob(true);
			string codeHeader = ClientContext.PlayerFacade.DialogueCode + ".";
			blob.SetBool("controller", ClientContext.InputSource.IsGamePadActive());
			blob.SetString("question", ClientContext.PlayerFacade.DialogueQuestionArgs.Format(r.GetTranslationString(codeHeader + ClientContext.PlayerFacade.DialogueQuestion)));
			var options = ClientContext.PlayerFacade.DialogueOptions;
			var dialogueOptionArgs = ClientContext.PlayerFacade.DialogueOptionArgs;
			for (int i = 0; i < options.Count; i++)
			{
				blob.SetString(IntegerStrings.ToString(i), dialogueOptionArgs[i].Format(r.GetTranslationString(codeHeader + options[i])));
			}
			blob.SetLong("count", options.Count);
			_cachedInitialiseOptions = blob.ToString();
			Blob.Deallocate(ref blob);
			RefreshDisplay();
		}

		private void OnShow(string arg)
		{
			_active = true;
		}

		public void ShowDialogueOptions()
		{
			Initialise();
			Show();
		}

		private void Show()
		{
			if (_open) return;
			_open = true;
			ClientContext.WebOverlayRenderer.Call("openDialogueOptions");
		}

		/// <summary>
		/// Choices are ignored until the overlay has confirmed the options are shown.
		/// </summary>
		private void OnSelect(string arg)
		{
			if (!_active) return;
			Blob blob = BlobAllocator.Blob(true);
			blob.ReadJson(arg);
			int choice = (int)blob.GetLong("choice");
			Blob.Deallocate(ref blob);
			ClientContext.PlayerFacade.SendDialogueChoice(choice);
		}

		private void OnHide(string arg)
		{
			if (!_active) return;
			_open = false;
			_active = false;
		}

		public void Hide()
		{
			if (!_open) return;
			_open = false;
			ClientContext.WebOverlayRenderer.Call("closeDialogueOptions");
		}

		public void Reset()
		{
			_open = false;
			_active = false;
			_shownFirstDialogueLock = false;
		}

		/// <summary>
		/// Because Reset cleared the first-lock flag, showing the vignette again here displays the
		/// hint at once.
		/// </summary>
		public void Refresh()
		{
			bool open = _open;
			Reset();
			RefreshDisplay();
			if (open) Show();
			if (_vignette) SetDisplayDialogueVignette(true);
		}

		/// <summary>
		/// _justShown restarts the idle timer on the first step after the vignette appears, and a
		/// hide request restarts it after hiding. Once the delay passes with no hint showing, open
		/// options only restart the timer; otherwise the hint appears.
		/// </summary>
		public void UpdateVignette(Timestep step)
		{
			if (!_vignette) return;
			if (_justShown)
			{
				_justShown = false;
				_lastAction = step;
			}
			if (_hintHideRequest)
			{
				HideDialogueProgressHint();
				_lastAction = step;
				_hintHideRequest = false;
			}
			if (step > _lastAction + Constants.DialogueProgressHintDelay && !_showingHint)
			{
				if (_open)
				{
					_lastAction = step;
				}
				else
				{
					_showingHint = true;
					ShowProgressHint();
				}
			}
		}

		public void SetDisplayDialogueVignette(bool display)
		{
			WebOverlayRenderer webOverlayRenderer = ClientContext.WebOverlayRenderer;
			_vignette = display;
			if (display)
			{
				webOverlayRenderer.Call("showDialogueVignette");
				_justShown = true;
				if (!_shownFirstDialogueLock)
				{
					_shownFirstDialogueLock = true;
					_showingHint = true;
					ShowProgressHint();
				}
			}
			else
			{
				webOverlayRenderer.Call("hideDialogueVignette");
				HideDialogueProgressHint();
			}
		}

		/// <summary>
		/// Does not set _showingHint itself; callers set it so HideDialogueProgressHint knows there
		/// is something to hide.
		/// </summary>
		public void ShowProgressHint()
		{
			WebOverlayRenderer r = ClientContext.WebOverlayRenderer;
			Blob blob = BlobAllocator.Blob(true);
			ControlHintContext context;
			ClientContext.InputSource.TryGetControlHintContext(GameLogicalButton.Alt, "dornenor.controlHint.dialogue.Continue.On", out context);
			context.ToBlob(blob.FetchBlob("controlHintOn"));
			ClientContext.InputSource.TryGetControlHintContext(GameLogicalButton.Alt, "dornenor.controlHint.dialogue.Continue.Off", out context);
			context.ToBlob(blob.FetchBlob("controlHintOff"));
			r.Call("showDialogueProgressHint", blob.ToString());
			Blob.Deallocate(ref blob);
		}

		public void RequestDialogueProgressHintHide()
		{
			_hintHideRequest = true;
		}

		private void HideDialogueProgressHint()
		{
			if (!_showingHint) return;
			ClientContext.WebOverlayRenderer.Call("hideDialogueProgressHint");
			_showingHint = false;
		}

		public bool VignetteDisplayed()
		{
			return _vignette;
		}

		public void OnProgressIntent(string args)
		{
			Blob blob = BlobAllocator.Blob(true);
			blob.SetString("action", "dialogueProgressIntent");
			ClientContext.OverlayController.AddCommand(blob);
		}
	}
}
