/*
 * Connects an options screen drawn by the web overlay to the client's option processor and key
 * bindings. The constructor registers named overlay callbacks. Each handler applies its change
 * through ClientContext services and pushes a fresh JSON snapshot back through "setupAllOptions".
 * Two flags track visibility: _open is set when game code calls Show, and _active is set when the
 * overlay reports "onShowOptions"; many handlers require both. Rebinding a key is a small state
 * machine: a binding press records the target button and mapping and releases overlay input, then
 * Update polls the input source each frame until a mapping is accepted or cancel is pressed.
 */
using System;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Input;
using Dornenor.Rendering;

namespace Dornenor.Client
{
    public class OptionsController
    {
        /// <summary>
        /// Set by Show and cleared by Hide, OnHide and Reset, so it is already true before the
        /// overlay confirms it has appeared.
        /// </summary>
        private bool _open;

        /// <summary>
        /// Options snapshot taken on each Show, which CancelChanges reapplies; the old blob is
        /// deallocated before it is replaced.
        /// </summary>
        private Blob _optionsBackup;
        /// <summary>
        /// Last options snapshot that Update compares against; this controller owns it and
        /// deallocates it before each replacement.
        /// </summary>
        private Blob _currentOptions;

        /// <summary>
        /// True only between the overlay's onShowOptions and onHideOptions callbacks, or until
        /// Reset.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Set when ProcessChange stores a snapshot without resending, so that Update restarts its
        /// 5-second timer from the current frame.
        /// </summary>
        private bool _updated;
        private TimeSpan _lastUpdate;

        /// <summary>
        /// Selection state filled by OnOptionBindingPress and read by HandleBindingInputChecks
        /// while a binding wait is active.
        /// </summary>
        private bool _isGameplayLogicSelected;
        private bool _isControllerSelected;
        private GameLogicalButton _selectedGameButton;
        private InterfaceLogicalButton _selectedInterfaceButton;
        private InputMapping _selectedMapping;
        /// <summary>
        /// True when the overlay sent an existing mapping, so the new input replaces it and cancel
        /// removes it; false when only a modality string was sent, so a mapping is added.
        /// </summary>
        private bool _replaceMode;
        private bool _awaitingBindingInput;

        /// <summary>
        /// Callbacks are registered immediately, so ClientContext.WebOverlayRenderer must already
        /// exist when this is constructed.
        /// </summary>
        public OptionsController()
        {
            Bind();
        }

        public void Update(GameTime gameTime)
        {
            if (!_open) return;

            if (_open)
            {
                HandleBindingInputChecks();
            }

            // After ProcessChange skipped a resend, the periodic check waits a full 5 seconds from
            // this frame.
            if (_updated)
            {
                _lastUpdate = gameTime.TotalGameTime;
                _updated = false;
            }

            // For example, with _lastUpdate at 10 s the check runs on the first frame past 15 s.
            // The fresh blob either becomes _currentOptions, with ownership moving here, or is
            // deallocated, and only a differing snapshot is sent.
            if (gameTime.TotalGameTime > _lastUpdate + TimeSpan.FromSeconds(5.0))
            {
                Blob currentBlob = ClientContext.OptionProcessor.GetAllOptions();
                if (_currentOptions == null || !_currentOptions.BlobEquals(currentBlob))
                {
                    if (_currentOptions != null)
                        Blob.Deallocate(ref _currentOptions);

                    _currentOptions = currentBlob;
                    SendOptions();
                }
                else
                {
                    Blob.Deallocate(ref currentBlob);
                }

                // The timer restarts after every check, whether or not anything was sent.
                _lastUpdate = gameTime.TotalGameTime;
            }
        }

        public bool IsOpen()
        {
            return _open;
        }

        public bool IsVisible()
        {
            return _open && _active;
        }

        /// <summary>
        /// True while either flag is set, which covers the gap after Show before onShowOptions
        /// arrives and the gap after Hide before onHideOptions arrives.
        /// </summary>
        public bool CaptureInput()
        {
            return _open || _active;
        }

        public bool PauseGame()
        {
            return _open || _active;
        }

        /// <summary>
        /// Each name is a callback the overlay can invoke with one string argument, which most
        /// handlers parse as JSON.
        /// </summary>
        private void Bind()
        {
            WebOverlayRenderer webOverlayRenderer = ClientContext.WebOverlayRenderer;

            webOverlayRenderer.Bind("setOption", ProcessChange);
            webOverlayRenderer.Bind("optionButtonPress", ProcessOptionButtonPress);
            webOverlayRenderer.Bind("optionBindingPress", OptionBindingPress);
            webOverlayRenderer.Bind("optionBindingModalPress", OptionBindingModalPress);
            webOverlayRenderer.Bind("onShowOptions", OnShow);
            webOverlayRenderer.Bind("onHideOptions", OnHide);
            webOverlayRenderer.Bind("resetOptions", OnReset);
            webOverlayRenderer.Bind("cancelOptionChanges", OnCancelChanges);
            webOverlayRenderer.Bind("updateLanguage", UpdateLanguage);
            webOverlayRenderer.Bind("getCategoryTranslations", GetCategoryTranslations);
            webOverlayRenderer.Bind("requestOptions", RequestOptions);
        }

        /// <summary>
        /// Answers an overlay request even while _open is false, and includes key bindings.
        /// </summary>
        private void RequestOptions(string obj)
        {
            InnerSendOptions(false);
        }

        /// <summary>
        /// Repeat calls are ignored. The backup is retaken so Cancel returns to the state at this
        /// opening, and the device scans run before the snapshot is built and sent; _active stays
        /// false until the overlay calls back.
        /// </summary>
        public void Show()
        {
            if (_open) return;

            _open = true;

            if (_optionsBackup != null)
                Blob.Deallocate(ref _optionsBackup);
            _optionsBackup = ClientContext.OptionProcessor.GetAllOptions();

            WebOverlayRenderer webOverlayRenderer = ClientContext.WebOverlayRenderer;
            if (ClientContext.InputSource != null)
                ClientContext.InputSource.ScanDevices();
            ClientContext.SoundManager.CheckAudioDevice();
            SendOptions();

            webOverlayRenderer.Call("showOptions", null, null, null, null, null, null);
        }

        /// <summary>
        /// The argument is passed as the language identifier, and the overlay and other screens
        /// then refresh their translated text.
        /// </summary>
        private static void UpdateLanguage(string arg)
        {
            ClientContext.LanguageDatabase.SetActiveLanguage(arg);
            ClientContext.WebOverlayRenderer.UpdateWithNewLanguage();
            ClientContext.OverlayController.CharacterCreator.InitiateLanguageSwitch();
            ClientContext.OverlayController.CalendarController.UpdateTranslations();
        }

        /// <summary>
        /// Expects JSON with a "codes" list. Each code adds two entries to the "translations"
        /// sub-blob, for example "audio" and "audio.description", and that sub-blob is sent back as
        /// JSON.
        /// </summary>
        private static void GetCategoryTranslations(string arg)
        {
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);

            var codes = blob.GetList("codes");
            var translations = blob.FetchBlob("translations");
            foreach (var code in codes)
            {
                var codeString = code.GetString();
                translations.SetString(codeString, ClientContext.LanguageDatabase.GetTranslationString(codeString));
                translations.SetString(codeString + ".description", ClientContext.LanguageDatabase.GetTranslationString(codeString + ".description"));
            }
            ClientContext.WebOverlayRenderer.Call("updateCategoryTranslations", translations.ToString(), null, null, null, null, null);
            Blob.Deallocate(ref blob);
        }

        private void OnShow(string arg)
        {
            if (_active) return;
            _active = true;
        }

        /// <summary>
        /// Only clears _open and asks the overlay to hide; clearing _active, saving and returning
        /// input control wait for the overlay's onHideOptions callback.
        /// </summary>
        public void Hide()
        {
            if (!_open) return;
            _open = false;

            WebOverlayRenderer webOverlayRenderer = ClientContext.WebOverlayRenderer;
            webOverlayRenderer.Call("hideOptions", null, null, null, null, null, null);
        }

        /// <summary>
        /// Ignored unless the overlay had reported being shown. Gives input control back to the
        /// overlay if a rebind was pending, then saves both options and control bindings.
        /// </summary>
        private void OnHide(string arg)
        {
            if (!_active) return;

            _open = false;
            _active = false;
            if (_awaitingBindingInput)
                ClientContext.WebOverlayRenderer.AcquireInputControl();
            _awaitingBindingInput = false;
            ClientContext.OptionsStorage.Save();
            ClientContext.InputSource.ControlBindings.Save();
        }

        /// <summary>
        /// Reset clears state without calling the overlay, so Show then runs fully again, including
        /// a new backup snapshot, if the screen had been open.
        /// </summary>
        public void Refresh()
        {
            bool open = _open;
            Reset();
            if (open)
                Show();
        }

        /// <summary>
        /// Does nothing while closed, whereas EagerlySendOptions sends regardless of _open.
        /// </summary>
        public void SendOptions()
        {
            if (!_open) return;
            InnerSendOptions(false);
        }

        public void EagerlySendOptions(bool skipBindings)
        {
            InnerSendOptions(skipBindings);
        }

        /// <summary>
        /// Builds one blob with sub-blobs for resolutions, current options (with PlayerIsAdmin
        /// forced to false), languages, relays and, unless skipped, key bindings. It sends that
        /// blob as JSON and then frees it.
        /// </summary>
        private void InnerSendOptions(bool skipBindings)
        {
            Blob allOptions = BlobAllocator.Blob(true);

            Blob resolutionBlob = allOptions.FetchBlob("setupOptionsResolutions");
            foreach (ResolutionOption resolution in ClientContext.SupportedResolutions)
            {
                resolution.Store(resolutionBlob);
            }

            ClientContext.OptionProcessor.GetAllOptions(allOptions.FetchBlob("setupOptions"));
            allOptions.FetchBlob("setupOptions").SetBool("PlayerIsAdmin", false);
            ClientContext.LanguageDatabase.GetAvailableLanguagesData(allOptions.FetchBlob("setupLanguages"));
            GameContext.DornenorNetRelays.GetAvailableDornenorNetRelays(allOptions.FetchBlob("setupDornenorNetRelays"));
            if (!skipBindings)
            {
                ClientContext.InputSource.GetKeyBindings(allOptions.FetchBlob("setupOptionsBindings"));
            }

            WebOverlayRenderer webOverlayRenderer = ClientContext.WebOverlayRenderer;
            webOverlayRenderer.Call("setupAllOptions", allOptions.ToString(), null, null, null, null, null);
            Blob.Deallocate(ref allOptions);
        }

        /// <summary>
        /// Runs each Update while open and does nothing unless a binding wait is active.
        /// </summary>
        private void HandleBindingInputChecks()
        {
            if (!_awaitingBindingInput) return;

            InputSource inputSource = ClientContext.InputSource;

            // Cancel takes priority. In replace mode it removes the selected mapping, matching the
            // "pressToRemove" prompt; in add mode it only ends the wait.
            if (inputSource.IsCancelDownClicked())
            {
                EndBindingWait();
                if (_replaceMode)
                {
                    try
                    {
                        if (_isGameplayLogicSelected)
                            ClientContext.InputSource.ControlBindings.RemoveGameLogicalMapping(_selectedGameButton, _selectedMapping);
                        else
                            ClientContext.InputSource.ControlBindings.RemoveInterfaceLogicalMapping(_selectedInterfaceButton, _selectedMapping);
                    }
                    catch (Exception e)
                    {
                        if (_isGameplayLogicSelected)
                            Logger.WriteLine("Failed to remove key binding for game button: " + _selectedGameButton + " : " + e.Message);
                        else
                            Logger.WriteLine("Failed to remove key binding for interface button" + _selectedInterfaceButton + " : " + e.Message);
                    }
                    SendOptions();
                }
                return;
            }


            // Polls one device family: gamepad only when a controller is selected, otherwise the
            // keyboard first and the mouse only when no key was clicked this frame; the new
            // mapping keeps the selected mapping's modality.
            try
            {
                ScanCode scanCode;
                InputMapping? newMapping = null;
                if (_isControllerSelected)
                {
                    GamePadAxis axis;
                    if (inputSource.IsAnyGamePadDownClick(out axis))
                    {
                        newMapping = InputMapping.Create(axis, _selectedMapping.Modality);
                    }
                }
                else
                {
                    if (inputSource.IsAnyScanCodeDownClick(out scanCode))
                    {
                        newMapping = InputMapping.Create(scanCode, _selectedMapping.Modality);
                    }
                    else
                    {
                        MouseAxis axis;
                        if (inputSource.IsAnyMouseDownClick(out axis))
                            newMapping = InputMapping.Create(axis, _selectedMapping.Modality);
                    }
                }

                // No input this frame, so the wait continues and the next Update polls again.
                if (newMapping == null)
                    return;

                //check if the mapping is allowed
                var checkType = InputMappingType.Interface;
                if (_isGameplayLogicSelected)
                    checkType = InputMappingType.Gameplay;

                // A refused mapping shows a translated message naming the input and its category,
                // and the wait stays active so the user can try another input.
                if (!inputSource.ControlBindings.IsMappingAllowed(checkType, newMapping.Value))
                {
                    ClientContext.WebOverlayRenderer.Call("showBindingLocked",
                        string.Format(
                            ClientContext.LanguageDatabase.GetTranslationString("options.keyBindings.bindingLocked"),
                            inputSource.ControlBindings.TranslateMapping(newMapping.Value), InputMappingTypeHelper.GetTranslationString(checkType)),
                        null, null, null, null, null);
                    return;
                }

                //ok, this is a valid mapping, relay it to controls storage, (and alert UI for redisplay)
                _awaitingBindingInput = false;
                // Replacing a mapping with the same input code changes nothing, but the overlay is
                // still refreshed and the wait ended.
                if (_replaceMode)
                {
                    if (!newMapping.Value.SameInputCode(_selectedMapping))
                    {
                        if (_isGameplayLogicSelected)
                            inputSource.ControlBindings.ReplaceGameLogicalMapping(_selectedGameButton, newMapping.Value, _selectedMapping);
                        else
                            inputSource.ControlBindings.ReplaceInterfaceLogicalMapping(_selectedInterfaceButton, newMapping.Value, _selectedMapping);
                    }
                }
                else
                {
                    if (_isGameplayLogicSelected)
                        inputSource.ControlBindings.AddGameLogicalMapping(_selectedGameButton, newMapping.Value);
                    else
                        inputSource.ControlBindings.AddInterfaceLogicalMapping(_selectedInterfaceButton, newMapping.Value);
                }
                SendOptions();
                EndBindingWait();
            }
            catch (Exception e)
            {
                // Any failure still refreshes the overlay and ends the wait, so input control
                // returns to the overlay.
                Logger.LogException("Failed to update key binding.", e);
                SendOptions();
                EndBindingWait();
            }
        }

        /// <summary>
        /// Ends the wait on any exception so the overlay gets its input back.
        /// </summary>
        private void OptionBindingPress(string args)
        {
            try
            {
                OnOptionBindingPress(args);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                EndBindingWait();
            }
        }

        /// <summary>
        /// Ignored while closed or already waiting. "binding" is either a modality string (add) or
        /// a mapping blob (replace), "isGameplay" defaults to true, and "isController" defaults to
        /// false. An invalid modality or button name logs a message and returns without starting
        /// the wait.
        /// </summary>
        private void OnOptionBindingPress(string args)
        {
            if (!_open || _awaitingBindingInput) return;
            Blob blob = BlobAllocator.Blob(true);
            blob.ReadJson(args);

            BlobEntry bind = blob.KeyValueIteratable["binding"];
            _isGameplayLogicSelected = blob.GetBool("isGameplay", true);
            _isControllerSelected = blob.GetBool("isController", false);


            if (bind.Kind == BlobEntryKind.String)
            {
                string inputString = bind.GetString("");
                InputMapping.InputMappingModality modality;
                if (!Enum.TryParse(inputString, true, out modality))
                {
                    Logger.WriteLine("Failed to process binding update. Invalid modal value: " + inputString);
                    Blob.Deallocate(ref blob);
                    return;
                }
                // Placeholder mapping: in add mode only its Modality is read later.
                _selectedMapping = InputMapping.Create(ScanCode.None, modality);
                _replaceMode = false;
            }
            else
            {
                //have to assume this is the binding
                _selectedMapping = InputMapping.Parse(bind.Blob());
                _replaceMode = true;
            }

            string buttonName = blob.GetString("buttonName", "");
            Blob.Deallocate(ref blob);

            if (_isGameplayLogicSelected)
            {
                GameLogicalButton button;
                if (!Enum.TryParse(buttonName, true, out button))
                {
                    Logger.WriteLine("Failed to process binding update. Invalid logical button name: " + buttonName);
                    return;
                }
                _selectedGameButton = button;
            }
            else
            {
                InterfaceLogicalButton button;
                if (!Enum.TryParse(buttonName, true, out button))
                {
                    Logger.WriteLine("Failed to process binding update. Invalid logical button name: " + buttonName);
                    return;
                }
                _selectedInterfaceButton = button;
            }
            StartBindingWait();
        }

        /// <summary>
        /// Releasing overlay input lets InputSource see raw presses. The prompt depends on the mode
        /// and has the cancel key's translated name formatted into it.
        /// </summary>
        private void StartBindingWait()
        {
            _awaitingBindingInput = true;
            ClientContext.WebOverlayRenderer.ReleaseInputControl();

            string translationKey;
            if (_replaceMode)
                translationKey = "options.keyBindings.pressToRemove";
            else
                translationKey = "options.keyBindings.pressToCancel";

            string cancelTranslation = ClientContext.InputSource.GetCancelTranslation();
            translationKey = string.Format(ClientContext.LanguageDatabase.GetTranslationString(translationKey), cancelTranslation);

            ClientContext.WebOverlayRenderer.Call("startBindingWait", translationKey, null, null, null, null, null);
        }

        /// <summary>
        /// Clears the flag, reclaims input for the overlay and closes its prompt.
        /// </summary>
        private void EndBindingWait()
        {
            _awaitingBindingInput = false;
            ClientContext.WebOverlayRenderer.AcquireInputControl();
            ClientContext.WebOverlayRenderer.Call("endBindingWait", "", null, null, null, null, null);
        }

        /// <summary>
        /// Sets the button's mapping directly from the overlay's mapping blob, without waiting for
        /// input; "isGameplay" defaults to true and button names are parsed ignoring case.
        /// </summary>
        private void OptionBindingModalPress(string args)
        {
            if (!_open || _awaitingBindingInput) return;
            Blob blob = BlobAllocator.Blob(true);
            blob.ReadJson(args);

            bool isGameplayLogicSelected = blob.GetBool("isGameplay", true);
            InputMapping binding = InputMapping.Parse(blob.GetBlob("binding"));
            string buttonName = blob.GetString("buttonName", "");

            if (isGameplayLogicSelected)
            {
                //gameplay logical button
                GameLogicalButton button;
                if (!Enum.TryParse(buttonName, true, out button))
                {
                    Logger.WriteLine("Failed to process binding update. Invalid logical button name: " + buttonName);
                    Blob.Deallocate(ref blob);
                    return;
                }
                ClientContext.InputSource.ControlBindings.UpdateGameLogicalMapping(button, binding);
            }
            else
            {
                InterfaceLogicalButton button;
                if (!Enum.TryParse(buttonName, true, out button))
                {
                    Logger.WriteLine("Failed to process binding update. Invalid logical button name: " + buttonName);
                    Blob.Deallocate(ref blob);
                    return;
                }
                ClientContext.InputSource.ControlBindings.UpdateInterfaceLogicalMapping(button, binding);
            }


            SendOptions();
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// Requires both flags. The options version is stamped onto the payload before processing.
        /// With "preventUIUpdateLoop" present nothing is echoed back; instead the snapshot is
        /// stored and _updated is set, so Update only resends if the options later differ.
        /// </summary>
        private void ProcessChange(string arg)
        {
            if (!_open || !_active) return;
            Blob blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);
            blob.SetLong("version", Constants.OptionsVersion);
            ClientContext.OptionProcessor.ProcessOptions(blob);
            if (!blob.Contains("preventUIUpdateLoop"))
            {
                SendOptions();
            }
            else
            {
                if (_currentOptions != null)
                {
                    Blob.Deallocate(ref _currentOptions);
                }
                _currentOptions = ClientContext.OptionProcessor.GetAllOptions();
                _updated = true;
            }

            Blob.Deallocate(ref blob);
        }

        private void ProcessOptionButtonPress(string arg)
        {
            if (!_open || !_active) return;
            Blob blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);

            // The processor reports whether the language changed, and that choice selects the
            // unconditional send path.
            bool languageChanged = ClientContext.OptionProcessor.ProcessOptionButtonPress(blob);
            Blob.Deallocate(ref blob);
            if (languageChanged)
                EagerlySendOptions(false);
            else
                SendOptions();
        }

        private void OnCancelChanges(string arg)
        {
            CancelChanges();
        }

        /// <summary>
        /// Reapplies the snapshot from the last Show, and failures are logged instead of
        /// propagated.
        /// </summary>
        public void CancelChanges()
        {
            try
            {
                ClientContext.OptionProcessor.ProcessOptions(_optionsBackup);
                SendOptions();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        private void OnReset(string arg)
        {
            ResetValues();
        }

        /// <summary>
        /// Applies the defaults that OptionsStorage captured at its construction and sends even
        /// while closed; failures are logged.
        /// </summary>
        public void ResetValues()
        {
            try
            {
                ClientContext.OptionProcessor.ProcessOptions(ClientContext.OptionsStorage.GetDefaultOptions());
                EagerlySendOptions(false);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// Clears flags and the timer locally without calling the overlay or saving. A pending
        /// rebind wait still returns input control to the overlay.
        /// </summary>
        public void Reset()
        {
            _updated = false;
            _lastUpdate = TimeSpan.Zero;
            _open = false;
            _active = false;
            if (_awaitingBindingInput)
                ClientContext.WebOverlayRenderer.AcquireInputControl();
            _awaitingBindingInput = false;
        }

        /// <summary>
        /// True only while a rebind wait is active on an open screen.
        /// </summary>
        public bool IsWaitingOnKeyBinding()
        {
            return _open && _awaitingBindingInput;
        }
    }
}
