/*
 * Mirrors the local player's state and settings on the client, and turns UI actions into command
 * blobs for the entity controller. Each setter or request method updates local fields (sometimes
 * also global Constants) and enqueues a Blob whose "action" key names the command. Control then
 * drains the queue, in FIFO order, into an EntityControllerDriver. RenderUpdate pulls fresh state
 * from PlayerEntityLogic each frame, overwriting many of those fields, and uses revision counters
 * starting at -1 so that UI panels refresh only when server data changed. Reset restores defaults
 * and revisions so that the next RenderUpdate refreshes everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using JetBrains.Annotations;
using Plukit.Base;
using Dornenor.Achievements;
using Dornenor.Core;
using Dornenor.Crafting;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Items.Pricing;
using Dornenor.Logic;
using Dornenor.LivingWorld;
using Dornenor.Mail;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Rendering;

namespace Dornenor.Client {
	/// <summary>
	/// Not thread-guarded: the queue and fields are read and written without locks, so callers are
	/// expected to use it from a single thread.
	/// </summary>
	public sealed class PlayerFacade {
		/// <summary>
		/// FIFO of pending command blobs, filled by the Set/Send/Request methods and emptied only
		/// by Control; commands reach the controller in the order they were enqueued.
		/// </summary>
		private readonly Queue<Blob> _commands = new Queue<Blob>();
		private bool _isAdmin;
		private bool _flyMode;
		private bool _leftHanded;
		private bool _noClipMode;
		private bool _personalCreativeMode;
		private bool _serverCreativeMode;
		private bool _displayChatTimestamps;
		/// <summary>
		/// Starts at 75 degrees; FieldOfView(), Reset and RenderUpdate throw under an attached
		/// debugger if the value drops below 5.
		/// </summary>
		private float _fieldOfView = 75f;
		private bool _displayActiveAchievement = false;
		private float _shoulderFactor;
		private float _shoulderHeight;
		private float _shoulderOffset;
		/// <summary>
		/// Replaced wholesale by Reset and SetCharacterDesign, but updated in place via AssignFrom
		/// in RenderUpdate, so references returned by GetCharacterDesign can go stale after a
		/// replacement.
		/// </summary>
		private CharacterDesign _characterDesign = new CharacterDesign();
		private CharacterOutfit _characterOutfit = new CharacterOutfit();
		private string _uid;
		private EntityId _playerId;
		private bool _characterModelDirty;
		private bool _autoPickupItems = true;
		/// <summary>
		/// Recomputed on every RenderUpdate; it is 0 when no visible panel has an active drag.
		/// </summary>
		private int _currentDraggedItemCount;
		/// <summary>
		/// Latches to true when RenderUpdate sees a new loading-screen revision, and stays true
		/// until ClearSeasonLoadingScreenRequest is called.
		/// </summary>
		public bool SeasonLoadingScreenRequested { get; private set; }
		public int CurrentDraggedItemCount {
			get { return _currentDraggedItemCount; }
		}

		public bool ShowCraftingKeywordTags {
			get { return _showCraftingKeywordTags; }
			set { _showCraftingKeywordTags = value; }
		}

		public bool ShowClock {
			get { return _showClock; }
			// The value is stored even when the clock overlay does not exist yet; in that case
			// nothing is shown or hidden until the setter runs again.
			set {
				_showClock = value;
				if(ClientContext.OverlayController.Clock != null) {
					if(_showClock) {
						ClientContext.OverlayController.Clock.Show();
                    } else {
						ClientContext.OverlayController.Clock.Hide();
                    }
				}
			}
		}
		/// <summary>
		/// The dialogue question, its args and code are replaced together, only when the player's
		/// dialogue revision changes in RenderUpdate.
		/// </summary>
		public string DialogueQuestion { get; private set; }

		public NotificationParams DialogueQuestionArgs {
			get; private set;
		}

		public string DialogueCode { get; private set; }
		public bool NPCsDontStare { get; private set; }
		public bool IsInMapMode { get; private set; }
		public bool IsInSelfieMode { get; set; }

		/// <summary>
		/// Totems whose regions were toggled on; this is separate from the single totem currently
		/// viewed, and IsShowingTotemRegionFor checks both.
		/// </summary>
		private readonly HashSet<EntityId> _visibleTotemRegions = new HashSet<EntityId>();
		private EntityId _currentTotemViewed = EntityId.NullEntityId;

		public bool RenderHeadsInMapMode { get; set; }

		private bool _showCraftingKeywordTags = true;

		private bool _showClock = true;

		/// <summary>
		/// Both lists are handed to player.PollNotifications on every RenderUpdate, which fills
		/// them.
		/// </summary>
		public readonly List<Notification> ActiveNotifications = new List<Notification>();
		public readonly List<Notification> StickyNotifications = new List<Notification>();

		/// <summary>
		/// Set whenever the design or outfit changes, and cleared just before the save to
		/// LastPlayedCharacter in RenderUpdate.
		/// </summary>
		private bool _pendingSavePlayerDesign = false;

		/// <summary>
		/// Reused scratch buffer for polled prices; it is cleared after each frame's display
		/// update, so it is empty between frames.
		/// </summary>
		private readonly List<ItemPriceInfo> _requestedPricesTemp = new List<ItemPriceInfo>();
		/// <summary>
		/// CurrentShowingStatusEffects holds what the overlay currently shows, and
		/// PlayerStatusEffects holds what was polled this frame; RenderUpdate diffs the two sets.
		/// </summary>
		public HashSet<PlayerStatusEffects> CurrentShowingStatusEffects = new HashSet<PlayerStatusEffects>();
		public HashSet<PlayerStatusEffects> PlayerStatusEffects = new HashSet<PlayerStatusEffects>();

		public readonly List<string> DialogueOptions = new List<string>();
		public readonly List<NotificationParams> DialogueOptionArgs = new List<NotificationParams>();
		/// <summary>
		/// -1 makes the first RenderUpdate poll dialogue unless the player's revision is also -1.
		/// </summary>
		private long _dialogueRevision = -1;
		public EntityId CurrentConversationPartner = EntityId.NullEntityId;
		/// <summary>
		/// Previous frame's lock state, used to act only on transitions into or out of a
		/// conversation.
		/// </summary>
		private bool _prevLockedInConversation;
		/// <summary>
		/// Both lists stay null until the first RenderUpdate; IsRecipeLearnt returns false while
		/// either is null.
		/// </summary>
		public List<RecipeConfiguration> CookingRecipes;
		public List<RecipeConfiguration> CraftingRecipes;

		public readonly EntityInventoryItems ClientInventoryItems;
		/// <summary>
		/// Wraps ClientInventoryItems and refreshes it from the server inventory when the inventory
		/// or recipe book is open.
		/// </summary>
		public readonly EntityInventoryItemsLatencyResolver InventoryLatencyResolver;

		private long _serverCharacterDesignRevision = -1;
		private bool _showWrongToolNotifs = true;
		public Nullable<Vector3D> PlayerPosition;
		public bool HasPlayerPosition;
		public Vector3D PlayerEyesPosition;
		private Vector3D _tripodPosition;
		public Nullable<Heading> PlayerHeading;
		public PlayerReputation Reputation { get; private set; }

		/// <summary>
		/// -1 means "not yet received"; HasUnreadMail and HasMail treat it as no mail.
		/// </summary>
		private int _unreadMail = -1;
		private long _mailRevision = -1;
		private long _mailCount = -1;
		private int _journalQuestsRevision = -1;
		private int _selectedQuestRevision = -1;
		private int _dailyQuestsRevision = -1;
		private int _loadingScreenRequestRevision = -1;
		/// <summary>
		/// Reused buffer for achievements sent to the platform, pre-sized to the count of all
		/// achievement configurations.
		/// </summary>
		private readonly List<Achievement> _progressedAchievements;
		private String _dornenorNetAddress;
		private bool _playerCantTeleport;
		/// <summary>
		/// False until the full unlocked list has been sent to the platform once; after that, only
		/// progressed achievements are sent.
		/// </summary>
		private bool _unlockedAchievements;
		private string _nextJournalTab;
		/// <summary>
		/// Null until the first RenderUpdate; ClaimMailItems and ClaimMailPetals index into it.
		/// </summary>
		private MailItem[] _playerMail;

		/// <summary>
		/// Needs GameContext.AchievementDatabase to be ready, since it reads the achievement count
		/// to size the buffer.
		/// </summary>
		public PlayerFacade() {
			this.ClientInventoryItems = new EntityInventoryItems();
			this.InventoryLatencyResolver = new EntityInventoryItemsLatencyResolver(this.ClientInventoryItems);
			_progressedAchievements = new List<Achievement>(GameContext.AchievementDatabase.GetAllAchievementConfigurations(true).Count);
		}

		public bool PlayerIsAdmin() {
			return _isAdmin;
		}

		public bool FlyMode() {
			return _flyMode;
		}

		/// <summary>
		/// The local flag changes at once, but RenderUpdate overwrites it from
		/// player.FlyingEnabled() every frame, so it only persists if the player logic reports the
		/// new value.
		/// </summary>
		public void SetFlyMode(bool value) {
			this._flyMode = value;
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", FlyModeCommand.KindCode);
			blob.SetBool("value", value);
			_commands.Enqueue(blob);
		}

		public void ReturnHome() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", ReturnHomeCommand.KindCode);
			_commands.Enqueue(blob);
		}

		public bool NoClipMode() {
			return _noClipMode;
		}

		/// <summary>
		/// Same pattern as SetFlyMode: RenderUpdate later replaces the local value with
		/// player.NoClipEnabled().
		/// </summary>
		public void SetNoClipMode(bool value) {
			this._noClipMode = value;
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", NoClipModeCommand.KindCode);
			blob.SetBool("value", value);
			_commands.Enqueue(blob);
		}

		public bool PersonalCreativeMode() {
			return _personalCreativeMode;
		}

		public bool ServerCreativeMode() {
			return _serverCreativeMode;
		}

		/// <summary>
		/// RenderUpdate overwrites this from player.PersonalCreativeModeEnabled(); the server-wide
		/// flag is only ever read from the player.
		/// </summary>
		public void SetPersonalCreativeMode(bool value) {
			this._personalCreativeMode = value;
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", PlayerCreativeModeCommand.KindCode);
			blob.SetBool("value", value);
			_commands.Enqueue(blob);
		}

		public void NotifyTypeWriterComplete(EntityId npc) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", NotifyTypewriterCompleteCommand.KindCode);
			blob.SetLong("npc", npc.Id);
			_commands.Enqueue(blob);
		}

		public void CancelCurrentDialogue() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", CancelDialogueCommand.KindCode);
			_commands.Enqueue(blob);
		}

		public bool IsLeftHanded() {
			return this._leftHanded;
		}

		/// <summary>
		/// Also writes into the stored character design, so a later design save carries the
		/// handedness.
		/// </summary>
		public void LeftHandedMode(bool value) {
			this._leftHanded = value;
			_characterDesign.LeftHanded = value;
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", ChangeCharacterHandednessCommand.KindCode);
			blob.SetBool("leftHanded", _leftHanded);
			_commands.Enqueue(blob);
		}

		/// <summary>
		/// Updates the global Constants.FieldOfView as well, and sends the absolute value under the
		/// "value" key.
		/// </summary>
		public void SetFieldOfView(float value) {
			this._fieldOfView = value;
			Constants.FieldOfView = value;
			this.SendFieldOfViewToServer();
		}

		public void SendFieldOfViewToServer() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", ChangeFieldOfViewCommand.KindCode);
			blob.SetDouble("value", _fieldOfView);
			_commands.Enqueue(blob);
		}

		/// <summary>
		/// Relative change sent under the "delta" key of the same command kind; for example 75 with
		/// value 5 becomes 80 locally and sends delta 5.
		/// </summary>
		public void ChangeFieldOfView(float value) {
			this._fieldOfView += value;
			Constants.FieldOfView += value;
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", ChangeFieldOfViewCommand.KindCode);
			blob.SetDouble("delta", value);
			_commands.Enqueue(blob);
		}

		public bool AutoPickupItems() {
			return this._autoPickupItems;
		}

		/// <summary>
		/// The next RenderUpdate overwrites the local flag from player.AutoPickupItemsEnabled().
		/// </summary>
		public void SetAutoPickItems(bool value) {
			this._autoPickupItems = value;
			this.SendAutoPickupItemsToServer();
		}

		public void SendAutoPickupItemsToServer() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", AutoPickupItemsCommand.KindCode);
			blob.SetBool("value", _autoPickupItems);
			_commands.Enqueue(blob);
		}

		public void SetNpcsDontStare(bool stare) {
			this.NPCsDontStare = stare;
			this.SendNPCsDontStareCommand();
		}

		/// <summary>
		/// Sends the current property value; RenderUpdate also overwrites NPCsDontStare from the
		/// player each frame.
		/// </summary>
		public void SendNPCsDontStareCommand() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", StopStaringCommand.KindCode);
			blob.SetBool("value", this.NPCsDontStare);
			_commands.Enqueue(blob);
		}
		
		private bool _playerIsLicenseOwner = false;

		/// <summary>
		/// Sets the local flag before the player reports ownership; if player.IsFarmLicenseOwner is
		/// still false on the next RenderUpdate, the flag is set back to false without writing the
		/// license file.
		/// </summary>
		public void SendPlayerIsLicenseOwnerCommand() {
			this._playerIsLicenseOwner = true;
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", SetLicenseOwnerCommand.KindCode);
			_commands.Enqueue(blob);
		}

		/// <summary>
		/// Each shoulder setter writes the field and the matching global constant, then enqueues
		/// the value; RenderUpdate refreshes only the factor from the player's camera parameters.
		/// </summary>
		public void SetShoulderFactor(float value) {
			this._shoulderFactor = value;
			Constants.ShoulderFactor = value;
			this.SendShoulderFactorToServer();
		}

		public void SetShoulderHeight(float value) {
			this._shoulderHeight = value;
			Constants.ShoulderHeight = value;
			this.SendShoulderHeightToServer();
		}

		public void SetShoulderOffset(float value) {
			this._shoulderOffset = value;
			Constants.ShoulderOffset = value;
			this.SendShoulderOffsetToServer();
		}

		public void SendShoulderFactorToServer() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", ChangeShoulderFactorCommand.KindCode);
			blob.SetDouble("value", _shoulderFactor);
			_commands.Enqueue(blob);
		}

		public void SendShoulderHeightToServer() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", ChangeShoulderHeightCommand.KindCode);
			blob.SetDouble("value", _shoulderHeight);
			_commands.Enqueue(blob);
		}

		public void SendShoulderOffsetToServer() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", ChangeShoulderOffsetCommand.KindCode);
			blob.SetDouble("value", _shoulderOffset);
			_commands.Enqueue(blob);
		}

		public void ToggleDemoCamera(bool active) {
			var blob = BlobAllocator.Blob(true);
			// The action code is a literal string here rather than a command KindCode.
			blob.SetString("action", "toggleDemoCamera");
			blob.SetBool("active", active);
			_commands.Enqueue(blob);
		}

		public void SetPauseRequest(bool pause) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", TogglePauseRequestCommand.KindCode);
			blob.SetBool("state", pause);
			_commands.Enqueue(blob);
		}

		public void ToggleFaintRequest(bool faint) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", RequestFaintCommand.KindCode);
			blob.SetBool("faint", faint);
			_commands.Enqueue(blob);
		}

		public void ExitSleepRequest() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", ExitSleepCommand.KindCode);
			_commands.Enqueue(blob);
		}

		/// <summary>
		/// Uses the same layout as the list overload with a single entry: child "0" holds an "item"
		/// blob and "count" is 1.
		/// </summary>
		public void SendItemPriceRequest(Item item) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", RequestItemPriceCommand.KindCode);
			item.Store(blob.FetchBlob(IntegerStrings.ToString(0)).FetchBlob("item"));
			blob.SetLong("count", 1);
			_commands.Enqueue(blob);
		}

		/// <summary>
		/// Each item goes under a child named by its index; for example 3 items give children "0",
		/// "1", "2" and count 3, and an empty list sends count 0 with no children.
		/// </summary>
		public void SendItemPriceRequest(List<Item> items) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", RequestItemPriceCommand.KindCode);
			for(var i = 0; i < items.Count; i++) {
				items[i].Store(blob.FetchBlob(IntegerStrings.ToString(i)).FetchBlob("item"));
			}
			blob.SetLong("count", items.Count);
			_commands.Enqueue(blob);
		}

		public void SendFishingResult(bool success) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", FishingResultCommand.KindCode);
			blob.SetBool("result", success);
			_commands.Enqueue(blob);
		}

		public void SendDialogueChoice(int choice) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", DialogueSelectionCommand.KindCode);
			blob.SetLong("choice", choice);
			_commands.Enqueue(blob);
		}

		public float FieldOfView() {
			// The low-value check only throws with a debugger attached; otherwise even a value
			// below 5 is returned.
			if(_fieldOfView < 5.0 && Debugger.IsAttached) { throw new Exception("Fov got set too low, what went wrong ?"); }
			return _fieldOfView;
		}

		public float ShoulderFactor() {
			return _shoulderFactor;
		}

		public float ShoulderHeight() {
			return _shoulderHeight;
		}

		public float ShoulderOffset() {
			return _shoulderOffset;
		}

		public void SetDisplayChatTimestamps(bool value) {
			_displayChatTimestamps = value;
		}

		public bool ChatTimestamps() {
			return _displayChatTimestamps;
		}

		public void SetDisplayActiveAchievement(bool value) {
			_displayActiveAchievement = value;
		}

		public bool DisplayActiveAchievement() {
			return _displayActiveAchievement;
		}

		/// <summary>
		/// Fields not reassigned here, such as handedness, auto pickup, mail array and positions,
		/// keep their values. Field of view is copied back from the current global constant, and
		/// all revisions go to -1 so the next RenderUpdate refreshes every UI panel and resends all
		/// unlocked achievements.
		/// </summary>
		public void Reset() {
			this._isAdmin = false;
			this._flyMode = false;
			this._noClipMode = false;
			this._personalCreativeMode = false;
			this._fieldOfView = Constants.FieldOfView;
			if(_fieldOfView < 5.0 && Debugger.IsAttached) { throw new Exception("Fov got set too low, what went wrong ?"); }
			this._shoulderFactor = Constants.ShoulderFactor;
			this._shoulderHeight = Constants.ShoulderHeight;
			this._shoulderOffset = Constants.ShoulderOffset;
			this._characterDesign = new CharacterDesign();
			this._characterOutfit = new CharacterOutfit();
			this._unreadMail = -1;
			this._mailRevision = -1;
			this._journalQuestsRevision = -1;
			this._selectedQuestRevision = -1;
			this._dailyQuestsRevision = -1;
			this._dornenorNetAddress = "";
			this._mailCount = -1;
			this._unlockedAchievements = false;
			this._serverCharacterDesignRevision = -1;
			this._dialogueRevision = -1;
			this._loadingScreenRequestRevision = -1;
		}

		/// <summary>
		/// Per-frame sync from player logic to this facade and the overlays. Most values are copied
		/// unconditionally, while mail, quests, dialogue, design and loading screen use revision or
		/// value comparisons so UI calls happen only on change. Local settings set earlier are
		/// overwritten here by what the player reports.
		/// </summary>
		public void RenderUpdate(Universe universe, PlayerEntityLogic player, AvatarController avatarController) {
			this.PlayerPosition = avatarController.Physics.Position;
			this.HasPlayerPosition = true;
			this.PlayerEyesPosition = avatarController.EyesPosition();
			this.PlayerHeading = avatarController.Heading();
			this._uid = player.Uid();
			this._playerId = player.PlayerEntity.Id;
			this._isAdmin = player.IsAdmin();
			this._flyMode = player.FlyingEnabled();
			this._noClipMode = player.NoClipEnabled();
			this._tripodPosition = player.GetTripodPosition();
			this._personalCreativeMode = player.PersonalCreativeModeEnabled();
			this._serverCreativeMode = player.CreativeModeEnabled();
			this._fieldOfView = player.CameraParameters.FieldOfView;
			this._playerCantTeleport = player.IsInQuestLocation;
			ClientContext.OverlayController.Clock.UpdateStatus(player.Inventory().GetMoney(), player.CreativeModeEnabled(), player.UnreadMailCount);
			ClientContext.OverlayController.GuidesMenuController.UpdateUnlocks(player.SeenGuides);
			this.CookingRecipes = player.PlayerEntity.RecipeBook.UnlockedCookingRecipes;
			this.CraftingRecipes = player.PlayerEntity.RecipeBook.UnlockedCraftingRecipes;
			this.IsInMapMode = player.IsMapmodeEnabled();
			_autoPickupItems = player.AutoPickupItemsEnabled();
			// Only the first visible panel, in the order catalogue, inventory, wardrobe, recipe
			// book, is checked for drags.
			int draggedItemCount = 0;
			if(ClientContext.OverlayController.GameMenu.Catalogue.IsVisible()) {
				var catalogue = ClientContext.OverlayController.GameMenu.Catalogue;
				if(catalogue.DragSource() != -1) {
					// Hotbar indices read the real stack count from the player inventory; any
					// other source index counts as a single item.
					if(catalogue.DragSource() < Constants.InventoryHotbarSize) {
						draggedItemCount = player.Inventory().GetItemStack(catalogue.DragSource()).Count;
					} else {
						draggedItemCount = 1;
					}
				}
			} else if(ClientContext.OverlayController.GameMenu.Inventory.IsVisible()) {
				// The latency-resolved copy is refreshed before reading from it, so the dragged
				// count reflects this frame's inventory.
				this.InventoryLatencyResolver.Update(player.PlayerEntity.Id, player.Inventory());
				var inventory = ClientContext.OverlayController.GameMenu.Inventory;
				if(inventory.DragSource() != -1) {
					// The inventory uses the full inventory size as its bound and reads from
					// ClientInventoryItems rather than the player inventory.
					if(inventory.DragSource() < Constants.InventorySize) {
						draggedItemCount = this.ClientInventoryItems.GetItemStack(inventory.DragSource()).Count;
					} else {
						draggedItemCount = 1;
					}
				}
			} else if(ClientContext.OverlayController.Wardrobe.IsVisible()) {
				var wardrobe = ClientContext.OverlayController.Wardrobe;
				if(wardrobe.DragSource() != -1) {
					if(wardrobe.DragSource() < Constants.InventoryHotbarSize) {
						draggedItemCount = player.Inventory().GetItemStack(wardrobe.DragSource()).Count;
					} else {
						draggedItemCount = 1;
					}
				}
			} else if(ClientContext.OverlayController.GameMenu.RecipeBook.IsOpen()) {
				// Refreshes the client inventory copy before the recipe book checks for unlearnt
				// recipes.
				this.InventoryLatencyResolver.Update(player.PlayerEntity.Id, player.Inventory());
				ClientContext.OverlayController.GameMenu.RecipeBook.CheckForUnlearntRecipes();
			}
			this._currentDraggedItemCount = draggedItemCount;
			// While the wardrobe or character creator is open, saving to LastPlayedCharacter is
			// deferred; the pending flag stays set until both are closed.
			var restoreCharacterDesignAbility = ClientContext.OverlayController.Wardrobe.IsVisible() || ClientContext.OverlayController.CharacterCreator.IsVisible();
			if(this._fieldOfView < 5.0 && Debugger.IsAttached) { throw new Exception("Fov got set too low, what went wrong ?"); }
			this._shoulderFactor = player.CameraParameters.ShoulderFactor;
			this.NPCsDontStare = player.NPCsDontStare;
			// The -1 start value makes the first frame copy the server design, unless the server
			// revision is also -1.
			if(this._serverCharacterDesignRevision != player.CharacterDesign().Revision) {
				this._serverCharacterDesignRevision = player.CharacterDesign().Revision;
				this._characterDesign.AssignFrom(player.CharacterDesign());
				_pendingSavePlayerDesign = true;
				Logger.WriteLine("Restored character design from remote.");
			}
			var newOutfit = player.Inventory().GetOutfit();
			// Outfit has no revision, so it is compared by content with Same each frame.
			if(!_characterOutfit.Same(newOutfit)) {
				_characterOutfit.AssignFrom(newOutfit);
				_pendingSavePlayerDesign = true;
				Logger.WriteLine("Restored character outfit from remote.");
			}
			if(!restoreCharacterDesignAbility) {
				if(player.IsClientCharacterSaveable()) {
					if(_pendingSavePlayerDesign) {
						try {
							// The flag is cleared before the save, so a save that throws is only
							// logged and is not retried until another change sets the flag again.
							this._pendingSavePlayerDesign = false;
							ClientContext.LastPlayedCharacter.UpdateCharDesign(_characterDesign, _characterOutfit);
						} catch(Exception e) {
							Logger.LogException("Failed to store player character design", e);
						}
					}
				}
			}
			// With the active-achievement display on: an initial reset selects the first-ever
			// achievement; an empty selection becomes the first locked one, or all-unlocked if
			// none remain; an unlocked selection advances by priority, falling back to the first
			// locked one.
			if(this._displayActiveAchievement) {
				var activeAchController = ClientContext.OverlayController.ActiveAchievement;
				if(activeAchController.InitialResetRequested) {
					var firstAchievement = player.Achievements().GetFirstEver();
					activeAchController.SetActiveAchievement(firstAchievement);
					activeAchController.EndInitialReset();
				}
				if(!ClientContext.OverlayController.ActiveAchievement.AllUnlocked()) {
					if(activeAchController.GetActiveAchievement() == null) {
						var firstLocked = player.Achievements().GetFirstLockedAchievement();
						if(firstLocked == null) {
							activeAchController.SetAllUnlocked();
						} else {
							activeAchController.SetActiveAchievement(firstLocked);
						}
					} else if(player.Achievements().IsUnlocked(activeAchController.GetActiveAchievement())) {
						var nextAchievement = activeAchController.GetActiveAchievement().GetNextBasedOnPriority();
						if(nextAchievement == null) {
							var firstLocked = player.Achievements().GetFirstLockedAchievement();
							if(firstLocked == null) {
								activeAchController.SetAllUnlocked();
							} else {
								activeAchController.SetActiveAchievement(firstLocked);
							}
						} else {
							activeAchController.SetActiveAchievement(nextAchievement);
						}
					}
					var activeAchievement = activeAchController.GetActiveAchievement();
					// AllUnlocked is checked again because the steps above may have just called
					// SetAllUnlocked; the display is redrawn only on new progress or a changed
					// selection.
					if(!ClientContext.OverlayController.ActiveAchievement.AllUnlocked() && (player.Achievements().AchievementHasNewProgress(activeAchievement, false) || activeAchController.ActiveAchievementChanged())) {
						if(player.Achievements().RequirementsMet(activeAchievement)) {
							var progressBlob = BlobAllocator.Blob(true);
							// The progress blob is temporary and is deallocated right after the
							// display reads it.
							player.Achievements().StoreAchievementDisplayProgress(player.PlayerEntity, activeAchievement, progressBlob);
							activeAchController.UpdateDisplay(progressBlob);
							Blob.Deallocate(ref progressBlob);
							ClientContext.OverlayController.GameMenu.AchievementsPage.DisplayActiveAchievementMarker(activeAchievement.AchievementSlot);
						} else {
							// A selection whose requirements are not met is undone rather than
							// shown.
							activeAchController.RevertToPrevious();
						}
					}
				}
			} else {
				// With the display off, only a changed selection is validated: the marker is kept
				// if requirements are met and it is not yet unlocked, otherwise it reverts.
				if(!ClientContext.OverlayController.ActiveAchievement.AllUnlocked() && ClientContext.OverlayController.ActiveAchievement.ActiveAchievementChanged()) {
					var activeAchController = ClientContext.OverlayController.ActiveAchievement;
					if(activeAchController.InitialResetRequested) {
						var firstAchievement = player.Achievements().GetFirstEver();
						activeAchController.SetActiveAchievement(firstAchievement);
						activeAchController.EndInitialReset();
					} else {
						var currentAchievement = ClientContext.OverlayController.ActiveAchievement.GetActiveAchievement();
						if(player.Achievements().RequirementsMet(currentAchievement) && !player.Achievements().IsUnlocked(currentAchievement)) {
							ClientContext.OverlayController.GameMenu.AchievementsPage.DisplayActiveAchievementMarker(currentAchievement.AchievementSlot);
						} else {
							ClientContext.OverlayController.ActiveAchievement.RevertToPrevious();
						}
					}
				}
			}
			// No platform achievement updates are sent for cheated universes. The first frame
			// sends the full unlocked list; later frames send only progressed ones, and only when
			// GetProgressedAchievements reports any.
			if(!universe.IsCheated()) {
				if(_unlockedAchievements) {
					if(player.Achievements().GetProgressedAchievements(_progressedAchievements)) {
						ClientContext.PlatformManager.Platform.UpdateAchievements(_progressedAchievements, player.CreativeModeEnabled());
					}
				} else {
					_progressedAchievements.Clear();
					_progressedAchievements.AddRange(player.Achievements().GetAllUnlockedAchievements());
					ClientContext.PlatformManager.Platform.UpdateAchievements(_progressedAchievements, player.CreativeModeEnabled());
					this._unlockedAchievements = true;
				}
			}
			player.PollItemPrice(_requestedPricesTemp);
			ClientContext.OverlayController.ShippingCatalogue.UpdateDisplayPrice(_requestedPricesTemp);
			_requestedPricesTemp.Clear();
			player.PollNotifications(ActiveNotifications, StickyNotifications);
			var overlay = ClientContext.WebOverlayRenderer;
			// The status-effect diff works like this: showing {A,B} and polled {B,C} calls
			// hideEffect for A, drops A, then adds C and calls showStatusEffects plus showEffect
			// for C, while B stays untouched.
			PlayerStatusEffects.Clear();
			player.StatusManager.PollEffects(PlayerStatusEffects);
			foreach(PlayerStatusEffects effects in CurrentShowingStatusEffects) {
				if(!PlayerStatusEffects.Contains(effects)) {
					overlay.Call("hideEffect", effects.ToString(), null, null, null, null, null);
				}
			}
			// Removal happens after the hide loop because changing the set while enumerating it
			// would throw.
			CurrentShowingStatusEffects.RemoveAll(x => !PlayerStatusEffects.Contains(x));
			foreach(PlayerStatusEffects effects in PlayerStatusEffects) {
				if(!CurrentShowingStatusEffects.Contains(effects)) {
					CurrentShowingStatusEffects.Add(effects);
					overlay.Call("showStatusEffects", null, null, null, null, null, null);
					overlay.Call("showEffect", effects.ToString(), null, null, null, null, null);
				}
			}

			string code;
			string question;
			NotificationParams questionArgs;
			// Options are polled only on a revision change; an empty option list hides the
			// dialogue panel.
			if(player.DialogueRevision != _dialogueRevision) {
				_dialogueRevision = player.DialogueRevision;
				player.PollDialogueOptions(out code, out question, out questionArgs, this.DialogueOptions, this.DialogueOptionArgs);
				this.DialogueQuestion = question;
				this.DialogueQuestionArgs = questionArgs;
				this.DialogueCode = code;
				if(DialogueOptions.Count > 0) {
					ClientContext.OverlayController.DialogueOptions.ShowDialogueOptions();
				} else {
					ClientContext.OverlayController.DialogueOptions.Hide();
				}
			}
			// Acts only on transitions: entering a conversation turns on the vignette and points
			// the look at the partner, and leaving turns it off and clears the look target.
			if(player.LockedInConversation != _prevLockedInConversation) {
				_prevLockedInConversation = player.LockedInConversation;
				this.CurrentConversationPartner = player.ConversationPartner;
				if(!_prevLockedInConversation) {
					ClientContext.OverlayController.DialogueOptions.SetDisplayDialogueVignette(false);
					ClientContext.UserInput.ClearTargetConversationLook();
				} else {
					ClientContext.OverlayController.DialogueOptions.SetDisplayDialogueVignette(true);
					var conversationLookTarget = player.ConversationLookTowards;
					// The stored look direction is inverted before conversion to a control vector,
					// which becomes the look input.
					conversationLookTarget = conversationLookTarget.Invert();
					var control = conversationLookTarget.ToControl();
					ClientContext.UserInput.SetConversationLook(new Vector2F(control.X, control.Y));
				}
			}
			// One-shot flag: it is cleared first, then the conversation heading is reapplied only
			// if the player is still locked in.
			if(player.ResetLockedInConversationHeading) {
				player.SetResetLockedInConversationHeading(false);
				if(player.LockedInConversation) {
					var conversationLookTarget = player.ConversationLookTowards;
					conversationLookTarget = conversationLookTarget.Invert();
					Vector2F control = conversationLookTarget.ToControl();
					ClientContext.UserInput.SetConversationLook(new Vector2F(control.X, control.Y));
				}
			}
			if(this._unreadMail != player.UnreadMailCount) {
				this._unreadMail = player.UnreadMailCount;
			}
			if(this._mailCount != player.MailCount) this._mailCount = player.MailCount;
			// Only the mail revision triggers a mailbox redraw; the unread and total counts above
			// just update cached values.
			if(this._mailRevision != player.MailRevision) {
				this._mailRevision = player.MailRevision;
				ClientContext.OverlayController.Mailbox.UpdateMail(player.Mail, player.DisplayName(), player.MailCount);
			}
			// The three journal revisions are tracked separately so the quest list, the selected
			// quest info and the dailies each redraw independently.
			if(this._journalQuestsRevision != player.JournalClient.StoreRevision) {
				this._journalQuestsRevision = player.JournalClient.StoreRevision;
				ClientContext.OverlayController.QuestLog.UpdateQuests(player.JournalClient.OrderedQuests);
			}
			if(this._selectedQuestRevision != player.JournalClient.SelectedQuestRevision) {
				this._selectedQuestRevision = player.JournalClient.SelectedQuestRevision;
				ClientContext.OverlayController.QuestLog.UpdateQuestInfo(player.JournalClient.ViewedQuestLines, player.JournalClient.ViewedQuestPolaroid);
			}
			if(this._dailyQuestsRevision != player.JournalClient.DailyRevision) {
				this._dailyQuestsRevision = player.JournalClient.DailyRevision;
				ClientContext.OverlayController.QuestLog.UpdateDailyQuests(player.JournalClient.Dailies, universe.DayNightCycle());
			}
			// When ownership becomes true, an empty licenseFlag.txt is written to the local
			// content directory; nothing here removes it when ownership becomes false.
			if(this._playerIsLicenseOwner != player.IsFarmLicenseOwner) {
				this._playerIsLicenseOwner = player.IsFarmLicenseOwner;
				if(this._playerIsLicenseOwner) {
					AtomicFile.WriteText(GameContext.ContentLoader.LocalContentDirectory + "licenseFlag.txt", "");
				}
			}
			// The next tab comes back through the out field and is applied only when GetNextTab
			// returns true.
			if(player.JournalClient.GetNextTab(out _nextJournalTab)) {
				ClientContext.OverlayController.QuestLog.SwitchQuestLogTab(this._nextJournalTab);
			}
			OrderEntry[] sortedPendingOrders;
			player.PollPendingOrders(out sortedPendingOrders);
			ClientContext.OverlayController.ShippingCatalogue.DisplayOrderSalesValues(sortedPendingOrders);
			ClientContext.OverlayController.GameMenu.RecipeBook.SetActiveRecipe(player.PlayerEntity.RecipeBook.ActiveRecipe);
			ClientContext.OverlayController.ActiveRecipe.CheckUpdateCurrentRecipeStep(player.Inventory());
			ClientContext.OverlayController.Fishing.Update(player.PlayerEntity.Id, universe);
			ClientContext.OverlayController.MiniGameController.Update(player.PlayerEntity.Id, universe);
			this.Reputation = player.Reputation;
			// Refreshed every frame so that the claim methods index the latest mail array.
			_playerMail = player.Mail;
			// A new revision latches SeasonLoadingScreenRequested; it is not cleared here.
			if(_loadingScreenRequestRevision != player.LoadingScreenRequestRevision) {
				_loadingScreenRequestRevision = player.LoadingScreenRequestRevision;
				this.RequestSeasonLoadingScreen();
            }
		}

		/// <summary>
		/// Stores a clone rather than the caller's object and marks it for saving; the next server
		/// revision change copies over it in RenderUpdate.
		/// </summary>
		public void SetCharacterDesign(CharacterDesign design) {
			_characterDesign = design.Clone();
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", ChangeCharacterDesignCommand.KindCode);
			this._characterDesign.Store(blob.FetchBlob("characterDesign"));
			_pendingSavePlayerDesign = true;
			this._commands.Enqueue(blob);
		}

		public void ResetWardrobe() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", CloseWardrobeCommand.KindCode);
			_commands.Enqueue(blob);
		}
		
		public void RequestMail(int offset) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", RequestMailCommand.KindCode);
			blob.SetLong("offset", offset);
			_commands.Enqueue(blob);
		}

		/// <summary>
		/// Sends both the mail index and the page offset; the same pair is used by the claim and
		/// delete commands.
		/// </summary>
		public void MarkMailRead(int mail, int offset) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", MarkMailReadCommand.KindCode);
			blob.SetLong("offset", offset);
			blob.SetLong("mail", mail);
			_commands.Enqueue(blob);
		}

		/// <summary>
		/// The index must be valid in the array from the last RenderUpdate: a null array or an
		/// out-of-range index throws, and non-item mail is only logged, with nothing queued.
		/// </summary>
		public void ClaimMailItems(int mail, int offset) {
			var itemMail = _playerMail[mail] as ItemMailItem;
			if(itemMail == null) {
				Logger.WriteLine("Unable to claim mail items. It is not an item mail. MailNum: " + mail + ", MailOffset: " + offset);
				return;
			}
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", ClaimMailItemsCommand.KindCode);
			blob.SetLong("offset", offset);
			blob.SetLong("mail", mail);
			_commands.Enqueue(blob);
		}

		/// <summary>
		/// Same checks as ClaimMailItems, but it requires player mail; any other kind logs and
		/// returns without queuing.
		/// </summary>
		public void ClaimMailPetals(int mail, int offset) {
			var petalMail = _playerMail[mail] as PlayerMailItem;
			if(petalMail == null) {
				Logger.WriteLine("Unable to claim mail petals. It is not an player mail. MailNum: " + mail + ", MailOffset: " + offset);
				return;
			}
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", ClaimMailPetalsCommand.KindCode);
			blob.SetLong("offset", offset);
			blob.SetLong("mail", mail);
			_commands.Enqueue(blob);
		}

		public void DeleteMailItem(int mail, int offset) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", DeleteMailItemCommand.KindCode);
			blob.SetLong("offset", offset);
			blob.SetLong("mail", mail);
			_commands.Enqueue(blob);
		}

		public void RequestJournalQuestEntry(string entry) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", RequestJournalQuestEntryCommand.KindCode);
			blob.SetString("entry", entry);
			_commands.Enqueue(blob);
		}

		public void RequestDailyQuests() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", RequestDailyQuestsCommand.KindCode);
			_commands.Enqueue(blob);
		}

		public void ResetMailbox() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", CloseMailboxCommand.KindCode);
			_commands.Enqueue(blob);
		}

		public void ResetVanity() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", CloseVanityCommand.KindCode);
			_commands.Enqueue(blob);
		}

		/// <summary>
		/// Clears the locally viewed totem before queuing the close command, so its region stops
		/// showing at once unless it was also toggled on.
		/// </summary>
		public void CloseTotemRequirements() {
			ClearCurrentlyViewedTotem();
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", CloseTotemRequirementsCommand.KindCode);
			_commands.Enqueue(blob);
		}

		public void ResetShippingCatalogue() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", CloseShippingCatalogueCommand.KindCode);
			_commands.Enqueue(blob);
		}

		public CharacterDesign GetCharacterDesign() {
			return _characterDesign;
		}

		public CharacterOutfit GetCharacterOutfit() {
			return _characterOutfit;
		}

		/// <summary>
		/// Sends the full outfit but leaves the local outfit unchanged; RenderUpdate picks up the
		/// change when the inventory outfit differs.
		/// </summary>
		public void SwapCharacterStarterOutfit(CharacterOutfit outfit) {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", ChangeStarterOutfitCommand.KindCode);
			outfit.StoreFull(blob.FetchBlob("outfit"));
			_commands.Enqueue(blob);
		}

		/// <summary>
		/// Null, empty or whitespace names throw ArgumentException and nothing is queued.
		/// </summary>
		public void ChangePlayerNickname(string nickname) {
			if(string.IsNullOrWhiteSpace(nickname)) {
				throw new ArgumentException("nickname not valid: " + nickname);
			}
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", ChangeNicknameCommand.KindCode);
			blob.SetString("name", nickname);
			_commands.Enqueue(blob);
		}

		public void SendHasBeenInCharGen() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", PlayerHasSeenCharGenCommand.KindCode);
			_commands.Enqueue(blob);
		}

		/// <summary>
		/// Hands over every queued blob in order and leaves the queue empty; the controller takes
		/// over the blobs.
		/// </summary>
		public void Control(EntityControllerDriver controller) {
			while(_commands.Count > 0) {
				controller.AddExtendedAction(_commands.Dequeue());
			}
		}

		/// <summary>
		/// Compares against the uid cached by RenderUpdate; before the first update that uid is
		/// null.
		/// </summary>
		public bool IsLocalPlayer(Entity entity) {
			var pel = entity.PlayerEntityLogic;
			if(pel == null) return false;
			return pel.Uid() == _uid;
		}

		/// <summary>
		/// Before the first RenderUpdate, _playerId holds its default value.
		/// </summary>
		public bool IsLocalPlayer(EntityId id) {
			return id == _playerId;
		}

		public bool GetCharacterModelDirty() {
			return _characterModelDirty;
		}

		public void SetCharacterModelDirty(bool characterModelDirty) {
			this._characterModelDirty = characterModelDirty;
		}

		/// <summary>
		/// HashSet.Add returns false when the id is already present, which turns it off instead;
		/// the result is the new state, so a first call returns true and a second returns false.
		/// </summary>
		public bool ToggleTotemRegion(EntityId id) {
			if(!_visibleTotemRegions.Add(id)) {
				_visibleTotemRegions.Remove(id);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Shares the same set as ToggleTotemRegion, so toggling either one for an id flips the
		/// state both report.
		/// </summary>
		public bool ToggleTotemBreakable(EntityId id) {
			if(!_visibleTotemRegions.Add(id)) {
				_visibleTotemRegions.Remove(id);
				return false;
			}
			return true;
		}

		public void TurnOffTotemRegion(EntityId id) {
			_visibleTotemRegions.Remove(id);
		}

		/// <summary>
		/// True if the id is the currently viewed totem or was toggled on, so closing the view does
		/// not hide a toggled region.
		/// </summary>
		public bool IsShowingTotemRegionFor(EntityId id) {
			return id == _currentTotemViewed || _visibleTotemRegions.Contains(id);
		}

		public void SetCurrentlyViewedTotem(EntityId id) {
			this._currentTotemViewed = id;
		}

		public void ClearCurrentlyViewedTotem() {
			this._currentTotemViewed = EntityId.NullEntityId;
		}

		public Vector3D TripodPosition() {
			return _tripodPosition;
		}

		public void RequestSeasonLoadingScreen() {
			this.SeasonLoadingScreenRequested = true;
        }

		public void ClearSeasonLoadingScreenRequest() {
			this.SeasonLoadingScreenRequested = false;
		}

		/// <summary>
		/// Counts above zero only, so the -1 "not received" value reads as no unread mail.
		/// </summary>
		public bool HasUnreadMail() {
			return _unreadMail > 0;
		}

		public bool HasMail() {
			return _mailCount > 0;
		}

		/// <summary>
		/// Returns -1 until RenderUpdate has received a count.
		/// </summary>
		public long MailCount() {
			return this._mailCount;
		}

		public void SetActiveDornenorNetAddress(string dornenorNetAddress) {
			this._dornenorNetAddress = dornenorNetAddress;
		}

		[NotNull]
		public string GetActiveDornenorNetAddress() {
			// Null, as before SetActiveDornenorNetAddress or Reset, is returned as an empty
			// string.
			return _dornenorNetAddress ?? "";
		}

		public bool PlayerCantTeleport() {
			return this._playerCantTeleport;
		}

		/// <summary>
		/// Looks for the code in cooking recipes first, then crafting recipes; it is false while
		/// either list is still null.
		/// </summary>
		public bool IsRecipeLearnt(string code) {
			if(CookingRecipes == null || CraftingRecipes == null) return false;
			if(!CookingRecipes.Exists(x => x.Code == code)) {
				if(!CraftingRecipes.Exists(x => x.Code == code)) {
					return false;
				}
			}
			return true;
		}

		public bool IsShowingWrongToolNotifs() {
			return _showWrongToolNotifs;
		}

		public void SetShowingWrongToolNotifs(bool show) {
			this._showWrongToolNotifs = show;
			this.SendShowingWrongToolNotifs();
		}
		
		/// <summary>
		/// Sends the current local flag, unlike values that RenderUpdate overwrites from the
		/// player.
		/// </summary>
		public void SendShowingWrongToolNotifs() {
			var blob = BlobAllocator.Blob(true);
			blob.SetString("action", SetShowWrongToolNotifCommand.KindCode);
			blob.SetBool("showWrongNotif", _showWrongToolNotifs);
			_commands.Enqueue(blob);
		}

		/// <summary>
		/// Scans the latency-resolved client copy, not the server inventory; slots whose item is
		/// not a RecipeItem, including empty ones, are skipped, and it returns true at the first
		/// recipe not yet learnt.
		/// </summary>
		public bool HasUnlearntRecipesInInventory() {
			foreach(var itemStack in ClientInventoryItems.Slots) {
				var recipeBook = itemStack.Item as RecipeItem;
				if(recipeBook == null) {
					continue;
				}
				if(!IsRecipeLearnt(recipeBook.GetRecipe().Code)) return true;
			}
			return false;
		}}
}
