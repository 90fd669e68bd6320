/*
 * Two classes live here. OverlayController creates one instance of each overlay sub-controller and
 * fans calls out to them: Refresh when the web page is ready, and Hide, Reset and the IsOpen
 * queries. Each frame, Update runs selected sub-controllers and then UpdateModalModes, which
 * combines their CaptureInput and PauseGame answers into full or lite input capture on the web
 * overlay renderer, a pause request and the visibility of the HUD pieces. Commands queued by
 * AddCommand are handed to an entity controller driver by Control. JoystickSampler snapshots
 * player one's gamepad on Sample, answers button and stick queries from that snapshot, and clears
 * its active flag after 60 seconds without input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Resources;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Plukit.Base;
using Dornenor.Client.MiniGame;
using Dornenor.Client.OnScreenGuide;
using Dornenor.Commands;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Network;
using Dornenor.Player;
using Timer = System.Timers.Timer;

namespace Dornenor.Client {
   /// <summary>
   /// Initialize must run before Update or UpdateModalModes. Until it does, every sub-controller
   /// field is null, so Hide, Reset, IsOpen and the input methods would throw
   /// NullReferenceException.
   /// </summary>
   public sealed class OverlayController {
      /// <summary>
      /// Commands are kept first in, first out. AddCommand appends to this queue and Control
      /// empties it.
      /// </summary>
      private readonly Queue<Blob> _commands = new Queue<Blob>();

      /// <summary>
      /// Each public field holds a sub-controller created in Initialize. CleanupOldSession is the
      /// only method that checks them for null.
      /// </summary>
      public ParticleEditorController ParticleEditor;
      public EscapeMenuController EscapeMenu;
      public OptionsController Options;
      public CharacterCreatorController CharacterCreator;
      public LoadingScreenController LoadingScreen;
      public ChatController Chat;
      public AchievementUnlockedOverlayController AchievementUnlocked;
      public ActiveAchievementController ActiveAchievement;
      public InGameMenuController GameMenu;
      public ShippingCatalogueController ShippingCatalogue;
      public RenamerController RenamerController;
      public FishingController Fishing;
      public DialogueOptionController DialogueOptions;
      public InterruptionOverlayController Interruptions;
      public NotificationController Notifications;
      public ActiveRecipeController ActiveRecipe;
      public WardrobeController Wardrobe;
      public PlayerListController PlayerList;
      public ClockController Clock;
      public TotemRequirementsController TotemRequirements;
      public MailboxController Mailbox;
      public JournalQuestLogController QuestLog;
      public LinePlacerSettingsController LinePlacerSettings;
      public SpherePlacerSettingsController SpherePlacerSettings;
      public FaceExtruderSettingsController FaceExtruderSettings;
      public BoxPlacerSettingsController BoxPlacerSettings;
      public SignSettingsController SignSettingsController;
      public StealPromptController StealPromptController;
      public NetIssuesPromptController NetIssuesPromptController;
      public MailCounterController MailCounterController;
      public CalendarController CalendarController;
      public MiniGameController MiniGameController;
      public OnScreenGuideController OnScreenGuideController;
      public GuidesMenuController GuidesMenuController;
      public UnlearntRecipesPromptController UnlearntRecipesPromptController;
      
      /// <summary>
      /// Holds the pause request last sent to PlayerFacade, so SetPauseRequest is only called when
      /// the computed state changes.
      /// </summary>
      private bool _pauseState;
      /// <summary>
      /// Holds the last full-input state pushed to the web overlay renderer, so Acquire and Release
      /// are only called on transitions. Hide also reads it to decide whether to recapture the
      /// mouse.
      /// </summary>
      private bool _capturedInput;
      /// <summary>
      /// Holds the last lite-input state, handled the same way as _capturedInput but for the
      /// lighter Acquire and Release calls.
      /// </summary>
      private bool _liteCapturedInput;

      /// <summary>
      /// Set as the last step of Initialize. UpdateModalModes throws while it is false.
      /// </summary>
      private bool _initialized;
      
      /// <summary>
      /// Recomputed at the end of every UpdateModalModes. A value set through
      /// SetNativeRenderingSuppression therefore lasts only until the next call.
      /// </summary>
      private bool _suppressNativeRendering;

      /// <summary>
      /// The handler is subscribed before the controllers are created. A second call would
      /// subscribe OnWebViewReset again and replace every controller with a new instance.
      /// </summary>
      public void Initialize() {
         ClientContext.WebOverlayRenderer.OnPageReady += OnWebViewReset;

         ParticleEditor = new ParticleEditorController();
         EscapeMenu = new EscapeMenuController();
         Chat = new ChatController();
         CharacterCreator = new CharacterCreatorController();
         LoadingScreen = new LoadingScreenController();
         Options = new OptionsController();
         
         GameMenu = new InGameMenuController();
         // GameMenu is the only sub-controller that gets an explicit Initialize call here.
         GameMenu.Initialize();

         AchievementUnlocked = new AchievementUnlockedOverlayController();
         ActiveAchievement = new ActiveAchievementController();
         ShippingCatalogue = new ShippingCatalogueController();
         RenamerController = new RenamerController();
         Fishing = new FishingController();
         DialogueOptions = new DialogueOptionController();
         Interruptions = new InterruptionOverlayController();
         Notifications = new NotificationController();
         ActiveRecipe = new ActiveRecipeController();
         Wardrobe = new WardrobeController();
         PlayerList = new PlayerListController();
         Clock = new ClockController();
         TotemRequirements = new TotemRequirementsController();
         Mailbox = new MailboxController();
         QuestLog = new JournalQuestLogController();
         LinePlacerSettings = new LinePlacerSettingsController();
         SpherePlacerSettings = new SpherePlacerSettingsController();
         FaceExtruderSettings = new FaceExtruderSettingsController();
         BoxPlacerSettings = new BoxPlacerSettingsController();
         SignSettingsController = new SignSettingsController();
         StealPromptController = new StealPromptController();
         NetIssuesPromptController = new NetIssuesPromptController();
         MailCounterController = new MailCounterController();
         CalendarController = new CalendarController();
         MiniGameController = new MiniGameController();
         OnScreenGuideController = new OnScreenGuideController();
         GuidesMenuController = new GuidesMenuController();
         UnlearntRecipesPromptController = new UnlearntRecipesPromptController();

         // This is set only after every field has been assigned, so the guard in UpdateModalModes
         // cannot pass while some controllers are still null.
         _initialized = true;
      }

      /// <summary>
      /// Runs on every OnPageReady, including later page reloads. It recaptures the mouse and then
      /// calls Refresh on all 35 sub-controllers. The cached capture and pause flags are left
      /// unchanged.
      /// </summary>
      private void OnWebViewReset() {
         ClientContext.UserInput.CaptureMouse();
         EscapeMenu.Refresh();
         ParticleEditor.Refresh();
         Options.Refresh();
         CharacterCreator.Refresh();
         LoadingScreen.Refresh();
         Chat.Refresh();
         GameMenu.Refresh();
         AchievementUnlocked.Refresh();
         ActiveAchievement.Refresh();
         ShippingCatalogue.Refresh();
         RenamerController.Refresh();
         Fishing.Refresh();
         DialogueOptions.Refresh();
         Interruptions.Refresh();
         ActiveRecipe.Refresh();
         Wardrobe.Refresh();
         PlayerList.Refresh();
         Clock.Refresh();
         Notifications.Refresh();
         TotemRequirements.Refresh();
         Mailbox.Refresh();
         QuestLog.Refresh();
         LinePlacerSettings.Refresh();
         SpherePlacerSettings.Refresh();
         FaceExtruderSettings.Refresh();
         BoxPlacerSettings.Refresh();
         SignSettingsController.Refresh();
         StealPromptController.Refresh();
         NetIssuesPromptController.Refresh();
         MailCounterController.Refresh();
         CalendarController.Refresh();
         MiniGameController.Refresh();
         OnScreenGuideController.Refresh();
         GuidesMenuController.Refresh();
         UnlearntRecipesPromptController.Refresh();
      }

      /// <summary>
      /// The sub-controllers are updated before UpdateModalModes, so any overlay they open or close
      /// this frame is already counted. Mailbox updates afterwards, and its changes are only seen
      /// on the next frame. Only AchievementUnlocked, Notifications and the dialogue vignette
      /// receive the timestep.
      /// </summary>
      public void Update(Timestep timestep) {
         CharacterCreator.Update();
         AchievementUnlocked.Update(timestep);
         GameMenu.Update();
         ShippingCatalogue.Update();
         RenamerController.Update();
         Notifications.Update(timestep);
         Wardrobe.Update();
         DialogueOptions.UpdateVignette(timestep);
         UpdateModalModes();
         Mailbox.Update();
      }

      public void UpdateModalModes() {
         if(!_initialized) {
            throw new Exception("OverlayController not initialized");
         }

         // The chain uses short-circuit OR. It stops at the first overlay that reports true, so
         // the CaptureInput methods after it are not called on that frame. Chat is deliberately
         // left out of this value.
         bool webOverlayActive = LoadingScreen.CaptureInput()
                 || PlayerList.CaptureInput()
                 || Fishing.CaptureInput()
                 || EscapeMenu.CaptureInput()
                 || DialogueOptions.CaptureInput()
                 || RenamerController.CaptureInput()
                 || GameMenu.CaptureInput()
                 || Options.CaptureInput()
                 || TotemRequirements.CaptureInput()
                 || Wardrobe.CaptureInput()
                 || ParticleEditor.CaptureInput()
                 || ShippingCatalogue.CaptureInput()
                 || CharacterCreator.CaptureInput()
                 || Interruptions.CaptureInput()
                 || Mailbox.CaptureInput()
                 || QuestLog.CaptureInput()
                 || LinePlacerSettings.CaptureInput()
                 || SpherePlacerSettings.CaptureInput()
                 || FaceExtruderSettings.CaptureInput()
                 || BoxPlacerSettings.CaptureInput()
                 || SignSettingsController.CaptureInput()
                 || StealPromptController.CaptureInput()
                 || NetIssuesPromptController.CaptureInput()
                 || MailCounterController.CaptureInput()
                 || CalendarController.CaptureInput()
                 || MiniGameController.CaptureInput()
                 || OnScreenGuideController.CaptureInput()
                 || GuidesMenuController.CaptureInput()
                 || UnlearntRecipesPromptController.CaptureInput();

         // An open chat alone is enough to acquire full input. Because chat is not part of
         // webOverlayActive, it does not block lite input below. Worked example: Escape opens and
         // the value becomes true, so Acquire runs once. On following frames nothing happens. When
         // Escape closes, Release runs once.
         bool newInputState = webOverlayActive || Chat.CaptureInput();
         if (newInputState != _capturedInput) {
            _capturedInput = newInputState;
            if (newInputState) {
                ClientContext.WebOverlayRenderer.AcquireInputControl();
            } else {
                ClientContext.WebOverlayRenderer.ReleaseInputControl();
            }
         }

         // Lite input applies only when no web overlay is capturing input, the dialogue vignette
         // is shown, and the dialogue itself is not capturing. For example, if a vignette is
         // visible and nothing else is open, AcquireLiteInputControl is called once.
         bool newLiteInputState = !webOverlayActive && DialogueOptions.VignetteDisplayed() && !DialogueOptions.CaptureInput();
         if (newLiteInputState != _liteCapturedInput) {
            _liteCapturedInput = newLiteInputState;
            if(newLiteInputState) {
                ClientContext.WebOverlayRenderer.AcquireLiteInputControl();
            } else {
                ClientContext.WebOverlayRenderer.ReleaseLiteInputControl();
            }
         }

         // Fishing, DialogueOptions and Chat are not in this expression, so none of them can pause
         // the game on its own. As with the input flags, the request is only sent to PlayerFacade
         // when the value changes.
         bool newPauseState = LoadingScreen.PauseGame()
                               || CharacterCreator.PauseGame()
                               || EscapeMenu.PauseGame()
                               || GameMenu.PauseGame()
                               || Interruptions.PauseGame()
                               || PlayerList.PauseGame()
                               || ShippingCatalogue.PauseGame()
                               || TotemRequirements.PauseGame()
                               || Wardrobe.PauseGame()
                               || Options.PauseGame()
                               || RenamerController.PauseGame()
                               || ParticleEditor.PauseGame()
                               || Mailbox.PauseGame()
                               || QuestLog.PauseGame()
                               || LinePlacerSettings.PauseGame()
                               || SpherePlacerSettings.PauseGame()
                               || FaceExtruderSettings.PauseGame()
                               || BoxPlacerSettings.PauseGame()
                               || SignSettingsController.CaptureInput()
                               || StealPromptController.CaptureInput()
                               || NetIssuesPromptController.CaptureInput()
                               || MailCounterController.CaptureInput()
                               || CalendarController.CaptureInput()
                               || MiniGameController.CaptureInput()
                               || OnScreenGuideController.CaptureInput()
                               || GuidesMenuController.CaptureInput()
                               || UnlearntRecipesPromptController.CaptureInput();

         if (newPauseState != _pauseState) {
             _pauseState = newPauseState;
             ClientContext.PlayerFacade.SetPauseRequest(newPauseState);
         }
         // The loading screen, interruptions or particle editor taking input hides the HUD: the
         // chat history, clock, active achievement and active recipe. Chat history is only hidden
         // here and is never shown again by this method.
         bool killUi = LoadingScreen.CaptureInput()
              || Interruptions.CaptureInput()
              || ParticleEditor.CaptureInput();

         if (killUi) ClientContext.OverlayController.Chat.HideHistory();
         // Show and Hide are called on every frame, not only on transitions. The clock also needs
         // PlayerFacade.ShowClock to be true.
         if (!killUi && ClientContext.PlayerFacade.ShowClock) {
             ClientContext.OverlayController.Clock.Show();
         } else {
             ClientContext.OverlayController.Clock.Hide();
         }
         // The achievement tracker is shown only when the player wants it displayed and at least
         // one achievement is still locked.
         if (!killUi && ClientContext.PlayerFacade.DisplayActiveAchievement() && !ClientContext.OverlayController.ActiveAchievement.AllUnlocked()) {
             ClientContext.OverlayController.ActiveAchievement.Show();
         } else {
             ClientContext.OverlayController.ActiveAchievement.Hide();
         }
         // The recipe tracker is shown whenever a recipe is set and the HUD is not killed.
         if (!killUi && ClientContext.OverlayController.ActiveRecipe.ActiveRecipe != null) {
             ClientContext.OverlayController.ActiveRecipe.Show();
         } else {
             ClientContext.OverlayController.ActiveRecipe.Hide();
         }
         // Native rendering is suppressed while either the network-issues prompt or the
         // unlearnt-recipes prompt is open.
         SetNativeRenderingSuppression(NetIssuesPromptController.IsOpen() || UnlearntRecipesPromptController.IsOpen());
      }
      /// <summary>
      /// Commands are not checked for duplicates, and the queue has no size limit until Control
      /// drains it.
      /// </summary>
      public void AddCommand(Blob command) {
         _commands.Enqueue(command);
      }

      /// <summary>
      /// Every queued command is passed to the driver in the order it was added, and the queue ends
      /// empty.
      /// </summary>
      public void Control(EntityControllerDriver controller) {
         while (_commands.Count > 0) controller.AddExtendedAction(_commands.Dequeue());
      }

      /// <summary>
      /// The string argument is ignored. This always hides the character creator as well.
      /// </summary>
      public void OnHideAll(string arg) {
         Hide(true);
      }

      /// <summary>
      /// This closes the interactive panels but not AchievementUnlocked, ActiveAchievement,
      /// Fishing, DialogueOptions, Interruptions, ActiveRecipe, Clock or Notifications. If
      /// hideCharacterCreator is false and the creator is open, it keeps capturing input, so the
      /// mouse is not recaptured.
      /// </summary>
      public void Hide(bool hideCharacterCreator = true) {
         ParticleEditor.Hide();
         EscapeMenu.Hide();
         Options.Hide();
         if (hideCharacterCreator) {
             CharacterCreator.Hide();
         }
         LoadingScreen.Hide();
         Chat.Hide();
         GameMenu.Hide();
         ShippingCatalogue.Hide();
         RenamerController.Hide();
         Wardrobe.Hide();
         PlayerList.Hide();
         TotemRequirements.Hide();
         Mailbox.Hide();
         QuestLog.Hide();
         LinePlacerSettings.Hide();
         SpherePlacerSettings.Hide();
         FaceExtruderSettings.Hide();
         BoxPlacerSettings.Hide();
         SignSettingsController.Hide();
         StealPromptController.Hide();
         NetIssuesPromptController.Hide();
         MailCounterController.Hide();
         CalendarController.Hide();
         MiniGameController.Hide();
         OnScreenGuideController.Hide();
         GuidesMenuController.Hide();
         UnlearntRecipesPromptController.Hide();
         // Recomputing at once releases input and the pause as soon as the panels close, rather
         // than on the next frame. This also makes _capturedInput current for the check below.
         UpdateModalModes();

         if (!_capturedInput) {
            ClientContext.UserInput.CaptureMouse();
         }
      }

      /// <summary>
      /// Only the character creator's binds are validated here.
      /// </summary>
      public void Validate() {
         CharacterCreator.ValidateBinds();
      }

      /// <summary>
      /// Counts any overlay as open, including transient ones such as the achievement popup,
      /// fishing, interruptions and dialogue. The loading screen, chat, clock, notifications,
      /// active achievement and active recipe are not counted.
      /// </summary>
      public bool IsOpen() {
         return   ParticleEditor.IsOpen()
               || EscapeMenu.IsOpen()
               || Options.IsOpen()
               || CharacterCreator.IsOpen()
               || GameMenu.IsOpen()
               || AchievementUnlocked.IsOpen()
               || ShippingCatalogue.IsOpen()
               || RenamerController.IsOpen()
               || Fishing.IsOpen()
               || Interruptions.IsOpen()
               || Wardrobe.IsOpen()
               || PlayerList.IsOpen()
               || DialogueOptions.IsOpen()
               || TotemRequirements.IsOpen()
               || Mailbox.IsOpen()
               || QuestLog.IsOpen()
               || LinePlacerSettings.IsOpen()
               || SpherePlacerSettings.IsOpen()
               || FaceExtruderSettings.IsOpen()
               || BoxPlacerSettings.IsOpen()
               || SignSettingsController.IsOpen()
               || StealPromptController.IsOpen()
               || NetIssuesPromptController.IsOpen()
               || MailCounterController.IsOpen()
               || CalendarController.IsOpen()
               || MiniGameController.IsOpen()
               || OnScreenGuideController.IsOpen()
               || GuidesMenuController.IsOpen()
               || UnlearntRecipesPromptController.IsOpen();
      }

      /// <summary>
      /// Uses the same list as IsOpen but drops AchievementUnlocked, Fishing, Interruptions and
      /// DialogueOptions, so only menu-like panels count.
      /// </summary>
      public bool IsMenuOpen() {
         return   ParticleEditor.IsOpen()
               || EscapeMenu.IsOpen()
               || Options.IsOpen()
               || CharacterCreator.IsOpen()
               || GameMenu.IsOpen()
               || ShippingCatalogue.IsOpen()
               || RenamerController.IsOpen()
               || Wardrobe.IsOpen()
               || PlayerList.IsOpen()
               || TotemRequirements.IsOpen()
               || Mailbox.IsOpen()
               || QuestLog.IsOpen()
               || LinePlacerSettings.IsOpen()
               || SpherePlacerSettings.IsOpen()
               || FaceExtruderSettings.IsOpen()
               || BoxPlacerSettings.IsOpen()
               || SignSettingsController.IsOpen()
               || StealPromptController.IsOpen()
               || NetIssuesPromptController.IsOpen()
               || MailCounterController.IsOpen()
               || CalendarController.IsOpen()
               || MiniGameController.IsOpen()
               || OnScreenGuideController.IsOpen()
               || GuidesMenuController.IsOpen()
               || UnlearntRecipesPromptController.IsOpen();
      }

      /// <summary>
      /// Every overlay is hidden first, and the interruptions use HideNightTransition. Only after
      /// that is Reset called on each sub-controller.
      /// </summary>
      public void Reset() {
         ParticleEditor.Hide();
         EscapeMenu.Hide();
         Options.Hide();
         CharacterCreator.Hide();
         LoadingScreen.Hide();
         Chat.Hide();
         GameMenu.Hide();
         AchievementUnlocked.Hide();
         ActiveAchievement.Hide();
         ShippingCatalogue.Hide();
         RenamerController.Hide();
         Fishing.Hide();
         DialogueOptions.Hide();
         Interruptions.HideNightTransition();
         ActiveRecipe.Hide();
         Wardrobe.Hide();
         PlayerList.Hide();
         Clock.Hide();
         TotemRequirements.Hide();
         Mailbox.Hide();
         QuestLog.Hide();
         LinePlacerSettings.Hide();
         SpherePlacerSettings.Hide();
         FaceExtruderSettings.Hide();
         BoxPlacerSettings.Hide();
         SignSettingsController.Hide();
         StealPromptController.Hide();
         NetIssuesPromptController.Hide();
         MailCounterController.Hide();
         CalendarController.Hide();
         MiniGameController.Hide();
         OnScreenGuideController.Hide();
         GuidesMenuController.Hide();
         UnlearntRecipesPromptController.Hide();

         ParticleEditor.Reset();
         EscapeMenu.Reset();
         Options.Reset();
         CharacterCreator.Reset();
         LoadingScreen.Reset();
         Chat.Reset();
         GameMenu.Reset();
         AchievementUnlocked.Reset();
         ActiveAchievement.Reset();
         ShippingCatalogue.Reset();
         RenamerController.Reset();
         Fishing.Reset();
         DialogueOptions.Reset();
         Interruptions.Reset();
         ActiveRecipe.Reset();
         Wardrobe.Reset();
         PlayerList.Reset();
         Clock.Reset();
         TotemRequirements.Reset();
         Mailbox.Reset();
         QuestLog.Reset();
         LinePlacerSettings.Reset();
         SpherePlacerSettings.Reset();
         FaceExtruderSettings.Reset();
         BoxPlacerSettings.Reset();
         SignSettingsController.Reset();
         StealPromptController.Reset();
         NetIssuesPromptController.Reset();
         MailCounterController.Reset();
         CalendarController.Reset();
         MiniGameController.Reset();
         OnScreenGuideController.Reset();
         GuidesMenuController.Reset();
         UnlearntRecipesPromptController.Reset();

         // The cached flags are cleared directly, and Release and unpause are sent unconditionally
         // rather than through UpdateModalModes. This way the renderer and PlayerFacade receive
         // the calls even when the cached values already read false.
         _capturedInput = false;
         _pauseState = false;
         ClientContext.WebOverlayRenderer.ReleaseInputControl();
         ClientContext.PlayerFacade.SetPauseRequest(false);
         ClientContext.UserInput.CaptureMouse();
         Chat.ClearHistory();

         // The overlay renderer is reset last, after every sub-controller has been reset.
         ClientContext.OverlayRenderer.Reset();
      }

      /// <summary>
      /// Input forwarding is skipped entirely while Options is waiting on a key binding. The
      /// non-short-circuit &amp; still gives the same result as &amp;&amp;. For example,
      /// skipLetters true with fishing closed means the player is typing, while skipLetters true
      /// with fishing open is only typing if one of the listed text fields is focused.
      /// </summary>
      public void ProcessInput(bool skipLetters) {
         if(!Options.IsWaitingOnKeyBinding()) {
            bool activelyTyping = ((!Fishing.IsOpen() & skipLetters)
                	|| GameMenu.Catalogue.IsTextFilterFocused()
                	|| RenamerController.IsTextFilterFocused()
                	|| ShippingCatalogue.IsTextFilterFocused()
                    || RenamerController.IsTextFilterFocused()
                    || SignSettingsController.IsTextFilterFocused()
                    || CharacterCreator.IsTextInputSelected()
                    || MailCounterController.IsTextFilterFocused()
                    || GameMenu.RecipeBook.IsTextFilterFocused());
            ClientContext.WebOverlayRenderer.ProcessInput(activelyTyping);
         }
      }

      /// <summary>
      /// Uses the same typing test as ProcessInput, but passes it to the renderer's lite input
      /// path.
      /// </summary>
      public void ProcessLiteInput(bool skipLetters) {
         if (!Options.IsWaitingOnKeyBinding()) {
            bool activelyTyping = ((!Fishing.IsOpen() & skipLetters)
                || GameMenu.Catalogue.IsTextFilterFocused()
                || RenamerController.IsTextFilterFocused()
                || ShippingCatalogue.IsTextFilterFocused()
                || RenamerController.IsTextFilterFocused()
                || SignSettingsController.IsTextFilterFocused()
                || CharacterCreator.IsTextInputSelected()
                || MailCounterController.IsTextFilterFocused()
                || GameMenu.RecipeBook.IsTextFilterFocused());
            ClientContext.WebOverlayRenderer.ProcessLiteInput(activelyTyping);
         }
      }

      /// <summary>
      /// Each call is null-checked, so this is safe to call before Initialize. Only the loading
      /// screen, chat and interruptions take part.
      /// </summary>
      public void CleanupOldSession() {
         if(LoadingScreen != null) {
            LoadingScreen.CleanupOldSession();
         }
         if(Chat != null) {
            Chat.CleanupOldSession();
         }
         if(Interruptions != null) {
            Interruptions.CleanupOldSession();
         }
      }
      
      public bool NativeRenderingSuppressed() {
          return _suppressNativeRendering;
      }

      public void SetNativeRenderingSuppression(bool val) {
         _suppressNativeRendering = val;
      }

      /// <summary>
      /// Forces a pause request without consulting the overlays. The next UpdateModalModes compares
      /// against its own computed state. If no pausing overlay is open, it will send false again.
      /// For example: this call sends true, and the following frame, with nothing open, sends
      /// false.
      /// </summary>
      public void SetAndSendPausePacket() {
         _pauseState = true;
         ClientContext.PlayerFacade.SetPauseRequest(true);
      }
   }

   /// <summary>
   /// Only the player-one gamepad is read. Sample must be called before the queries each frame,
   /// because every query reads the stored _state snapshot.
   /// </summary>
   internal sealed class JoystickSampler : IDisposable {
      /// <summary>
      /// One-shot timer, since AutoReset is false. System.Timers.Timer raises Elapsed on a
      /// thread-pool thread when no synchronizing object is set, so _active is cleared off the
      /// calling thread.
      /// </summary>
      private readonly Timer _activeTimer;
      private bool _connected;
      private bool _active;
      /// <summary>
      /// Milliseconds, which gives 60 seconds of no input before the pad counts as inactive.
      /// </summary>
      private const int ActiveTimeout = 60000;

      /// <summary>
      /// Each stick axis has its own flag. The first read only seeds the previous value and does
      /// not feed the activity timer.
      /// </summary>
      private bool _leftStickXInit;
      private bool _leftStickYInit;
      private bool _rightStickXInit;
      private bool _rightStickYInit;

      /// <summary>
      /// The float.MaxValue starting values are overwritten on the first read before they are ever
      /// compared.
      /// </summary>
      private float _prevLeftStickX = float.MaxValue;
      private float _prevRightStickX = float.MaxValue;
      private float _prevLeftStickY = float.MaxValue;
      private float _prevRightStickY = float.MaxValue;

      /// <summary>
      /// A single axis must move by more than this between two reads to count as use. For example,
      /// 0.1 to 0.4 is a change of 0.3 and counts; 0.1 to 0.3 is 0.2 and does not.
      /// </summary>
      private const float StickActiveMinChange = 0.25f;

      private GamePadState _state;

      /// <summary>
      /// The connection is detected before the timer exists. The timer starts disabled, and when it
      /// elapses it clears _active.
      /// </summary>
      public JoystickSampler() {
         ScanDevices();
         _activeTimer = new Timer {
            AutoReset = false,
            Enabled = false,
            Interval = ActiveTimeout,
         };
         _activeTimer.Elapsed += (sender, args) => _active = false;
      }

      /// <summary>
      /// Sample does nothing while disconnected. On a read failure it logs the error and marks the
      /// pad disconnected, and it stays that way until ScanDevices finds it again.
      /// </summary>
      public void Sample() {
         if(_connected) {
            try {
                _state = GamePad.GetState(PlayerIndex.One);
            } catch (Exception ex) {
                Logger.WriteLine("Failure handling gamepad input: " + ex.Message);
                Disconnect();
            }
         }
      }

      /// <summary>
      /// Only clears the connected flag. After this, every query returns false or 0 until
      /// ScanDevices runs again.
      /// </summary>
      public void Dispose() {
         Disconnect();
      }

      private void Disconnect() {
         _connected = false;
      }

      /// <summary>
      /// Input that is not active arms the countdown, but only if it is not already running, so
      /// idle queries do not restart it. Active input stops a running countdown or refreshes the
      /// interval, then marks the pad active. For example, pressing A makes the pad active;
      /// releasing it starts the countdown; after 60 idle seconds, Elapsed clears _active.
      /// </summary>
      private bool SetActiveTimer(bool controlActive) {

         if(!controlActive) {
            if(!_activeTimer.Enabled) {
               _activeTimer.Enabled = true;
            }
            return false;
         }

         if(_activeTimer.Enabled) {
            _activeTimer.Enabled = false;
         }
         else {
            _activeTimer.Interval = ActiveTimeout;
         }
         _active = true;

         return true;
      }

      /// <summary>
      /// Reports false as soon as the pad disconnects, even while _active is still set.
      /// </summary>
      public bool IsActive() {
         return IsConnected() && _active;
      }

      public bool IsConnected() {
         return _connected;
      }

      /// <summary>
      /// Each button query reports whether the button is held, not a fresh press. Every call also
      /// feeds the activity timer: a held button keeps the pad active, and a released one arms the
      /// timeout.
      /// </summary>
      public bool ButtonAPressed() {
         if(!_connected) {
             return false;
         }

         return SetActiveTimer(_state.IsButtonDown(Buttons.A));
      }

      public bool ButtonBPressed() {
         if(!_connected) {
             return false;
         }

         return SetActiveTimer(_state.IsButtonDown(Buttons.B));
      }

      public bool ButtonXPressed() {
         if(!_connected) {
             return false;
         }

         return SetActiveTimer(_state.IsButtonDown(Buttons.X));
      }

      public bool ButtonYPressed() {
         if(!_connected) {
             return false;
         }

         return SetActiveTimer(_state.IsButtonDown(Buttons.Y));
      }

      public bool ButtonLeftShoulderPressed() {
         if(!_connected) {
             return false;
         }

         return SetActiveTimer(_state.IsButtonDown(Buttons.LeftShoulder));
      }

      public bool ButtonRightShoulderPressed() {
         if(!_connected) {
             return false;
         }

         return SetActiveTimer(_state.IsButtonDown(Buttons.RightShoulder));
      }

      public bool ButtonBackPressed() {
         if(!_connected) {
             return false;
         }

         return SetActiveTimer(_state.IsButtonDown(Buttons.Back));
      }

      public bool ButtonStartPressed() {
         if(!_connected) {
             return false;
         }

         return SetActiveTimer(_state.IsButtonDown(Buttons.Start));
      }

      /// <summary>
      /// The analog trigger counts as pressed at or above Constants.JoystickTriggerThreshold, so a
      /// value exactly at the threshold counts.
      /// </summary>
      public bool ButtonLeftTriggerPressed() {
         if(!_connected) {
             return false;
         }

         return SetActiveTimer(_state.Triggers.Left >= Constants.JoystickTriggerThreshold);
      }

      public bool ButtonRightTriggerPressed() {
         if(!_connected) {
             return false;
         }

         return SetActiveTimer(_state.Triggers.Right >= Constants.JoystickTriggerThreshold);
      }

      public bool ButtonDPadUpPressed() {
         if(!_connected) {
             return false;
         }

         return SetActiveTimer(_state.IsButtonDown(Buttons.DPadUp));
      }

      public bool ButtonDPadDownPressed() {
         if(!_connected) {
             return false;
         }

         return SetActiveTimer(_state.IsButtonDown(Buttons.DPadDown));
      }

      public bool ButtonDPadLeftPressed() {
         if(!_connected) {
             return false;
         }

         return SetActiveTimer(_state.IsButtonDown(Buttons.DPadLeft));
      }

      public bool ButtonDPadRightPressed() {
         if(!_connected) {
             return false;
         }
         
         return SetActiveTimer(_state.IsButtonDown(Buttons.DPadRight));
      }

      public bool ButtonLeftStickPressed() {
         if(!_connected) {
             return false;
         }
         return SetActiveTimer(_state.IsButtonDown(Buttons.LeftStick));
      }

      public bool ButtonRightStickPressed() {
         if(!_connected) {
             return false;
         }
         return SetActiveTimer(_state.IsButtonDown(Buttons.RightStick));
      }

      /// <summary>
      /// The stick value is returned only while the pad is active, and 0 otherwise. Activity from
      /// any button or axis unlocks the raw values for all sticks.
      /// </summary>
      public float LeftStickX() {
         if(!_connected) {
             return 0;
         }
         return CheckStickActive(ref _prevLeftStickX, _state.ThumbSticks.Left.X, ref _leftStickXInit);
      }

      public float LeftStickY() {
         if(!_connected) {
             return 0;
         }
         return CheckStickActive(ref _prevLeftStickY, _state.ThumbSticks.Left.Y, ref _leftStickYInit);
      }

      public float RightStickX() {
         if(!_connected) {
             return 0;
         }
         return CheckStickActive(ref _prevRightStickX, _state.ThumbSticks.Right.X, ref _rightStickXInit);
      }

      public float RightStickY() {
         if(!_connected) {
             return 0;
         }
         return CheckStickActive(ref _prevRightStickY, _state.ThumbSticks.Right.Y, ref _rightStickYInit);
      }

      /// <summary>
      /// The previous value is updated on every call. This means slow drift of 0.25 or less per
      /// read never counts as activity, and calling the same axis twice per Sample always sees zero
      /// change. For example, an idle pad reading 0.0 then 0.2 returns 0, and a next read of 0.5
      /// marks the pad active and returns 0.5.
      /// </summary>
      private float CheckStickActive(ref float prevState, float stickValue, ref bool stickStateInitialised) {
         if(stickStateInitialised) {
            SetActiveTimer(Math.Abs(prevState - stickValue) > StickActiveMinChange);

            prevState = stickValue;
         }
         else {
            prevState = stickValue;
            stickStateInitialised = true;
         }
         return _active ? stickValue : 0.0f;
      }

      /// <summary>
      /// Updates _connected from the current player-one capabilities. This can reconnect a pad that
      /// an earlier Sample failure or Dispose marked as disconnected.
      /// </summary>
      public void ScanDevices() {
         
         _connected = GamePad.GetCapabilities(PlayerIndex.One).IsConnected;
      }
   }
}
