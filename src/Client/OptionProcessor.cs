/*
 * Moves client settings between live state (static Constants fields, ClientContext player, sound
 * and input objects) and a key/value Blob. GetAllOptions builds a blob from GetPersistentOptions,
 * then adds session-only flags and the ID of the supported resolution matching the fullscreen
 * size. ProcessOptions does the reverse: it applies only the keys present in a blob, in a fixed
 * order where some keys override or clamp others. ProcessOptionButtonPress handles one-shot button
 * flags such as graphics presets, slider reset and keybinding reset, and
 * AutoDetectGraphicsSettings feeds a detected system level through it as a one-key blob. Many
 * numbers travel as integers scaled by 100 and are divided by 100 on the way back, so both
 * directions must keep the same scale.
 */
using System;
using Plukit.Base;
using Dornenor.Checks;
using Dornenor.Core;

namespace Dornenor.Client
{
    /// <summary>
    /// Has no fields of its own: every value it reads or writes lives in Constants, ClientContext
    /// or GameContext, so calls from anywhere share and change the same global settings.
    /// </summary>
    public class OptionProcessor
    {
        /// <summary>
        /// Allocates a new blob and fills it through the overload below. It is not deallocated
        /// here, so releasing it is left to the caller, as AutoDetectGraphicsSettings does with
        /// Blob.Deallocate for its own blob.
        /// </summary>
        public Blob GetAllOptions()
        {
            var result = BlobAllocator.Blob(true);
            GetAllOptions(result);
            return result;
        }

        /// <summary>
        /// Writes the persistent keys first, then session-only keys, then the resolution ID, all
        /// into the caller's blob.
        /// </summary>
        public void GetAllOptions(Blob result)
        {
            GetPersistentOptions(result);
            // Apart from IncreasedViewRange, these keys are not written by GetPersistentOptions,
            // so only a full blob from this method carries them. PlayerIsAdmin has no branch in
            // ProcessOptions, so sending it back changes nothing.
            result.SetBool("PlayerIsAdmin", ClientContext.PlayerFacade.PlayerIsAdmin());
            result.SetBool("CameraMode", Constants.CameraMode);
            result.SetBool("FlyMode", ClientContext.PlayerFacade.FlyMode());
            result.SetBool("NoClipMode", ClientContext.PlayerFacade.NoClipMode());
            result.SetBool("EnableDebugKeys", ClientContext.UserInput.EnableDebugKeys);
            result.SetBool("CreativeMode", ClientContext.PlayerFacade.PersonalCreativeMode());
            result.SetBool("IncreasedViewRange", Constants.IncreasedViewRange);
            // Runs last so the ID reflects the current Constants.FullScreenWidth and
            // FullScreenHeight.
            UpdateResolutions(result);
        }

        /// <summary>
        /// Scans SupportedResolutions in order and stores the ID of the first one matching the
        /// current fullscreen size. If none matches, FullScreenResolution is not written, and any
        /// value the blob already held stays.
        /// </summary>
        public void UpdateResolutions(Blob options)
        {
            foreach (var resolution in ClientContext.SupportedResolutions)
            {
                if (resolution.Matches(Constants.FullScreenWidth, Constants.FullScreenHeight))
                {
                    // Stored as a long; ProcessOptions casts it back to int and looks the
                    // resolution up by ID to restore width and height.
                    options.SetLong("FullScreenResolution", resolution.ID);
                    break;
                }
            }
        }

        /// <summary>
        /// Writes every setting that GetAllOptions treats as persistent, converting fractions to
        /// scaled integers where the read side divides them back. It also has one side effect on
        /// live state: the preferred relay is replaced by its validated form before being written.
        /// </summary>
        public void GetPersistentOptions(Blob b)
        {
            b.SetString("Language", Constants.Language);
            b.SetBool("Bloom", Constants.Bloom);
            b.SetBool("ShadowMapping", Constants.ShadowMapping);
            b.SetBool("WeatherParticles", Constants.WeatherParticles);
            // Field of view is rounded to a whole number; Math.Round rounds halves to even, so
            // 72.5 becomes 72 and 72.6 becomes 73.
            var fov = ClientContext.PlayerFacade.FieldOfView();
            b.SetLong("FieldOfView", (int) Math.Round(fov));
            // Stored as a percentage: a factor of 0.75 becomes 75, and ProcessOptions divides by
            // 100f, so two decimals survive the round trip.
            b.SetLong("ShoulderFactor", (int) Math.Round(ClientContext.PlayerFacade.ShoulderFactor()*100.0f));
            b.SetLong("ShoulderHeight", (int) Math.Round(ClientContext.PlayerFacade.ShoulderHeight()));
            // Unlike its neighbours this uses a plain cast with no Math.Round, so if the value has
            // a fractional part it is dropped toward zero: 2.7 becomes 2 and -2.7 becomes -2.
            b.SetLong("ShoulderOffset", (int) ClientContext.PlayerFacade.ShoulderOffset());
            // ThirdPerson is derived from the shoulder factor rather than stored on its own;
            // ProcessOptions uses it to force the factor to 1.0 or 0.0.
            b.SetBool("ThirdPerson", ClientContext.PlayerFacade.ShoulderFactor() >= Constants.MinThirdPersonShoulderFactor);
            b.SetBool("TransparentThirdPerson", Constants.TransparentThirdPerson);
            b.SetBool("LodEnabled", Constants.LodEnabled);
            b.SetBool("HalfResolution", Constants.HalfResolution);
            b.SetBool("MultiSampling", Constants.MultiSampling);
            b.SetBool("ReducedViewRange", Constants.ReducedViewRange);
            b.SetBool("IncreasedViewRange", Constants.IncreasedViewRange);
            b.SetBool("RenderGridCursor", Constants.RenderGridCursor);
            // The enum is stored as a long; ProcessOptions casts it back through int.
            b.SetLong("WindowMode", (long) Constants.WindowMode);
            b.SetLong("WindowWidth", Constants.WindowWidth);
            b.SetLong("WindowHeight", Constants.WindowHeight);
            b.SetLong("FullScreenWidth", Constants.FullScreenWidth);
            b.SetLong("FullScreenHeight", Constants.FullScreenHeight);
            b.SetBool("SlidersEnabled", Constants.SlidersEnabled);
            // Image sliders travel as percentages: a modifier of 1.0 becomes 100, the neutral
            // value that ResetGraphicsSliders restores.
            b.SetLong("ContrastModifier", (int) Math.Round(Constants.ContrastModifier * 100f));
            b.SetLong("BrightnessModifier", (int) Math.Round(Constants.BrightnessModifier * 100f));
            b.SetLong("GammaModifier", (int) Math.Round(Constants.GammaModifier * 100f));
            b.SetLong("SaturationModifier", (int) Math.Round(Constants.SaturationModifier * 100f));
            // Volumes are stored as whole percentages, so 0.8 becomes 80; ProcessOptions divides
            // by 100f when reading.
            b.SetLong("MasterVolume", (long) Math.Round(ClientContext.SoundManager.MasterVolume * 100));
            b.SetLong("MusicMasterVolume", (long) Math.Round(ClientContext.SoundManager.MusicMasterVolume * 100));
            b.SetLong("AmbienceMasterVolume", (long) Math.Round(ClientContext.SoundManager.AmbienceMasterVolume * 100));
            b.SetLong("SoundMasterVolume", (long) Math.Round(ClientContext.SoundManager.SoundMasterVolume * 100));
            b.SetBool("MuteErrorSounds", Constants.ErrorSoundsMuted);
            b.SetString("ControlScheme", Constants.ControlScheme);
            b.SetBool("EnableRepeat", Constants.EnableRepeat);
            b.SetBool("FlipControllerLeftY", Constants.FlipControllerLeftY);
            b.SetBool("FlipControllerRightY", Constants.FlipControllerRightY);
            b.SetBool("FlipControllerLeftX", Constants.FlipControllerLeftX);
            b.SetBool("FlipControllerRightX", Constants.FlipControllerRightX);
            b.SetBool("EnableController", Constants.EnableController);
            b.SetDouble("LeftThumbDeadzone", Constants.LeftThumbDeadzone);
            b.SetDouble("RightThumbDeadzone", Constants.RightThumbDeadzone);
            b.SetDouble("LeftThumbCurve", Constants.LeftThumbCurve);
            b.SetDouble("RightThumbCurve", Constants.RightThumbCurve);
            b.SetDouble("RightThumbVelocity", Constants.RightThumbVelocity);
            b.SetBool("FlipMouseY", Constants.FlipMouseY);
            b.SetBool("FlipMouseX", Constants.FlipMouseX);
            b.SetBool("FlipMouseWheel", Constants.FlipMouseWheel);
            // The written value is never below MouseMinVelocityScale; ProcessOptions applies the
            // same lower bound when reading.
            b.SetDouble("MouseVelocityScale", Math.Max(Constants.MouseVelocityScale, Constants.MouseMinVelocityScale));
            // Clamped into 0 to 16 on write; on read the value is also rounded to an int before
            // the same clamp.
            b.SetDouble("MouseSmoothingFactor", Constants.MouseSmoothingFactor.Clamp(0, 16));
            b.SetBool("ChatTimestamps", ClientContext.PlayerFacade.ChatTimestamps());
            b.SetBool("ScaleUIWithResolution", Constants.ScaleUIWithResolution);
            b.SetBool("AllowManualUIScaling", Constants.AllowManualUIScaling);
            b.SetDouble("ManualUIScale", Constants.ManualUIScale);
            b.SetBool("ActiveAchievement", ClientContext.PlayerFacade.DisplayActiveAchievement());
            b.SetBool("ShowCraftingKeywordTags", ClientContext.PlayerFacade.ShowCraftingKeywordTags);
            b.SetBool("ShowClock", ClientContext.PlayerFacade.ShowClock);
            b.SetDouble("ChatSpeed", Constants.ChatSpeed);
            b.SetBool("AutoPickupItems", ClientContext.PlayerFacade.AutoPickupItems());
            b.SetBool("LeftHanded", ClientContext.PlayerFacade.IsLeftHanded());
            b.SetBool("ShowWrongToolNotifications", ClientContext.PlayerFacade.IsShowingWrongToolNotifs());
            b.SetBool("StopNPCStaring", ClientContext.PlayerFacade.NPCsDontStare);
            b.SetBool("ShowConsole", Constants.ShowConsole);
            b.SetBool("ShowParticles", Constants.ShowParticles);
            b.SetDouble("FishingTimeout", Constants.FishingTimeout);
            // Stored as a floored percentage, so 1.257 becomes 125.7 and then 125; ProcessOptions
            // divides by 100 and clamps to the configured minimum and maximum.
            b.SetDouble("WalkingSpeedMultiplier", Math.Floor(Constants.WalkingSpeedMultiplier*100f));
            b.SetString("MostRecentMultiplayerServer", Constants.MostRecentMultiplayerServer);
            b.SetBool("GraphicsAutodetected", Constants.GraphicsAutodetected);
            b.SetBool("LanguageAutodetected", Constants.LanguageAutodetected);
            b.SetBool("DornenorNetEnabled", Constants.DornenorNetEnabled);
            // Collecting options rewrites the live relay setting with the validated value, so
            // calling this method can change Constants even though it otherwise only reads.
            Constants.PreferredDornenorNetRelay = GameContext.DornenorNetRelays.EnsureValidRelay(Constants.PreferredDornenorNetRelay);
            b.SetString("DornenorNetRelay", Constants.PreferredDornenorNetRelay);
            // Written so ProcessOptions can tell blob formats apart; a blob without this key is
            // read as version 1, which skips ShowWrongToolNotifications.
            b.SetLong("version", Constants.OptionsVersion);
        }

        /// <summary>
        /// Checks each button flag on its own in a fixed order; absent keys count as false. If
        /// several presets are set, each block runs and the last one wins, so High plus Low leaves
        /// Low's values. Returns true only when keybindings were restored.
        /// </summary>
        public bool ProcessOptionButtonPress(Blob options)
        {
            var changedControls = false;
            // Runs before the explicit presets, so a preset flag in the same blob overrides the
            // detected level.
            if (options.GetBool("AutoDetectGraphicsSettings", false))
            {
                AutoDetectGraphicsSettings();
            }
            // Ultra and High set identical values. Presets touch only these seven flags;
            // IncreasedViewRange and the sliders stay as they were.
            if (options.GetBool("UltraGraphicsSettings", false))
            {
                Constants.Bloom = true;
                Constants.ShadowMapping = true;
                Constants.WeatherParticles = true;
                Constants.LodEnabled = true;
                Constants.HalfResolution = false;
                Constants.MultiSampling = true;
                Constants.ReducedViewRange = false;
            }
            if (options.GetBool("HighGraphicsSettings", false))
            {
                Constants.Bloom = true;
                Constants.ShadowMapping = true;
                Constants.WeatherParticles = true;
                Constants.LodEnabled = true;
                Constants.HalfResolution = false;
                Constants.MultiSampling = true;
                Constants.ReducedViewRange = false;
            }
            if (options.GetBool("MediumGraphicsSettings", false))
            {
                Constants.Bloom = true;
                Constants.ShadowMapping = true;
                Constants.WeatherParticles = true;
                Constants.LodEnabled = true;
                Constants.HalfResolution = false;
                Constants.MultiSampling = false;
                Constants.ReducedViewRange = true;
            }
            if (options.GetBool("LowGraphicsSettings", false))
            {
                // Presets assign Constants directly, so the WeatherParticles and ShowParticles
                // coupling in ProcessOptions is not applied here; WeatherParticles stays on even
                // at the lowest presets.
                Constants.Bloom = false;
                Constants.ShadowMapping = false;
                Constants.WeatherParticles = true;
                Constants.LodEnabled = false;
                Constants.HalfResolution = false;
                Constants.MultiSampling = false;
                Constants.ReducedViewRange = true;
            }
            if (options.GetBool("MinimalGraphicsSettings", false))
            {
                // Differs from Low only in turning HalfResolution on.
                Constants.Bloom = false;
                Constants.ShadowMapping = false;
                Constants.WeatherParticles = true;
                Constants.LodEnabled = false;
                Constants.HalfResolution = true;
                Constants.MultiSampling = false;
                Constants.ReducedViewRange = true;
            }
            if (options.GetBool("ResetGraphicsSliders", false))
            {
                // 1f is the neutral modifier, written as 100 by GetPersistentOptions.
                Constants.BrightnessModifier = 1f;
                Constants.ContrastModifier = 1f;
                Constants.GammaModifier = 1f;
                Constants.SaturationModifier = 1f;
            }
            if (options.GetBool("KeybindingDefault", false))
            {
                // Defaults are restored only under the custom scheme; under any other scheme this
                // flag does nothing and the method returns false.
                if (Constants.ControlScheme == Constants.ControlSchemeCustom)
                {
                    ClientContext.InputSource.ControlBindings.RestoreDefaults();
                    changedControls = true;
                }
            }
            return changedControls;
        }

        /// <summary>
        /// Asks MinimumSpecs for a rough system level, maps it to one preset flag in a temporary
        /// blob, logs and saves a description, applies the preset through ProcessOptionButtonPress,
        /// then frees the blob and marks graphics as detected.
        /// </summary>
        public void AutoDetectGraphicsSettings()
        {
            string kind;
            long vram;
            var level = MinimumSpecs.GetRoughSystemLevel(out kind, out vram);

            var empty = BlobAllocator.Blob(true);
            // The chain covers every integer level, and no level selects Ultra. For example, level
            // 2 sets MediumGraphicsSettings, which turns on Bloom and ReducedViewRange and turns
            // off MultiSampling.
            if(level <= 0) empty.SetBool("MinimalGraphicsSettings", true);
            else if(level == 1) empty.SetBool("LowGraphicsSettings", true);
            else if(level == 2) empty.SetBool("MediumGraphicsSettings", true);
            else if(level >= 3) empty.SetBool("HighGraphicsSettings", true);

            // The vram figure is formatted with StrFormatByteSize before going into the log line
            // and the config file.
            var msg = "Gpu detected as a level: " + level + " kind: " + kind + " gpuram: " + vram.StrFormatByteSize();
            Logger.WriteLine(msg);
            // The same message is written to graphicsautodetected.config in the local content
            // directory.
            var writeconfig = PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, "graphicsautodetected.config");
            AtomicFile.WriteText(writeconfig, msg);
            // The temporary blob holds only a preset flag, so this call cannot reach
            // AutoDetectGraphicsSettings again or restore keybindings; its return value is
            // ignored.
            ProcessOptionButtonPress(empty);
            Blob.Deallocate(ref empty);
            // Set only after the preset is applied; GetPersistentOptions saves this flag, which is
            // what lets FirstRunAutoDetectGraphicsSettings skip later runs.
            Constants.GraphicsAutodetected = true;
        }

        /// <summary>
        /// When DefaultOptions is present, every other key in the blob is ignored and the defaults
        /// blob is processed instead; that recursion ends only if the defaults blob lacks
        /// DefaultOptions. Otherwise each setting changes only when its key is present, so a
        /// partial blob leaves all other settings as they are.
        /// </summary>
        public void ProcessOptions(Blob options)
        {
            if ((options.Contains("DefaultOptions"))) {
                ProcessOptions(ClientContext.OptionsStorage.GetDefaultOptions());
            }
            else {
                // A blob without a version key is treated as version 1.
                long version = options.GetLong("version", 1L);
                if(options.Contains("FlyMode"))
                    ClientContext.PlayerFacade.SetFlyMode(options.GetBool("FlyMode"));
                if (options.Contains("NoClipMode"))
                    ClientContext.PlayerFacade.SetNoClipMode(options.GetBool("NoClipMode"));
                if (options.Contains("CreativeMode"))
                    ClientContext.PlayerFacade.SetPersonalCreativeMode(options.GetBool("CreativeMode"));
                if (options.Contains("IncreasedViewRange"))
                    Constants.IncreasedViewRange = options.GetBool("IncreasedViewRange");
                if(options.Contains("Language"))
                    Constants.Language = options.GetString("Language");
                if (options.Contains("Bloom"))
                    Constants.Bloom = options.GetBool("Bloom");
                if (options.Contains("ShadowMapping"))
                    Constants.ShadowMapping = options.GetBool("ShadowMapping");
                // WeatherParticles and ShowParticles are coupled: weather on forces particles on,
                // and particles off forces weather off. ShowParticles is handled second, so
                // weather true with particles false ends with both off.
                if (options.Contains("WeatherParticles")) {
                    Constants.WeatherParticles = options.GetBool("WeatherParticles");
                    if (Constants.WeatherParticles) Constants.ShowParticles = true;
                }
                if (options.Contains("ShowParticles"))
                {
                    Constants.ShowParticles = options.GetBool("ShowParticles");
                    if (!Constants.ShowParticles) Constants.WeatherParticles = false;
                }
                if (options.Contains("FieldOfView"))
                    ClientContext.PlayerFacade.SetFieldOfView(options.GetLong("FieldOfView"));
                if (options.Contains("ShoulderFactor"))
                    ClientContext.PlayerFacade.SetShoulderFactor(options.GetLong("ShoulderFactor")/100f);
                if (options.Contains("ShoulderHeight"))
                    ClientContext.PlayerFacade.SetShoulderHeight(options.GetLong("ShoulderHeight"));
                if (options.Contains("ShoulderOffset"))
                    ClientContext.PlayerFacade.SetShoulderOffset(options.GetLong("ShoulderOffset"));
                // Computed after ShoulderFactor is applied, so it reflects the blob's factor.
                // ThirdPerson true keeps a factor already at or above the threshold, otherwise
                // sets 1.0; ThirdPerson false always sets 0.0, overriding the stored factor.
                bool thirdPerson = ClientContext.PlayerFacade.ShoulderFactor() >= Constants.MinThirdPersonShoulderFactor;
                if (options.Contains("ThirdPerson"))
                {
                    bool baseValue = options.GetBool("ThirdPerson");
                    if (baseValue)
                    {
                        if (!thirdPerson) { ClientContext.PlayerFacade.SetShoulderFactor(1.0f); }
                    }
                    else
                    {
                        ClientContext.PlayerFacade.SetShoulderFactor(0.0f);
                    }
                }
                if (options.Contains("TransparentThirdPerson"))
                    Constants.TransparentThirdPerson = options.GetBool("TransparentThirdPerson");
                if (options.Contains("LodEnabled"))
                    Constants.LodEnabled = options.GetBool("LodEnabled");
                if (options.Contains("HalfResolution"))
                    Constants.HalfResolution = options.GetBool("HalfResolution");
                if (options.Contains("MultiSampling"))
                    Constants.MultiSampling = options.GetBool("MultiSampling");

                if (options.Contains("ReducedViewRange"))
                {
                    var value = options.GetBool("ReducedViewRange");
                    Constants.ReducedViewRange = value;
                }
                if (options.Contains("IncreasedViewRange"))
                {
                    var value = options.GetBool("IncreasedViewRange");
                    Constants.IncreasedViewRange = value;
                }
                // Fullscreen, Borderless and WindowMode are applied in that order, so the last key
                // present wins. Each else pairs with the inner if, so a key that is present but
                // false sets Windowed: Fullscreen true plus Borderless false ends as Windowed,
                // unless WindowMode follows.
                if (options.Contains("Fullscreen"))
                    if (options.GetBool("Fullscreen")) {
                        Constants.WindowMode = global::Dornenor.Core.WindowMode.Fullscreen;
                    }
                    else {
                    Constants.WindowMode = global::Dornenor.Core.WindowMode.Windowed;
                }
                if (options.Contains("Borderless"))
                    if (options.GetBool("Borderless")) {
                    Constants.WindowMode = global::Dornenor.Core.WindowMode.Borderless;
                }
                else {
                    Constants.WindowMode = global::Dornenor.Core.WindowMode.Windowed;
                }
                if (options.Contains("WindowMode"))
                    Constants.WindowMode = (WindowMode)(int)options.GetLong("WindowMode");
                if(options.Contains("RenderGridCursor"))
                    Constants.RenderGridCursor = options.GetBool("RenderGridCursor");
                if (options.Contains("WindowWidth"))
                    Constants.WindowWidth = (int)options.GetLong("WindowWidth");
                if (options.Contains("WindowHeight"))
                    Constants.WindowHeight = (int)options.GetLong("WindowHeight");
                // Turning camera mode on hides the overlay; turning it off does not show the
                // overlay again here.
                if (options.Contains("CameraMode")) {
                    Constants.CameraMode = options.GetBool("CameraMode");
                    if (Constants.CameraMode) {
                        ClientContext.OverlayController.Hide(true);
                    }
                }
                if (options.Contains("FullScreenWidth"))
                    Constants.FullScreenWidth = (int)options.GetLong("FullScreenWidth");
                if (options.Contains("FullScreenHeight"))
                    Constants.FullScreenHeight = (int)options.GetLong("FullScreenHeight");
                // Handled after the explicit width and height, so a known resolution ID overrides
                // them. An unknown ID changes nothing and leaves the values set above.
                if (options.Contains("FullScreenResolution"))
                {
                    var resId = (int)options.GetLong("FullScreenResolution");
                    foreach (var resolution in ClientContext.SupportedResolutions)
                    {
                        if (resolution.ID == resId)
                        {
                            Constants.FullScreenWidth = resolution.Width;
                            Constants.FullScreenHeight = resolution.Height;
                            break;
                        }
                    }
                }
                if (options.Contains("SlidersEnabled"))
                    Constants.SlidersEnabled = options.GetBool("SlidersEnabled");
                // The slider percentages are divided back to fractions, so 100 becomes 1.0.
                if (options.Contains("ContrastModifier"))
                    Constants.ContrastModifier = options.GetLong("ContrastModifier") / 100f;
                if (options.Contains("BrightnessModifier"))
                    Constants.BrightnessModifier = options.GetLong("BrightnessModifier") / 100f;
                if (options.Contains("GammaModifier"))
                    Constants.GammaModifier = options.GetLong("GammaModifier") / 100f;
                if (options.Contains("SaturationModifier"))
                    Constants.SaturationModifier = options.GetLong("SaturationModifier") / 100f;
                // Each volume key calls CheckAudioDevice after setting its volume, so a full blob
                // triggers four checks.
                if (options.Contains("MasterVolume")) {
                    ClientContext.SoundManager.MasterVolume = options.GetLong("MasterVolume") / 100f;
                    ClientContext.SoundManager.CheckAudioDevice();
                }
                if (options.Contains("MusicMasterVolume"))
                {
                    ClientContext.SoundManager.MusicMasterVolume = options.GetLong("MusicMasterVolume") / 100f;
                    ClientContext.SoundManager.CheckAudioDevice();
                }
                if (options.Contains("AmbienceMasterVolume"))
                {
                    ClientContext.SoundManager.AmbienceMasterVolume = options.GetLong("AmbienceMasterVolume") / 100f;
                    ClientContext.SoundManager.CheckAudioDevice();
                }
                if (options.Contains("SoundMasterVolume"))
                {
                    ClientContext.SoundManager.SoundMasterVolume = options.GetLong("SoundMasterVolume") / 100f;
                    ClientContext.SoundManager.CheckAudioDevice();
                }
                if (options.Contains("MuteErrorSounds"))
                    Constants.ErrorSoundsMuted = options.GetBool("MuteErrorSounds");
                if (options.Contains("ControlScheme"))
                {
                    Constants.ControlScheme = options.GetString("ControlScheme");
                }
                if (options.Contains("EnableRepeat"))
                    Constants.EnableRepeat = options.GetBool("EnableRepeat");
                if (options.Contains("FlipControllerLeftY"))
                    Constants.FlipControllerLeftY = options.GetBool("FlipControllerLeftY");
                if (options.Contains("FlipControllerRightY"))
                    Constants.FlipControllerRightY = options.GetBool("FlipControllerRightY");
                if (options.Contains("FlipControllerLeftX"))
                    Constants.FlipControllerLeftX = options.GetBool("FlipControllerLeftX");
                if (options.Contains("FlipControllerRightX"))
                    Constants.FlipControllerRightX = options.GetBool("FlipControllerRightX");
                // The device scan runs only when an input source exists; otherwise only the flag
                // changes.
                if (options.Contains("EnableController")) { 
					Constants.EnableController = options.GetBool("EnableController");
                    if(ClientContext.InputSource != null)ClientContext.InputSource.ScanDevices();
                }
                if(options.Contains("LeftThumbDeadzone"))
                    Constants.LeftThumbDeadzone = (float)options.GetDouble("LeftThumbDeadzone");
                if (options.Contains("RightThumbDeadzone"))
                    Constants.RightThumbDeadzone = (float)options.GetDouble("RightThumbDeadzone");
                if (options.Contains("LeftThumbCurve"))
                    Constants.LeftThumbCurve = (float)options.GetDouble("LeftThumbCurve");
                if (options.Contains("RightThumbCurve"))
                    Constants.RightThumbCurve = (float)options.GetDouble("RightThumbCurve");
                if(options.Contains("RightThumbVelocity"))
                    Constants.RightThumbVelocity = (float)options.GetDouble("RightThumbVelocity");
                if (options.Contains("FlipMouseY"))
                    Constants.FlipMouseY = options.GetBool("FlipMouseY");
                if(options.Contains("FlipMouseX"))
                    Constants.FlipMouseX = options.GetBool("FlipMouseX");
                if (options.Contains("FlipMouseWheel"))
                    Constants.FlipMouseWheel = options.GetBool("FlipMouseWheel");
                if (options.Contains("MouseVelocityScale"))
                    Constants.MouseVelocityScale = Math.Max((float)options.GetDouble("MouseVelocityScale"), Constants.MouseMinVelocityScale);
                if (options.Contains("MouseSmoothingFactor"))
                    Constants.MouseSmoothingFactor = ((int)Math.Round(options.GetDouble("MouseSmoothingFactor"))).Clamp(0, 16);
                // The three UI scale settings are recorded before this blob changes them, so the
                // overlay rescale below runs only when at least one of them actually changed.
                bool oldUiScaleOption = Constants.ScaleUIWithResolution;
                if(options.Contains("ScaleUIWithResolution"))
                    Constants.ScaleUIWithResolution = options.GetBool("ScaleUIWithResolution");
                bool oldUiManualScaleOption = Constants.AllowManualUIScaling;
                if(options.Contains("AllowManualUIScaling"))
                    Constants.AllowManualUIScaling = options.GetBool("AllowManualUIScaling");
                float oldUiScaleValue = Constants.ManualUIScale;
                // Only when the blob has ManualUIScale: the blob's value is used if manual scaling
                // is allowed after this blob's update; otherwise the scale resets to BaseUIScale.
                if(options.Contains("ManualUIScale"))
                    if(Constants.AllowManualUIScaling)
                        Constants.ManualUIScale = (float)options.GetDouble("ManualUIScale");
                    else Constants.ManualUIScale = Constants.BaseUIScale;
                // The float comparison is exact, so any change in the scale value, however small,
                // triggers TestAndUpdateUIScale.
                if(!(Constants.ScaleUIWithResolution == oldUiScaleOption
                     && Constants.AllowManualUIScaling == oldUiManualScaleOption) 
                    || !(Constants.ManualUIScale == oldUiScaleValue))
                    ClientContext.WebOverlayRenderer.TestAndUpdateUIScale();
                if (options.Contains("ActiveAchievement"))
                    ClientContext.PlayerFacade.SetDisplayActiveAchievement(
                        options.GetBool("ActiveAchievement"));
                if (options.Contains("ChatTimestamps"))
                    ClientContext.PlayerFacade.SetDisplayChatTimestamps(
                        options.GetBool("ChatTimestamps"));
                if (options.Contains("ShowCraftingKeywordTags"))
                    ClientContext.PlayerFacade.ShowCraftingKeywordTags =
                        options.GetBool("ShowCraftingKeywordTags");
                if (options.Contains("ShowClock"))
                    ClientContext.PlayerFacade.ShowClock =
                        options.GetBool("ShowClock");
                if (options.Contains("ChatSpeed"))
                    Constants.ChatSpeed = (float)options.GetDouble("ChatSpeed");
                if (options.Contains("LeftHanded"))
                    ClientContext.PlayerFacade.LeftHandedMode(options.GetBool("LeftHanded"));
                if (options.Contains("AutoPickupItems"))
                    ClientContext.PlayerFacade.SetAutoPickItems(options.GetBool("AutoPickupItems"));
                // Honoured only for version 2 or later, so older blobs and blobs without a version
                // keep the current setting.
                if (options.Contains("ShowWrongToolNotifications") && version >= 2L)
                    ClientContext.PlayerFacade.SetShowingWrongToolNotifs(options.GetBool("ShowWrongToolNotifications"));
                if (options.Contains("StopNPCStaring"))
                    ClientContext.PlayerFacade.SetNpcsDontStare(options.GetBool("StopNPCStaring"));
                if (options.Contains("ShowConsole"))
                    Constants.ShowConsole = options.GetBool("ShowConsole");
                if (options.Contains("EnableDebugKeys"))
                    ClientContext.UserInput.EnableDebugKeys = options.GetBool("EnableDebugKeys");
                if (options.Contains("FishingTimeout"))
                    Constants.FishingTimeout = options.GetDouble("FishingTimeout");
                // Undoes the percentage scaling and clamps the result, so 125 becomes 1.25, or the
                // nearest bound if that falls outside the configured limits.
                if(options.Contains("WalkingSpeedMultiplier"))
                    Constants.WalkingSpeedMultiplier = ((float)options.GetDouble("WalkingSpeedMultiplier")/100f).Clamp(Constants.WalkingSpeedMultiplierMin, Constants.WalkingSpeedMultiplierMax);
                if (options.Contains("DornenorNetEnabled"))
                    Constants.DornenorNetEnabled = options.GetBool("DornenorNetEnabled");
                // The relay name is passed through EnsureValidRelay before being stored, as
                // GetPersistentOptions does on write.
                if (options.Contains("DornenorNetRelay"))
                    Constants.PreferredDornenorNetRelay = GameContext.DornenorNetRelays.EnsureValidRelay(options.GetString("DornenorNetRelay"));
                if (options.Contains("MostRecentMultiplayerServer"))
                    Constants.MostRecentMultiplayerServer = options.GetString("MostRecentMultiplayerServer");
                // These two flags are assigned unconditionally, but an absent key falls back to
                // the current value, so it leaves the flag unchanged.
                Constants.GraphicsAutodetected = options.GetBool("GraphicsAutodetected", Constants.GraphicsAutodetected);
                Constants.LanguageAutodetected = options.GetBool("LanguageAutodetected", Constants.LanguageAutodetected);
                // Records the protocol version, content root version and the processed blob in the
                // logger's options string.
                Logger.SetOptionsString(Constants.MajorProtocolVersion + ";gameVersion=" + Properties.ContentRootVersion + ";options=" + options);
            }
        }

        /// <summary>
        /// Runs detection only while Constants.GraphicsAutodetected is false. ProcessOptions
        /// restores that flag from a saved blob, so the skip depends on saved options being applied
        /// before this call.
        /// </summary>
        public void FirstRunAutoDetectGraphicsSettings()
        {
            if(!Constants.GraphicsAutodetected) AutoDetectGraphicsSettings();
        }
    }
}
