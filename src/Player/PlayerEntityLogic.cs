/*
 * Server and client logic for the player entity: input, cursor, actions, dialogue, notifications
 * and the player's saved state. On the client, AvatarClientModeUpdate turns controls into
 * movement, casts the view ray and passes the cursor to the avatar controller. The server-side
 * cursor fields are written by ApplyAvatarCursor, and Update reads them on the next tick to build
 * control-hint verbs, run the action stack, handle extended commands and apply faint, exhaustion
 * and bounds rules. Store and Restore mirror each other over the "logic" child blob. Construct
 * loads account and saved data from its arguments, and the Persist methods write sections back to
 * the entity blob database. UI code polls state through Show/Poll pairs and revision counters so
 * it can tell when something changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Behavior.Conversation;
using Dornenor.Characters;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Crafting;
using Dornenor.Effects;
using Dornenor.EntityActions;
using Dornenor.EntityStorage;
using Dornenor.Entities;
using Dornenor.Gfx;
using Dornenor.Input;
using Dornenor.Items;
using Dornenor.Items.Currency;
using Dornenor.Items.ItemComponents;
using Dornenor.Items.Pricing;
using Dornenor.Journal;
using Dornenor.LivingWorld;
using Dornenor.Logic;
using Dornenor.Mail;
using Dornenor.Notifications;
using Dornenor.Rendering;
using Dornenor.TileStates;
using Dornenor.TileStates.Docks;
using Dornenor.TileStates.Totems;
using Dornenor.Tiles;
using Dornenor.Tiles.TileComponents;
using Dornenor.Trace;
using Dornenor.WorldGen.Structures;

namespace Dornenor.Player
{
	/// <summary>
	/// Acts as its own item, action and animation facade: the constructor assigns this instance to
	/// all three, so facade calls made by actions land on the methods below.
	/// </summary>
	public sealed class PlayerEntityLogic : EntityLogic, IEntityItemFacade, IEntityActionFacade, IEntityAnimationFacade
	{
		private const float PlayerScale = 0.0625f;

		internal const float EyeOffset = 0.71875f;

		/// <summary>
		/// Passed with VerticalCheckRadius to GetNearestValidSite, but only for docks whose
		/// definition sets ApproximateSites.
		/// </summary>
		private const int HorizontalCheckRadiusSquared = 2;

		private const float VerticalCheckRadius = 0.5f;

		/// <summary>
		/// Keyed by each command's Kind() and filled once in the static constructor. Update looks
		/// up the "action" string of every popped extended action here, and unknown codes are only
		/// logged.
		/// </summary>
		private static readonly Dictionary<string, IPlayerExtendedCommand> ExtendedCommands;

		/// <summary>
		/// Used by the auto-pickup scan in Update so that FindAllEntitiesInRange returns only
		/// entities with an ItemEntityLogic.
		/// </summary>
		private static readonly Func<Entity, bool> _nearbyItemsFilter;

		/// <summary>
		/// The "logic" child of the entity blob. Store writes it, Restore reads it, and the
		/// action-cookie methods keep their values under its "actionCookie" child.
		/// </summary>
		private readonly Blob _blob;

		internal readonly PlayerCameraParameters CameraParameters;

		public bool IsInQuestLocation { get; private set; }

		public bool CantGetExhausted { get; private set; }

		/// <summary>
		/// Scratch lists handed to TerrainRayIntersect on every non-catch-up tick, so the ray cast
		/// reuses them instead of allocating.
		/// </summary>
		private readonly Lyst<Vector3I> _pathCache = new Lyst<Vector3I>();

		private readonly Lyst<Vector3I> _thickPathCache = new Lyst<Vector3I>();

		private readonly Lyst<Tile> _tilesCache = new Lyst<Tile>();

		private readonly Entity _entity;

		/// <summary>
		/// Cursor state written by ApplyAvatarCursor. Update, LookingAtTile and the dock-site
		/// lookups read it, so it always describes the cursor the avatar reported last, not this
		/// tick's ray.
		/// </summary>
		private bool _lookingAtTile;

		private ItemStack _lookingAtDockedItem;

		private string _dockedItemDockSite = "";

		private string _nearestFreeSite = "";

		private string _nearestSitSite = "";

		private string _nearestSite = "";

		private Vector3I _tileCursor;

		private Vector3I _tileCursorAdjacent;

		private Vector3D _tileCursorHitPoint;

		private Vector3D _homePosition;

		private Heading _initialHeading;

		/// <summary>
		/// Starts true so the first AvatarClientModeUpdate pushes _initialHeading into the avatar
		/// controller once and then clears it.
		/// </summary>
		private bool _setInitialHeading = true;

		private string _uid;

		private string _username;

		private string _nickname;

		private bool _admin;

		private uint _placementVariant;

		private uint _placementRotation;

		/// <summary>
		/// Time until which a jump is still allowed after the player last stood on ground;
		/// AvatarClientModeUpdate refreshes it while standing.
		/// </summary>
		private Timestep _jumpGracePeriod;

		private Timestep _lastJumpTime;

		/// <summary>
		/// Base speed chosen from the tile being stood on (swim or walk speed) and then scaled by
		/// sneak or sprint. The walking branch multiplies it into the intent velocity.
		/// </summary>
		private float _lastIntentVelocityMultiplier;

		private Timestep _pickupTestTimestep;

		private Timestep _pickupAnimationStartTime;

		private Item _pickupAnimationItem = Item.NullItem;

		/// <summary>
		/// Stack of action codes; the last entry is the current action. NextAction pushes or pops
		/// it, and FetchEntityAction resolves the top to an IEntityAction.
		/// </summary>
		private readonly List<string> _actions = new List<string>();

		private readonly List<ItemPriceInfo> _requestedItemPrices = new List<ItemPriceInfo>();

		private readonly List<Notification> _notifications = new List<Notification>();
		private readonly List<Notification> _stickyNotifications = new List<Notification>();

		/// <summary>
		/// Keeps the last reaction per dock code; a new entry for the same code replaces the old
		/// one.
		/// </summary>
		private readonly Dictionary<string, ReactionDefinition> _redockHistory = new Dictionary<string, ReactionDefinition>();

		/// <summary>
		/// Starts at -1 and becomes the revision of the dock site last hit by the cursor. It is
		/// passed into TerrainRayIntersect with the ray query.
		/// </summary>
		private long _dockRevision = -1L;

		/// <summary>
		/// Coin pickups add their worth here. Update turns the running total into one money
		/// notification and then zeroes it.
		/// </summary>
		private int _currencyTotal = 0;

		private Timestep _currencyTimestep = Timestep.Null;

		/// <summary>
		/// Set when NextAction pushes a new action. Update then calls Start instead of Update on
		/// the top action and clears the flag.
		/// </summary>
		private bool _freshAction;

		private EntityId _entityCursor;

		private bool _lookingAtEntity;

		private bool _flyMode;

		/// <summary>
		/// Non-null while the avatar is pinned in place. In AvatarClientModeUpdate it replaces all
		/// movement with a forced position.
		/// </summary>
		private Vector3D? _lockedPosition;

		private bool _lockToAss;

		private Heading? _lockedHeading;

		private bool _supressHeadLooking;

		private CinematicCamera _cinematicCamera;

		private bool _noclipMode;

		private bool _swimming;

		private CharacterDesign _characterDesign;

		private Blob _accountAttributes;

		private bool _mapMode;

		/// <summary>
		/// Slot and revision pairs used to match the avatar's reported active slot against the
		/// inventory's. A report made under an older revision is ignored in Update.
		/// </summary>
		private int _avatarInventorySlot;

		private int _avatarInventorySlotRevision;

		private int _activeInventorySlot;

		private int _activeInventorySlotRevision;

		private bool _showPreview;

		private bool _playerCreativeMode;

		private bool _serverCreativeMode;

		private float _animationJitterFactor;

		/// <summary>
		/// Theft counter and the day on which Update clears it. IsThief and the two penalty methods
		/// are computed from the counter.
		/// </summary>
		private int _theftCount;

		private int _theftResetDay;

		/// <summary>
		/// Cached ray results. On catch-up ticks the ray casts are skipped and these last results
		/// are used again.
		/// </summary>
		private EntityUniverseFacade.RayQuery _terrainRayCacheQuery;

		private EntityUniverseFacade.TerrainRayResult _terrainRayCacheResult;

		private EntityUniverseFacade.EntityRayResult _entityRayCacheResult;

		private bool _requestingPause;

		private bool _sleeping;

		private bool _fainting;

		private Vector3D _persistedPosition;

		private string _dialogueCode;

		private string _dialogueQuestion;

		public bool IsOffMap;

		private bool _dialogueCancelPending;

		private bool _dialogueProgressIntent;

		private NotificationParams _dialogueQuestionArgs = new NotificationParams(0);

		private readonly List<string> _dialogueOptions = new List<string>();

		private readonly List<NotificationParams> _dialogueOptionArgs = new List<NotificationParams>();

		/// <summary>
		/// int.MaxValue means that no choice is pending; TryConsumeDialogueChoice resets the field
		/// to it after handing a choice out.
		/// </summary>
		private int _dialogueChoice = int.MaxValue;

		/// <summary>
		/// Entity ids whose typewriter text has finished. NotifyTypeWriterFinished adds an id and
		/// PollTypeWriterFinished removes it.
		/// </summary>
		private readonly EntityIdSet _typewriterComplete = new EntityIdSet();

		public PlayerStatusManager StatusManager = new PlayerStatusManager();

		/// <summary>
		/// Spare lists reused by TileConfiguration.GetFailNotification in ShowFailNotification.
		/// </summary>
		private readonly List<string> _failNotificationCodeSpare = new List<string>();

		private readonly List<string> _failNotificationVerbSpare = new List<string>();

		/// <summary>
		/// Reset at the start of every Update and rebuilt from the cursor and the active item. A
		/// verb is only filled where HasMainVerb or HasAltVerb shows that none was set earlier in
		/// the same pass.
		/// </summary>
		private ControlHintVerbs _controlHints;

		private bool _tripodMode;

		private Vector3D _tripodPosition;

		public float VelocityMultiplier;

		public bool IgnoreDroppedItemEntities;

		public HashSet<string> SeenGuides = new HashSet<string>();

		private bool _autoPickupItems = true;

		/// <summary>
		/// Faint requests work by counter. RequestFainted raises _faintRequestLevel, and Update
		/// handles the request once _currentFaintLevel has caught up to it. While the two differ,
		/// the request is still waiting to be applied.
		/// </summary>
		private bool _faintRequested;

		private int _faintRequestLevel;

		private int _currentFaintLevel;

		public DykstraGrid DykstraDebugPathGrid;

		/// <summary>
		/// Written to the blob by Store. Restore reads saved totem requirements only when the
		/// stored version is at least this value.
		/// </summary>
		private readonly int _version = 1;

		private string _selfMail;

		/// <summary>
		/// Non-null while transformed: the outfit and design to restore in RemoveTransformation.
		/// Update ends the transformation once the Transformed status is gone.
		/// </summary>
		private CharacterOutfit _characterOutfitBackup;

		private CharacterDesign _characterDesignBackup;

		private bool _dontSaveClientCharacter;

		/// <summary>
		/// When set, Update checks the feet position against these inclusive bounds each tick and
		/// teleports the player back if outside.
		/// </summary>
		private bool _teleportPlayerIfOutOfBounds;

		private Vector3I _offmapTeleportBoundsMin;

		private Vector3I _offmapTeleportBoundsMax;

		private string _offmapTeleportCode;

		/// <summary>
		/// Last tick on which the player stood in swimmable tiles. In mid-air, swimming stays on
		/// for TimeBeforeExitingSwimmingWhenFloating after it.
		/// </summary>
		private Timestep _lastSwimmingStep;

		private bool _notificationsNeedStore = true;

		private bool _accountAttributesNeedsStore = true;

		private Lyst<Collections.Pair<DykstraGridPosition, bool>> DykstraDebugPathGridList = new Lyst<Collections.Pair<DykstraGridPosition, bool>>();

		/// <summary>
		/// Raised on every show or stop of the dialogue options, so pollers can tell that the
		/// options changed without comparing lists.
		/// </summary>
		public long DialogueRevision { get; private set; }
		public bool LockedInConversation { get; private set; }

		public bool ResetLockedInConversationHeading { get; private set; }

		public EntityId ConversationPartner { get; private set; }

		public bool LockedCameraHeading { get; private set; }

		public Heading ConversationLookTowards { get; private set; }

		public bool PreventPersistence { get; private set; }

		public QuestLog QuestLog { get; private set; }

		/// <summary>
		/// Starts at -1. Store writes the totem requirements only when this differs from the
		/// revision already in the blob, and Restore reads them back under the same rule.
		/// </summary>
		public long TotemReqsRevision { get; private set; }

		public EntityId TotemId { get; private set; }

		public string TotemType { get; private set; }

		public List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>> TotemCatRequirements { get; private set; }

		public List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>> TotemTileRequirements { get; private set; }

		public List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>> TotemBuildingRequirements { get; private set; }

		public bool? TotemRoofRequirement { get; private set; }

		public bool? TotemNoOverlapRequirement { get; private set; }

		public bool? TotemAwayFromTown { get; private set; }

		public bool TotemPending { get; private set; }

		public bool TotemBreakable { get; private set; }

		public long MailRevision { get; private set; }

		/// <summary>
		/// Always MailsPerPage long, with empty slots holding MailItem.NullMail rather than null.
		/// </summary>
		public MailItem[] Mail { get; private set; }

		public bool HasSoldToMerchant { get; private set; }

		public bool NPCsDontStare { get; private set; }

        public bool IsPostBoxOwner { get; private set; }

        public bool IsFarmLicenseOwner { get; private set; }

        public bool ShowWrongToolNotifs { get; private set; }

        public bool HasCompletedTutorial { get; private set; }

		public int MailCount { get; private set; }

		public int UnreadMailCount { get; private set; }

		public BlobBinding Storage { get; private set; }

		public PlayerJournal Journal { get; private set; }

		public PlayerJournalClient JournalClient { get; private set; }

		/// <summary>
		/// Starts at -1 and is raised by RequestLoadingScreen; a watcher compares it with its last
		/// seen value.
		/// </summary>
		public int LoadingScreenRequestRevision { get; private set; }

		/// <summary>
		/// Start of the current dialogue lock. Update cancels the lock once DialogueTimeout has
		/// passed since this timestep.
		/// </summary>
		public Timestep DialogueTimeoutTimestep { get; private set; }

		public PlayerReputation Reputation { get; private set; }

		public Item ItemToGive { get; private set; }

		public bool ToolInteractWithVillager { get; private set; }

		public MurmurCollection MurmurDialogueCollection { get; private set; }

		public string _offmapWeatherOverride { get; private set; }

		public Entity PlayerEntity
		{
			get
			{
				return _entity;
			}
		}

		public ReactionDefinition SelectedReaction { get; private set; }

		public bool SupressHeadLooking
		{
			get
			{
				return _supressHeadLooking;
			}
			set
			{
				_supressHeadLooking = value;
			}
		}

		public bool IsNewToServer { get; private set; }

		public bool HasSeenCharGen { get; private set; }

		/// <summary>
		/// Builds the filter and the extended-command table once per type. Commands are registered
		/// under the string their Kind() returns.
		/// </summary>
		static PlayerEntityLogic()
		{
			ExtendedCommands = new Dictionary<string, IPlayerExtendedCommand>();
			_nearbyItemsFilter = delegate(Entity ent)
			{
				ItemEntityLogic itemEntityLogic = ent.ItemEntityLogic;
				return itemEntityLogic != null;
			};
			ExtendedCommands.AddAll(Loader.Instance<IPlayerExtendedCommand>().Select(delegate(IPlayerExtendedCommand x)
			{
				IPlayerExtendedCommand val = x;
				return new KeyValuePair<string, IPlayerExtendedCommand>(val.Kind(), x);
			}));
		}

		/// <summary>
		/// Wires up a new player entity: the controller, inventory, collections, achievements and
		/// recipe book are created on the entity itself. A random playable design is chosen until
		/// Construct or Restore loads the real one.
		/// </summary>
		public PlayerEntityLogic(Entity entity)
		{
			_blob = entity.Blob.FetchBlob("logic");
			_entity = entity;
			CameraParameters = new PlayerCameraParameters();
			ItemFacade = this;
			ActionFacade = this;
			AnimationFacade = this;
			QuestLog = new QuestLog();
			_characterDesign = GameContext.CharacterDesignDatabase.RandomDesign(true);
			entity.Controller = new EntityController();
			entity.Inventory = new EntityInventory(entity);
			entity.Collections = new EntityCollections(entity);
			entity.Achievements = new AchievementsList(entity);
			entity.RecipeBook = new RecipeBook(entity);
			// Asks physics to give priority to chunks within a radius of 2 around this player.
			_entity.Physics.PriorityChunkRadius(2, ChunkFetchKind.PlayerEntityChunkRadiusHint, _entity.Id);
			_accountAttributes = BlobAllocator.Blob(true);
			// _orderedItems is already allocated by its field initializer, which runs before this
			// body; each slot is filled here with an empty order.
			for (int i = 0; i < _orderedItems.Length; i++) _orderedItems[i] = new OrderEntry(default(ItemStack), 0);
                    TotemReqsRevision = -1L;
			TotemCatRequirements = new List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>>();
			TotemTileRequirements = new List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>>();
			TotemBuildingRequirements = new List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>>();
			VelocityMultiplier = 1f;
			IgnoreDroppedItemEntities = false;
			_controlHints.Reset();
			MailRevision = -1L;
			// Mail starts as a full page of null mails, so Store can write every slot without null
			// checks.
			Mail = new MailItem[Constants.MailsPerPage];
			for (int j = 0; j < Mail.Length; j++) Mail[j] = MailItem.NullMail;
                    LoadingScreenRequestRevision = -1;
			Reputation = new PlayerReputation();
			ItemToGive = Item.NullItem;
			ToolInteractWithVillager = false;
		}

		/// <summary>
		/// Frees the account-attributes blob that was allocated in the constructor or cloned in
		/// Construct.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Blob.Deallocate(ref _accountAttributes);
			}
			base.Dispose(disposing);
		}

		public override bool SuppressHeadMovement()
		{
			return _supressHeadLooking;
		}

		public void AddToRedockHistory(string dockCode, ReactionDefinition reaction)
		{
			_redockHistory[dockCode] = reaction;
		}

		public bool TryGetRedockHistory(string dockCode, out ReactionDefinition reaction)
		{
			return _redockHistory.TryGetValue(dockCode, out reaction);
		}

		/// <summary>
		/// A code equal to NoNextEntityAction pops the top action (nothing happens on an empty
		/// stack). Any other code is pushed unless it is already on top. Example: ["walk"] + "dock"
		/// gives ["walk","dock"] and sets _freshAction; "dock" again changes nothing on the stack
		/// but still sets the flag; NoNext gives ["walk"] with the flag cleared.
		/// </summary>
		public void NextAction(string action)
		{
			_freshAction = action != NoNextEntityAction.KindCode();
			if (!_freshAction)
			{
				if (_actions.Count > 0) _actions.RemoveAt(_actions.Count - 1);
			}
			else if (_actions.Count == 0 || _actions[_actions.Count - 1] != action) _actions.Add(action);
		}

		/// <summary>
		/// Maps the look-offset control forces to angles by multiplying by negative pi; for example
		/// a horizontal force of 0.5 gives a yaw of about -1.5708 radians.
		/// </summary>
		public override Heading Heading()
		{
			return new Heading(_entity.Controller.ControlState(ControlAxis.LookHorizontalOffset).Force * -3.14159274f, _entity.Controller.ControlState(ControlAxis.LookVerticalOffset).Force * -3.14159274f);
		}

		public override Heading? LockedHeading()
		{
			return _lockedHeading;
		}

		public float GetFov()
		{
			return CameraParameters.FieldOfView;
		}

		/// <summary>
		/// Records the wish (faint or wake) and raises the request level so that Update sees a
		/// mismatch and handles it.
		/// </summary>
		internal void RequestFainted(bool faint)
		{
			_faintRequested = faint;
			_faintRequestLevel++;
		}

		private readonly Lyst<ReactionDefinition> _reactionsTempScratch = new Lyst<ReactionDefinition>();
		private readonly Lyst<ReactionDefinition> _reactionsScratch = new Lyst<ReactionDefinition>();

		public bool DoingAction()
		{
			return _actions.Count > 0 && _actions[_actions.Count - 1] != NoNextEntityAction.KindCode();
		}

		/// <summary>
		/// Unlike DoingAction, scans the whole stack, so an action further down that locks the
		/// position still counts.
		/// </summary>
		public bool DoingLockedAction()
		{
			if (_actions.Count == 0) return false;
			foreach (string text in _actions)
			{
				IEntityAction entityAction = GameContext.EntityActionDatabase.Get(text);
				if (entityAction.LocksPlayerPosition())
				{
					return true;
				}
			}
			return false;
		}

		public string GetActionCode()
		{
			return _actions.Count > 0 ? _actions[_actions.Count - 1] : NoNextEntityAction.KindCode();
		}

		/// <summary>
		/// Falls back to the default player action both when the stack is empty and when its top is
		/// the NoNext marker, so callers always get an action to call.
		/// </summary>
		private IEntityAction FetchEntityAction()
		{
			string text = _actions.Count > 0 ? _actions[_actions.Count - 1] : PlayerDefaultEntityAction.KindCode();
			if (text == NoNextEntityAction.KindCode()) text = PlayerDefaultEntityAction.KindCode();
			return GameContext.EntityActionDatabase.Get(text);
		}

		public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) { }

		private readonly OrderEntry[] _orderedItems = new OrderEntry[Constants.MaxDeliveredItemsPerDay];

		/// <summary>
		/// Copies orders into the same indexes. A shorter array leaves the later entries untouched,
		/// and an array longer than MaxDeliveredItemsPerDay throws IndexOutOfRangeException.
		/// </summary>
		public void ShowPendingOrders(OrderEntry[] orders)
		{
			for (int i = 0; i < orders.Length; i++)
			{
				_orderedItems[i] = orders[i];
			}
        }

		/// <summary>
		/// Only zeroes each entry's per-item value; the item stacks in the entries stay as they
		/// were.
		/// </summary>
		public void ClearPendingOrders()
		{
			for (int i = 0; i < _orderedItems.Length; i++)
			{
				_orderedItems[i].PerItemValue = 0;
			}
        }

		/// <summary>
		/// Hands out the internal array itself, so the caller sees later changes made by
		/// ShowPendingOrders or Restore.
		/// </summary>
		public void PollPendingOrders(out OrderEntry[] orders)
		{
			orders = _orderedItems;
        }

		/// <summary>
		/// Replaces the contents of the caller's lists with the current options and their
		/// arguments.
		/// </summary>
		public void PollDialogueOptions(out string dialogueCode, out string question, out NotificationParams questionArgs, List<string> options, List<NotificationParams> optionArgs)
		{
			question = _dialogueQuestion;
			dialogueCode = _dialogueCode;
			questionArgs = _dialogueQuestionArgs;
			options.Clear();
			options.AddAll(_dialogueOptions);
			optionArgs.Clear();
			optionArgs.AddAll(_dialogueOptionArgs);
		}

		/// <summary>
		/// Consumes the finish mark: it returns what removing the id from the set reports, so a
		/// second poll after the same notify finds nothing to remove.
		/// </summary>
		public bool PollTypeWriterFinished(EntityId id)
		{
			return _typewriterComplete.Remove(id);
		}

		public void NotifyTypeWriterFinished(EntityId id)
		{
			_typewriterComplete.Add(id);
		}

		public void RequestDialogueCancel()
		{
			_dialogueCancelPending = true;
		}

		/// <summary>
		/// Read-and-clear: a cancel request is reported to one poll only.
		/// </summary>
		public bool PollDialogueCancel()
		{
			bool dialogueCancelPending = _dialogueCancelPending;
			_dialogueCancelPending = false;
			return dialogueCancelPending;
		}

		/// <summary>
		/// Appends to the option lists rather than replacing them, and bumps DialogueRevision so
		/// pollers pick up the change.
		/// </summary>
		public void ShowDialogueOptions(string dialogueCode, string question, NotificationParams questionArgs, List<string> options, List<NotificationParams> optionArgs)
		{
			_dialogueQuestion = question;
			_dialogueQuestionArgs = questionArgs;
			_dialogueCode = dialogueCode;
			_dialogueOptions.AddAll(options);
			_dialogueOptionArgs.AddAll(optionArgs);
			DialogueRevision += 1L;
		}

		public void StopShowingDialogueOptions()
		{
			_dialogueQuestion = null;
			_dialogueCode = null;
			_dialogueOptions.Clear();
			_dialogueOptionArgs.Clear();
			_dialogueQuestionArgs = new NotificationParams(0);
			DialogueRevision += 1L;
		}

		public void ClearDialogueChoice()
		{
			_dialogueChoice = int.MaxValue;
		}

		public void SelectDialogueChoice(int choice)
		{
			_dialogueChoice = choice;
		}

		/// <summary>
		/// Hands out a pending choice once. Example: after SelectDialogueChoice(2) the first call
		/// returns true with 2, and the next returns false with int.MaxValue.
		/// </summary>
		public bool TryConsumeDialogueChoice(out int choice)
		{
			choice = _dialogueChoice;
			if (_dialogueChoice != int.MaxValue)
			{
				_dialogueChoice = int.MaxValue;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Keeps tiers 0 up to totemLevel + 1, capped by each array's length. Example: level 1 with
		/// five tiers keeps three tiers; level 1 with two tiers keeps both. Each optional check
		/// becomes null when it is not required, and otherwise holds the measured value.
		/// </summary>
		public void ShowTotemRequirements(string totemType, int totemLevel, EntityId totemId, Dictionary<string, Pair<int, TotemConfiguration.Requirement>>[] catReqs, Dictionary<string, Pair<int, TotemConfiguration.Requirement>>[] tileReqs, Dictionary<string, Pair<int, TotemConfiguration.Requirement>>[] buildingReqs, bool requiresRoof, bool hasRoof, bool pending, bool requiresNoOverlap, bool hasOverlap, bool requiresAwayFromTown, bool awayFromTown, bool breakable)
		{
			TotemId = totemId;
			TotemType = totemType;
			TotemTileRequirements.Clear();
			TotemCatRequirements.Clear();
			TotemBuildingRequirements.Clear();
			for (int i = 0; i <= totemLevel + 1 && i < buildingReqs.Length; i++) TotemBuildingRequirements.Add(buildingReqs[i]);
			for (int j = 0; j <= totemLevel + 1 && j < tileReqs.Length; j++) TotemTileRequirements.Add(tileReqs[j]);
			for (int k = 0; k <= totemLevel + 1 && k < catReqs.Length; k++) TotemCatRequirements.Add(catReqs[k]);
			TotemReqsRevision += 1L;
			if (requiresRoof) TotemRoofRequirement = new bool?(hasRoof); else TotemRoofRequirement = default(bool?);
			if (requiresNoOverlap) TotemNoOverlapRequirement = new bool?(hasOverlap); else TotemNoOverlapRequirement = default(bool?);
			if (requiresAwayFromTown) TotemAwayFromTown = new bool?(awayFromTown); else TotemAwayFromTown = default(bool?);
			TotemPending = pending;
			TotemBreakable = breakable;
		}

		public void IncrementMailRevision()
		{
			MailRevision += 1L;
		}

		public void SendSelfMail(string mailCode)
		{
			_selfMail = mailCode;
		}

		/// <summary>
		/// Sticky notifications are appended as they come, so duplicates can pile up. A normal
		/// notification is merged into every equal entry already present through CombineFrom, and
		/// it is added only when none matched.
		/// </summary>
		public void ShowNotification(Notification notification)
		{
			_notificationsNeedStore = true;
			if (notification.Sticky())
			{
				_stickyNotifications.Add(notification);
			}
			else
			{
				bool found = false;
				foreach (Notification existing in _notifications)
				{
					if (notification.Equals(existing))
					{
						existing.CombineFrom(notification);
						found = true;
					}
				}
				if (!found)
				{
					_notifications.Add(notification);
				}
			}
		}

		/// <summary>
		/// Removes the first sticky notification with this code. Nothing happens, and nothing is
		/// marked for storing, when no such notification exists.
		/// </summary>
		public void HideStickyNotification(string code)
		{
			int index = _stickyNotifications.FindIndex((Notification x) => x.Code().Equals(code));
			if (index < 0 || index >= _stickyNotifications.Count)
			{
				return;
			}
			_stickyNotifications.RemoveAt(index);
			_notificationsNeedStore = true;
		}

		/// <summary>
		/// Merges into the caller's list instead of replacing it: a matching entry is updated only
		/// when ShouldReplaceWith agrees, and unmatched ones are appended. The sticky list, by
		/// contrast, is copied over in full.
		/// </summary>
		public void PollNotifications(List<Notification> notifications, List<Notification> stickyNotifications)
		{
			foreach (Notification notification in _notifications)
			{
				int matchIndex = -1;
				for (int i = 0; i < notifications.Count; i++)
				{
					if (notifications[i].Equals(notification))
					{
						matchIndex = i;
						break;
					}
				}
				if (matchIndex >= 0)
				{
					if (notifications[matchIndex].ShouldReplaceWith(notification))
					{
						notifications[matchIndex].AssignFrom(notification);
					}
				}
				else
				{
					notifications.Add(notification);
				}
				_notificationsNeedStore = true;
			}
			stickyNotifications.Clear();
			stickyNotifications.AddAll(_stickyNotifications);
		}

		/// <summary>
		/// Upsert by item code: an existing price for the same code is replaced in place, and any
		/// other price is appended.
		/// </summary>
		public void ShowItemPrice(ItemPriceInfo price)
		{
			for (int i = 0; i < _requestedItemPrices.Count; i++)
			{
				if (_requestedItemPrices[i].ItemCode.Equals(price.ItemCode))
				{
					_requestedItemPrices[i] = price;
					return;
				}
			}
			_requestedItemPrices.Add(price);
		}

		public void ShowItemPrices(List<ItemPriceInfo> prices)
		{
			_requestedItemPrices.Clear();
			_requestedItemPrices.AddAll(prices);
		}

		/// <summary>
		/// Appends without clearing the caller's list, so the caller must clear it first to avoid
		/// duplicates.
		/// </summary>
		public void PollItemPrice(List<ItemPriceInfo> prices)
		{
			prices.AddAll(_requestedItemPrices);
		}

		public void NoNextAction()
		{
			NextAction(NoNextEntityAction.KindCode());
		}

		/// <summary>
		/// Coins never enter the inventory. Their worth times the count goes to money; for example
		/// a coin worth 5 in a stack of 3 adds 15 and adds 15 to the total that Update announces.
		/// Other items go to the inventory, whatever does not fit is dropped on the ground, and a
		/// notification is raised only for the part that was received. Example: a stack of 10 with
		/// 4 left over drops 4 and notifies 6.
		/// </summary>
		public void GiveItem(ItemStack stack, EntityUniverseFacade facade, bool achievementValid = false)
		{
			bool pickedUp = false;
			Coin coin = stack.Item as Coin;
			if (coin != null)
			{
				int amount = coin.Configuration.Components.Get<CurrencyComponent>().Worth * stack.Count;
				if (amount > 0)
				{
					_entity.Inventory.AdjustMoney(amount, false);
					_currencyTimestep = _entity.Step;
					_currencyTotal += amount;
				}
				pickedUp = true;
			}
			else
			{
				// Checks whether an item was dropped within DefaultNotificationDisplayTime * 1000
				// steps; if so, the drop timestamp is reset and the flag is passed on to the
				// notification.
				bool droppedRecently = _entity.Step - _entity.Inventory.ItemDroppedTimestamp < Constants.DefaultNotificationDisplayTime * 1000;
				if (droppedRecently) _entity.Inventory.ResetItemDroppedTimestamp();
				ItemStack itemStack = _entity.Inventory.GiveItem(stack, achievementValid);
				if (itemStack.Count > 0) DropItemOnGround(itemStack, facade);
				if (itemStack.Count < stack.Count)
				{
					pickedUp = true;
					Blob blob = BlobAllocator.Blob(true);
					blob.SetString("code", "dornenor.notifications.itemReceived");
					ItemStack receivedStack = new ItemStack(stack.Item, stack.Count - itemStack.Count);
					receivedStack.Store(blob.FetchBlob("item"));
					Notification notification = GameContext.NotificationDatabase.CreateNotification(blob, _entity.Step, NotificationParams.EmptyParams, droppedRecently);
					Blob.Deallocate(ref blob);
					ShowNotification(notification);
				}
			}
			if (pickedUp) BaseEffects.PickupItemEffect(_entity);
		}

		public void SetActionCookie(string key, bool value)
		{
			_blob.FetchBlob("actionCookie").SetBool(key, value);
		}

		public bool GetActionCookie(string key, bool @default)
		{
			return _blob.FetchBlob("actionCookie").GetBool(key, @default);
		}

		public void SetActionCookie(string key, string value)
		{
			_blob.FetchBlob("actionCookie").SetString(key, value);
		}

		public string GetActionCookie(string key, string @default)
		{
			return _blob.FetchBlob("actionCookie").GetString(key, @default);
		}

		public void SetActionCookie(string key, double value)
		{
			_blob.FetchBlob("actionCookie").SetDouble(key, value);
		}

		public double GetActionCookie(string key, double @default)
		{
			return _blob.FetchBlob("actionCookie").GetDouble(key, @default);
		}

		public void SetActionCookie(string key, long value)
		{
			_blob.FetchBlob("actionCookie").SetLong(key, value);
		}

		public long GetActionCookie(string key, long @default)
		{
			return _blob.FetchBlob("actionCookie").GetLong(key, @default);
		}

		/// <summary>
		/// Vectors are stored as a nested blob under the key. A missing key gives Vector3I.Zero and
		/// false.
		/// </summary>
		public bool GetActionCookieVec3I(string key, out Vector3I val)
		{
			Blob blob = _blob.FetchBlob("actionCookie");
			val = Vector3I.Zero;
			if (!blob.Contains(key)) return false;
			val = blob.GetBlob(key).GetVector3I();
			return true;
		}

		public void SetActionCookieVec3I(string key, Vector3I value)
		{
			_blob.FetchBlob("actionCookie").FetchBlob(key).SetVector3I(value);
		}

		public void DeleteActionCookie(string key)
		{
			_blob.FetchBlob("actionCookie").Delete(key);
		}

		public bool LookingAtTile(out Vector3I target, out Vector3I adjacent)
		{
			target = _tileCursor;
			adjacent = _tileCursorAdjacent;
			return _lookingAtTile;
		}

		public bool LookingAtEntity(out EntityId entityId)
		{
			entityId = _entityCursor;
			return _lookingAtEntity;
		}

		/// <summary>
		/// The out location first holds the looked-at tile and is then overwritten by
		/// FindTileAnchor with the anchor position.
		/// </summary>
		public bool LookingAtTileAnchor(EntityUniverseFacade facade, out Vector3I location)
		{
			Vector3I vector3I;
			if (!LookingAtTile(out location, out vector3I))
				return false;

        	return facade.FindTileAnchor(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out location);
		}

		/// <summary>
		/// Throws when no active item exists. Otherwise it consumes one unit of the active item and
		/// gives the produced stack through GiveItem, which drops anything that does not fit.
		/// </summary>
		public void ConsumeOneActiveItemAndProduceItem(ItemStack item, EntityUniverseFacade facade)
		{
			ItemStack itemStack = _entity.Inventory.ActiveItem();
			if (itemStack.Count < 1) throw new Exception("No active item found");
			_entity.Inventory.ConsumeItem(new ItemStack(itemStack.Item, 1), "");
			GiveItem(item, facade, false);
		}

		/// <summary>
		/// In a graphical (client) context every right check answers with the admin flag; only the
		/// server asks the rights manager about the specific right.
		/// </summary>
		public bool HasRight(string right)
		{
			if (GameContext.GraphicalContextFlag.IsGraphical())
			{
				return _admin;
			}
			return ServerContext.RightsManager.HasRight(_username, _uid, right);
		}

		public bool CanFitSomeOfStackInInventory(ItemStack stack)
		{
			return _entity.Inventory.CanFitSomeOfStack(stack);
		}

		public int InventorySpace()
		{
			return _entity.Inventory.NumberOfNullSlots();
		}

		public EntityInventory Inventory()
		{
			return _entity.Inventory;
		}

		public AchievementsList Achievements()
		{
			return _entity.Achievements;
		}

		public uint TilePlacementVariant()
		{
			return _placementVariant;
		}

		public uint TilePlacementRotation()
		{
			return _placementRotation;
		}

		/// <summary>
		/// Throws when no tile is under the cursor, so callers must check LookingAtTile first.
		/// </summary>
		public Vector3D TileCursorHitPoint()
		{
			if (!_lookingAtTile) throw new Exception("!_lookingAtTile");
			return _tileCursorHitPoint;
		}

		public override void PreUpdate(Timestep timestep, EntityUniverseFacade facade) { }

		public Vector3D GetAssPosition()
		{
			return _entity.Physics.RiserShape.Center;
		}

		/// <summary>
		/// Client-side tick for the local avatar: applies the cinematic camera, sets camera
		/// offsets, turns controls into intent velocity, casts terrain and entity rays and hands
		/// the resolved cursor to the controller. When the cinematic camera forces a position, the
		/// method resets the cursor and returns before any movement or ray casting.
		/// </summary>
		public void AvatarClientModeUpdate(Timestep timestep, AvatarController avatarController, EntityUniverseFacade facade, bool catchUpTick)
		{
			if (_setInitialHeading)
			{
				_setInitialHeading = false;
				avatarController.SetInitialHeading(_initialHeading);
			}
			bool forcedPosition = false;
			if (_cinematicCamera != null)
			{
				Vector3D cameraPosition;
				Heading heading;
				float fieldOfView;
				float shoulderFactor;
				if (_cinematicCamera.ReadCamera(timestep, out cameraPosition, out heading, out fieldOfView, out shoulderFactor))
				{
					forcedPosition = true;
					avatarController.Physics.ForcedPosition(cameraPosition);
				}
			}
			Heading viewHeading = avatarController.Heading();
			// Sleeping uses the fixed sleeping offset. Fainting adds the negated horizontal look
			// direction and doubles the sum; for example, looking along +X gives
			// (SleepingCameraOffset + (-1, 0, 0)) * 2.
			if (_cinematicCamera == null || !forcedPosition)
			{
				Vector3F additionalOffset = Vector3F.Zero;
				if (IsSleeping())
					additionalOffset = Constants.SleepingCameraOffset;
				else if (IsFainted())
					additionalOffset = (Constants.SleepingCameraOffset + new Vector3F(-(float)viewHeading.ToVector().X, 0f, -(float)viewHeading.ToVector().Z)) * 2f;
				avatarController.Camera.AdditionalOffset = additionalOffset;
			}
			if (forcedPosition)
			{
				avatarController.ResetCursor();
				return;
			}
			if (_lockedHeading != null)
			{
				avatarController.LockedHeading = new Heading?(_lockedHeading.Value);
			}
			else
			{
				avatarController.LockedHeading = default(Heading?);
			}
			avatarController.SupressHeadLook = _supressHeadLooking;
			// The tile under the feet decides swim or walk resistance and base speed. In mid-air
			// the previous values stay, and swimming is kept on for a short time after the last
			// swimming step.
			if (avatarController.Physics.StandingPosition != null)
			{
				Tile tile;
				if (facade.ReadTile(avatarController.Physics.StandingPosition.Value, TileAccessFlags.None,ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile))
				{
					if (tile.Configuration.Components.GetOrDefault<SwimmableComponent>() != null)
					{
						_swimming = true;
						avatarController.Physics.StandingResistance = Constants.PlayerSwimResistance;
						_lastIntentVelocityMultiplier = Constants.PlayerSwimVelocity;
						_lastSwimmingStep = timestep;
					}
					else
					{
						_swimming = false;
						avatarController.Physics.StandingResistance = Constants.PlayerStandingResistance;
						_lastIntentVelocityMultiplier = Constants.PlayerVelocity;
						if (!_lastSwimmingStep.IsNull()) _lastSwimmingStep = Timestep.Null;
					}
				}
				// Sneak takes precedence over sprint. Sprint comes from a double press of forward
				// or the sprint button, and the Exhausted status blocks it.
				if (ClientContext.InputSource.IsGameDown(GameLogicalButton.Sneak))
				{
					_lastIntentVelocityMultiplier *= Constants.PlayerSneakMultiplyer;
				}
				else if (ClientContext.InputSource.IsGameDoublePressed(GameLogicalButton.Forward) || ClientContext.InputSource.IsGameDown(GameLogicalButton.Sprint))
				{
					if (!StatusManager.HasEffect(PlayerStatusEffects.Exhausted))
					{
						_lastIntentVelocityMultiplier *= Constants.PlayerSprintMultiplyer;
					}
				}
			}
			else if (_lastSwimmingStep + Constants.TimeBeforeExitingSwimmingWhenFloating > timestep) _swimming = true;
			if (_lockedPosition == null)
			{
				avatarController.Physics.SetNoClip(_noclipMode);
				// Fly and noclip move in full 3D: the input is rotated by pitch and then yaw, so
				// looking up moves upward. Jump adds upward speed and sneak subtracts it.
				if (_flyMode || _noclipMode)
				{
					avatarController.Physics.StandingResistance = Constants.PlayerStandingResistance;
					avatarController.Physics.AirResistance = Constants.PlayerStandingResistance;
					float forwardForce = avatarController.Controller.ControlState(ControlAxis.MoveForward).Force;
					forwardForce -= avatarController.Controller.ControlState(ControlAxis.MoveBackward).Force;
					float rightForce = avatarController.Controller.ControlState(ControlAxis.MoveRight).Force;
					rightForce -= avatarController.Controller.ControlState(ControlAxis.MoveLeft).Force;
					Vector3F intentVelocity = new Vector3F(rightForce, 0f, -forwardForce);
					intentVelocity *= Constants.PlayerFlyModeVelocity;
					Matrix4F pitch = Matrix4F.CreateRotationX(viewHeading.Y);
					Matrix4F yaw = Matrix4F.CreateRotationY(viewHeading.X);
					Matrix4F rotation = Matrix4F.Multiply(pitch, yaw);
					intentVelocity = Vector3F.Transform(intentVelocity, ref rotation);
					if (avatarController.Controller.ControlState(ControlAxis.Jump).Down)
					{
						intentVelocity += new Vector3F(0f, Constants.PlayerFlyModeVelocity, 0f);
					}
					if (avatarController.Controller.ControlState(ControlAxis.Sneak).Down)
					{
						intentVelocity -= new Vector3F(0f, Constants.PlayerFlyModeVelocity, 0f);
					}
					avatarController.Physics.ApplyIntentVelocity3D(intentVelocity.ToVector3D());
				}
				else
				{
					avatarController.Physics.AirResistance = Constants.PlayerAirResistance;
					float forwardForce = avatarController.Controller.ControlState(ControlAxis.MoveForward).Force;
					forwardForce -= avatarController.Controller.ControlState(ControlAxis.MoveBackward).Force;
					float rightForce = avatarController.Controller.ControlState(ControlAxis.MoveRight).Force;
					rightForce -= avatarController.Controller.ControlState(ControlAxis.MoveLeft).Force;
					// Any NaN or infinite factor throws here, before it can reach the physics
					// state.
					if (float.IsNaN(_lastIntentVelocityMultiplier) || float.IsInfinity(_lastIntentVelocityMultiplier)) throw new Exception("_lastIntentVelocityMultiplier is NaN");
					if (float.IsNaN(rightForce) || float.IsInfinity(rightForce)) throw new Exception("x control is NaN");
					if (float.IsNaN(forwardForce) || float.IsInfinity(forwardForce)) throw new Exception("y control is NaN");
					if (float.IsNaN(VelocityMultiplier) || float.IsInfinity(VelocityMultiplier)) throw new Exception("VelocityMultiplier is NaN");
					// Status effects scale walking speed: Swift sets 1.25, Sleepy takes away 0.1
					// and Exhausted 0.2. For example Swift and Exhausted give 1.05, and Sleepy
					// alone gives 0.9.
					float statusFactor = 1f;
					if (StatusManager.HasEffect(PlayerStatusEffects.Swift))
					{
						statusFactor = 1.25f;
					}
					if (StatusManager.HasEffect(PlayerStatusEffects.Sleepy))
					{
						statusFactor -= 0.1f;
					}
					if (StatusManager.HasEffect(PlayerStatusEffects.Exhausted))
					{
						statusFactor -= 0.2f;
					}
					// Forward input maps to -Z. Only yaw is applied here, so walking ignores
					// pitch.
					Vector3F intentVelocity = new Vector3F(rightForce, 0f, -forwardForce);
					intentVelocity *= _lastIntentVelocityMultiplier * VelocityMultiplier * statusFactor * Constants.WalkingSpeedMultiplier;
					if (intentVelocity.IsAnyFactorNanOrInfinity()) throw new Exception("intentVelocity is NaN");
					if (float.IsNaN(viewHeading.X) || float.IsInfinity(viewHeading.X)) throw new Exception("heading is NaN");
					Matrix4F yaw = Matrix4F.CreateRotationY(viewHeading.X);
					intentVelocity = Vector3F.Transform(intentVelocity, ref yaw);
					if (intentVelocity.IsAnyFactorNanOrInfinity()) throw new Exception("rotated intentVelocity is NaN");
					avatarController.Physics.ApplyIntentVelocity2D(new Vector2D(intentVelocity.X, intentVelocity.Z));
					avatarController.Physics.AddGravity();
					// Standing keeps pushing the grace deadline forward, so a jump still works
					// shortly after walking off an edge. A jump also needs more than
					// PlayerJumpGracePeriod steps since the last one, and Jumpy doubles its force.
					if (avatarController.Physics.StandingPosition != null)
					{
						_jumpGracePeriod = timestep + Constants.PlayerJumpGracePeriod;
					}
					statusFactor = 1f;
					if (StatusManager.HasEffect(PlayerStatusEffects.Jumpy))
					{
						statusFactor = 2f;
					}
					if (avatarController.Controller.ControlState(ControlAxis.Jump).DownClick && timestep < _jumpGracePeriod && timestep.Step - _lastJumpTime.Step > Constants.PlayerJumpGracePeriod)
					{
						avatarController.Physics.AddForce(new Vector3D(0.0, (double)(Constants.PlayerJumpForce * statusFactor), 0.0));
						_lastJumpTime = timestep;
					}
				}
			}
			else
			{
				// A locked position replaces all movement. With _lockToAss set, the controller's
				// GetAssPosition is subtracted from it before it is forced.
				Vector3D lockedPosition = _lockedPosition.Value;
				if (_lockToAss)
				{
					lockedPosition -= avatarController.GetAssPosition();
				}
				avatarController.Physics.ForcedPosition(lockedPosition);
			}
			ItemStack itemStack = _entity.Inventory.ActiveItem();
			// The ray starts at the camera, moved by SwimEyeOffset while swimming.
			Vector3D position = avatarController.Physics.Position + avatarController.Camera.CameraOffset().ToVector3D();
			if (avatarController.IsSwimming()) position += Constants.SwimEyeOffset;
			
			if (position.IsNan())
				throw new Exception("Position is not a number.");
			
			Vector3D vector = avatarController.Heading().ToVector();
			if (position.IsNan()) throw new Exception("Direction is not a number.");
			RayD ray = new RayD(position, vector);
			// The ray reaches the item's useable range plus the maximum shoulder offset, but hits
			// are then measured from the body position against the useable range alone. Example: a
			// range of 5 and a shoulder length of 1 cast 6, and a hit 5.5 from the body is
			// dropped.
			float rayLength = itemStack.Item.UseableRange() + Constants.CameraShoulderOffsetMax.Length();
			DockSite dockedItemSite = null;
			DockSite nearestFreeSite = null;
			DockSite nearestSitSite = null;
			DockSite site = null;
			bool lookingAtTile;
			Vector3I tileCursor;
			Vector3I tileCursorAdjacent;
			Vector3D hitPoint;
			DockSiteId siteHit;
			using (new TraceScope(TraceKeys.PlayerEntityLogic_Update_TerrainRayIntersect))
			{
				// Catch-up ticks skip the cast and reuse the cached query result.
				if (!catchUpTick)
				{
					facade.TerrainRayIntersect(ray, avatarController.Physics.RegionChunkTag, _dockRevision, rayLength, _pathCache, _tilesCache, _thickPathCache, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, ref _terrainRayCacheQuery, ref _terrainRayCacheResult);
				}
				lookingAtTile = _terrainRayCacheResult.Result;
				tileCursor = _terrainRayCacheResult.Collision;
				tileCursorAdjacent = _terrainRayCacheResult.Adjacent;
				hitPoint = _terrainRayCacheResult.HitPoint;
				siteHit = _terrainRayCacheResult.SiteHit;
				if (lookingAtTile)
				{
					double dist = (avatarController.Physics.Position - hitPoint).Length();
					if (dist >= itemStack.Item.UseableRange())
					{
						lookingAtTile = false;
					}
				}
			}
			DockSite hitSite = null;
			ItemStack dockedItem  = ItemStack.Null;
			// A hit on a dock site resolves through the owning entity's dock logic; the docked
			// item then comes from that site.
			if (!siteHit.IsNull())
			{
				Entity entity;
				if (facade.TryGetEntity(siteHit.EntityId, out entity))
				{
					if (entity.DockTileStateEntityLogic != null)
						hitSite = entity.DockTileStateEntityLogic.GetDockSite(siteHit);
				}
			}
			if (hitSite != null)
				dockedItem = hitSite.DockedItem.Stack;
			bool lookingAtEntity;
			EntityId entityCursor;
			// While locked in conversation, the cursor is forced onto the partner and tile
			// targeting is turned off.
			if (LockedInConversation)
			{
				lookingAtEntity = true;
				lookingAtTile = false;
				entityCursor = this.ConversationPartner;
			}
			else
			{
				Vector3D entityHitPoint;
				using (new TraceScope(TraceKeys.PlayerEntityLogic_Update_EntityRayIntersect))
				{
					if (!catchUpTick)
					{
						facade.EntityRayIntersect(ray, avatarController.Physics.RegionChunkTag, rayLength, _entity, ref _entityRayCacheResult);
					}
					lookingAtEntity = _entityRayCacheResult.LookingAtEntity;
					entityCursor = _entityRayCacheResult.EntityCursor;
					entityHitPoint = _entityRayCacheResult.EntityHitPoint;
					Entity cursorEntity;
					// With IgnoreDroppedItemEntities set, a hit on a dropped item entity counts as
					// no entity hit.
					if (IgnoreDroppedItemEntities && lookingAtEntity && facade.TryGetEntity(entityCursor, out cursorEntity) && cursorEntity.Kind == ItemEntityBuilder.KindCode)
					{
						lookingAtEntity = false;
						entityCursor = EntityId.NullEntityId;
					}
					if (lookingAtEntity)
					{
						double dist2 = (avatarController.Physics.Position - entityHitPoint).Length();
						if (dist2 >= itemStack.Item.UseableRange()) lookingAtEntity = false;
					}
				}
				// When both rays hit, the nearer hit wins; at equal distance the entity wins,
				// because the tile only wins when it is strictly closer.
				if (lookingAtEntity && lookingAtTile)
				{
					if ((hitPoint - avatarController.Physics.Position).LengthSquared() < (entityHitPoint - avatarController.Physics.Position).LengthSquared())
						lookingAtEntity = false; else lookingAtTile = false;
				}
			}
			string reactionCode = "";
			// Compound tiles are resolved to their core first, because the tile-state logic that
			// holds the dock lives there.
			if (lookingAtTile)
			{
				TileStateEntityLogic tileStateEntityLogic;
				Vector3I coreLocation;
				facade.FindCompoundTileCore(tileCursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out coreLocation);
				if (facade.TryFetchTileStateEntityLogic(coreLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileStateEntityLogic))
				{
					DockTileStateEntityLogic dockTileStateEntityLogic = tileStateEntityLogic as DockTileStateEntityLogic;
					if (dockTileStateEntityLogic != null)
					{
						site = dockTileStateEntityLogic.GetNearestSite(_tileCursorHitPoint);
						if (hitSite != null)
						{
							// Wraps these two failures with the tile code and site name so the log
							// shows which dock broke.
							try
							{
								DetermineRelevantSites(hitSite, dockedItem, out dockedItemSite, out nearestFreeSite, out nearestSitSite);
								_dockRevision = hitSite.Revision;
							}
							catch (ArgumentNullException e)
							{
								throw new Exception("Item is null but the stack has a count: " + dockTileStateEntityLogic.GetTileConfig().Code + " for site " + hitSite.Config.SiteName, e);
							}
							catch (ObjectDisposedException e2)
							{
								throw new Exception("DockSite is disposed: " + dockTileStateEntityLogic.GetTileConfig().Code + " for site " + hitSite.Config.SiteName, e2);
							}
						}
						// Docks with approximate sites choose the free site by nearness to the hit
						// point and fitness for the active item, replacing the result from the hit
						// site.
						if (dockTileStateEntityLogic.GetTileConfig().DockDefinition.ApproximateSites)
							nearestFreeSite = dockTileStateEntityLogic.GetNearestValidSite(_tileCursorHitPoint, Inventory().ActiveItem(), HorizontalCheckRadiusSquared, VerticalCheckRadius);
						ReactionDefinition reactionDefinition;
						if (dockTileStateEntityLogic.CheckValidCraftAndReturnBest(itemStack.Item, dockedItem.Item, _reactionsTempScratch, _reactionsScratch, out reactionDefinition))
						{
							reactionCode = reactionDefinition.Code;
						}
						// The scratch lists are shared across ticks, so they are cleared after
						// each reaction check.
						_reactionsTempScratch.Clear();
						_reactionsScratch.Clear();
					}
				}
			}
			// This reads _tileCursorAdjacent, the cursor applied last tick, not
			// tileCursorAdjacent computed above. The rotation therefore follows the previous
			// cursor.
			Vector3I aimOffset = Vector3I.Round((_tileCursorAdjacent.ToVector3D() - avatarController.Physics.Position) * 10.0);
			// Hashes the aim offset, rounded to tenths of a tile, into a value bounded by 0 and
			// 65535, so the same aim always gives the same rotation. Example: an offset of (1.23,
			// -0.5, 2.0) times 10 rounds to (12, -5, 20) before hashing.
			uint placementRotation = (uint)DeterministicRandom.BadRandom(DeterministicRandom.BuildBadHash((long)aimOffset.X, (long)aimOffset.Y, (long)aimOffset.Z), 0, 65535);
			bool mainDown = avatarController.Controller.ControlState(ControlAxis.Main).Down;
			bool showPreview = mainDown && _showPreview;
			bool altDown = avatarController.Controller.ControlState(ControlAxis.Alt).Down;
			int placementCycling = 0;
			// While main is held, Next and Previous cycle the placement (-1 and +1) instead of
			// switching items.
			if (mainDown)
			{
				if (avatarController.Controller.ControlState(ControlAxis.Next).DownClick)
					placementCycling = -1;
				else if (avatarController.Controller.ControlState(ControlAxis.Previous).DownClick)
					placementCycling = 1;
			}
			// In preview, a chargeable tool that is not cancelled shows charge and cancel.
			// Otherwise, if no main verb is set yet, preview shows rotate and cancel.
			if (showPreview && !altDown)
			{
				if (mainDown)
				{
					ChargeableToolEntityActionBase chargeableToolEntityActionBase = FetchEntityAction() as ChargeableToolEntityActionBase;
					if (chargeableToolEntityActionBase != null && !chargeableToolEntityActionBase.IsCancelled(_entity))
					{
						_controlHints.VerbMain = Constants.ControlHintVerbCharge;
						_controlHints.VerbAlt = Constants.ControlHintVerbCancel;
					}
				}
				if (!_controlHints.HasMainVerb)
				{
					_controlHints.Rotate = true;
					_controlHints.VerbMain = Constants.ControlHintVerbRotate;
					_controlHints.VerbAlt = Constants.ControlHintVerbCancel;
				}
			}
			if (_controlHints.Placing)
			{
				if (mainDown)
				{
					_controlHints.Rotate = true;
					_controlHints.VerbMain = Constants.ControlHintVerbRotate;
					_controlHints.VerbAlt = Constants.ControlHintVerbCancel;
				}
			}
			// A craftable reaction at the dock supplies the alt verb only when nothing else has
			// set one.
			if (!_controlHints.HasAltVerb && !string.IsNullOrEmpty(reactionCode))
			{
				ReactionDefinition reaction = GameContext.ReactionDatabase.GetReactionDefinition(reactionCode);
				_controlHints.VerbAlt = reaction.InteractVerb;
			}
			// The controller's slot is used unless the server changed the slot since, shown by a
			// different revision; then the inventory's slot wins. Either way the index is checked
			// by ValidItemIndex.
			int activeItemIndex = avatarController.ActiveItemIndex();
			if (avatarController.ActiveItemIndexRevision() != _activeInventorySlotRevision)
			{
				activeItemIndex = _entity.Inventory.ActiveItemIndex();
			}
			activeItemIndex = _entity.Inventory.ValidItemIndex(activeItemIndex);
			// The item wheel turns only with main and sneak released and while the current action
			// can be cancelled and does not use Next and Previous itself.
			if (!mainDown && !avatarController.Controller.ControlState(ControlAxis.Sneak).Down)
			{
				if (FetchEntityAction().Cancellable(_entity))
				{
					if (!FetchEntityAction().PrevNextInUse(_entity))
					{
						if (avatarController.Controller.ControlState(ControlAxis.Next).DownClick)
						{
							activeItemIndex = _entity.Inventory.NextItemIndex(activeItemIndex);
							ClientContext.SoundManager.PlaySound("dornenor.sounds.ui.ItemWheel");
						}
						if (avatarController.Controller.ControlState(ControlAxis.Previous).DownClick)
						{
							activeItemIndex = _entity.Inventory.PreviousItemIndex(activeItemIndex);
							ClientContext.SoundManager.PlaySound("dornenor.sounds.ui.ItemWheel");
						}
					}
				}
			}
			// Sites travel as names, with "" meaning none, which the server-side lookups in
			// GetRelevantSites skip.
			string dockedItemDockSite = (dockedItemSite != null) ? dockedItemSite.Config.SiteName : "";
			string nearestFreeSiteName = (nearestFreeSite != null) ? nearestFreeSite.Config.SiteName : "";
			string nearestSitSiteName = (nearestSitSite != null) ? nearestSitSite.Config.SiteName : "";
			string nearestSite = (site != null) ? site.Config.SiteName : "";
			// A player who is not a thief gets factor 1 for both prices; a thief gets the computed
			// penalties.
			avatarController.SetCursor(tileCursor, tileCursorAdjacent, hitPoint, lookingAtTile, lookingAtEntity, entityCursor, dockedItem, placementRotation, placementCycling, reactionCode, showPreview, altDown, activeItemIndex, _activeInventorySlotRevision, dockedItemDockSite, nearestFreeSiteName, nearestSitSiteName, nearestSite, IsThief() ? TheftBuyPenalty() : 1f, IsThief() ? TheftSellPenalty() : 1f, _swimming, _controlHints, CreativeModeEnabled(), _mapMode);
		}

		/// <summary>
		/// Server-side tick. It rebuilds control hints from the cursor last applied by
		/// ApplyAvatarCursor, runs auto-pickup, applies inventory-slot requests, handles timeouts,
		/// faint requests and the action stack, and enforces status and bounds rules.
		/// </summary>
		public override void Update(Timestep timestep, EntityUniverseFacade facade)
		{
			// Debug drawing of the Dykstra path to the grid centre: consecutive grid positions are
			// joined by lines, drawn red when either end is flagged and blue otherwise.
			if (DykstraDebugPathGrid != null)
            {
				DykstraDebugPathGridList.Clear();
				DykstraDebugPathGrid.WalkToCenter(DykstraGrid.WorldPositionToGridPosition(_entity.Physics.Position), DykstraDebugPathGrid._center, DykstraDebugPathGridList);
				for (int x = 1; x < DykstraDebugPathGridList.Count; x++)
				{
					DykstraGridPosition a = DykstraDebugPathGridList[x - 1].A;
					DykstraGridPosition b = DykstraDebugPathGridList[x].A;
					GameContext.DebugGraphics.DrawLine(a.ToVector3I().ToTileCenterVector3D(), b.ToVector3I().ToTileCenterVector3D(), (DykstraDebugPathGridList[x].B || DykstraDebugPathGridList[x - 1].B) ? Color.Red : Color.Blue, 20000);
				}
			}
			using (new TraceScope(TraceKeys.PlayerEntityLogic_Update))
			{
				// The control hints are cleared here so every verb below is rebuilt from scratch
				// for this tick.
				_serverCreativeMode = facade.IsCreativeModeEnabled();
				_controlHints.Reset();
				// Takes nearby item entities that allow auto-pickup by this player, but only when
				// some of the stack fits in the inventory. The pooled list is cleared and returned
				// to the allocator afterwards.
				if (_autoPickupItems)
				{
					Lyst<Entity> lyst = Allocator.EntityLystAllocator.Allocate();
					facade.FindAllEntitiesInRange(lyst, _entity.Physics.Position, Constants.AutoPickupItemRadius, _nearbyItemsFilter);
					foreach (Entity entity in lyst)
					{
						ItemEntityLogic itemEntityLogic = entity.ItemEntityLogic;
						if (itemEntityLogic != null)
						{
							if (itemEntityLogic.CanBeAutoPickedUp(_entity.Id))
							{
								ItemStack stack = itemEntityLogic.Stack;
								if (Inventory().CanFitSomeOfStack(stack))
								{
									EntityActions.PickupItemEntityAction.TakeItems(_entity, facade, entity.Id);
								}
							}
						}
					}
					lyst.Clear();
					Allocator.EntityLystAllocator.Release(ref lyst);
				}
				// Notifications whose clean-up time has come are removed, and the removal marks
				// them for storing.
				for (int i = 0; i < _notifications.Count; i++)
				{
					Notification notification = _notifications[i];
					if (notification.ShouldCleanUp(timestep))
					{
						_notifications.RemoveAt(i);
						_notificationsNeedStore = true;
					}
				}
				if (_cinematicCamera != null)
				{
					Vector3D cameraPosition;
					Heading heading;
					float fieldOfView;
					float shoulderFactor;
					if (_cinematicCamera.ReadCamera(timestep, out cameraPosition, out heading, out fieldOfView, out shoulderFactor))
					{
						_entity.Physics.ForcedPosition(cameraPosition);
					}
				}
				// A pending coin total becomes one receiveMoney notification while the stored
				// pickup timestep plus CurrencyPickupGraceTime is still later than the current
				// timestep; the total and the timestep are then reset.
				if (!_currencyTimestep.IsNull() && _currencyTimestep + (long)(Constants.CurrencyPickupGraceTime * Constants.TimestepsPerSecond) > timestep)
				{
					Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.receiveMoney", _entity.Step, NotificationParams.CreateFromInt(_currencyTotal), false);
					ShowNotification(notification);
					_currencyTimestep = Timestep.Null;
					_currencyTotal = 0;
				}
				// The inventory's active index changed since the last check, so the revision is
				// raised and later avatar reports from before the change are told apart.
				if (_activeInventorySlot != _entity.Inventory.ActiveItemIndex())
				{
					_activeInventorySlot = _entity.Inventory.ActiveItemIndex();
					_activeInventorySlotRevision++;
				}
				// An avatar slot request is applied only when the avatar reported it under the
				// current revision and the current action lets itself be cancelled and is not
				// using Next and Previous. An action that forbids inventory use is cancelled
				// first.
				if (_avatarInventorySlot != _entity.Inventory.ActiveItemIndex() && _avatarInventorySlotRevision == _activeInventorySlotRevision)
				{
					if (FetchEntityAction().Cancellable(_entity))
					{
						if (!FetchEntityAction().PrevNextInUse(_entity))
						{
							if (!FetchEntityAction().AllowInventoryUse(_entity)) FetchEntityAction().Cancel(_entity);
							_entity.Inventory.SetActiveIndex(_avatarInventorySlot);
							_activeInventorySlot = _entity.Inventory.ActiveItemIndex();
							_avatarInventorySlot = _activeInventorySlot;
						}
					}
				}
                // A conversation lock older than DialogueTimeout is dropped together with its
                // options and its persistence block.
                if (LockedInConversation && DialogueTimeoutTimestep + Constants.DialogueTimeout < timestep)
				{
					Logger.WriteLine("Cancelling dialogue lock. Timeout exceeded. " + DialogueTimeoutTimestep + ":" + timestep);
					StopShowingDialogueOptions();
					SetLockedInConversation(default(Vector3D?), default(Heading?), EntityId.NullEntityId, Timestep.Null);
                    SetPreventPersistence(false);

				}
				TileConfiguration tileConfiguration = null;
				TileStateEntityLogic tileStateEntityLogic = null;
				DockTileStateEntityLogic dockTileStateEntityLogic = null;
				// Alt verb order for a tile: dock interaction, then interactable tile state
				// (unless it suppresses its verb), then the config's interact trigger with a
				// generic verb as fallback, then a plant verb. The later steps only fill an empty
				// verb.
				if (_lookingAtTile)
				{
					Tile tile;
					tileStateEntityLogic = facade.FetchTileStateEntityLogic(_tileCursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile);
					tileConfiguration = tile.Configuration;
					if (tileStateEntityLogic != null)
					{
						dockTileStateEntityLogic = (tileStateEntityLogic as DockTileStateEntityLogic);
						string text;
						if (dockTileStateEntityLogic != null && dockTileStateEntityLogic.CanInteract(_entity, out text))
							_controlHints.VerbAlt = text;
						else if (tileStateEntityLogic.Interactable())
						{
							if (!tileStateEntityLogic.SuppressInteractVerb(_entity))
								_controlHints.VerbAlt = tileStateEntityLogic.AltInteractVerb();
						}
						else if (!string.IsNullOrEmpty(tileConfiguration.InteractActionTrigger))
							_controlHints.VerbAlt = (string.IsNullOrEmpty(tileConfiguration.InteractVerb) ? Constants.ControlHintVerbInteract : tileConfiguration.InteractVerb);
						tileStateEntityLogic.BeingLookedAt(_entity);
					}
					if (!_controlHints.HasAltVerb)
					{
						Vector3I vector3I;
						if (facade.FindReadCompoundTileCore(_tileCursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out vector3I, out tile))
						{
							string interactVerb;
							if (GameContext.PlantDatabase.TryGetInteractVerb(tile, out interactVerb))
							{
								_controlHints.VerbAlt = interactVerb;
							}
						}
					}
					facade.FixUpBrokenCompoundTile(_tileCursor, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
				}
				// An entity under the cursor sets the alt verb after the tile checks, so it
				// overrides them.
				Entity cursorEntity = null;
				if (_lookingAtEntity)
					if (facade.TryGetEntity(_entityCursor, out cursorEntity) && !cursorEntity.Logic.SuppressInteractVerb(_entity)) _controlHints.VerbAlt = cursorEntity.Logic.AltInteractVerb();
				// Main verb order with an item in hand: the tile state, then the item on the tile,
				// then placing when the item places tiles. Docks offer docking when the nearest
				// free site accepts the item. Entities ask the entity and then the item.
				ItemStack itemStack = _entity.Inventory.ActiveItem();
				if (!itemStack.IsNull())
				{
					if (tileConfiguration != null)
					{
						string verb;
						if (!_controlHints.HasAltVerb) if (itemStack.Item.TryResolveAltInteractVerb(_entity, facade, _tileCursor, tileConfiguration, out verb)) _controlHints.VerbAlt = verb;
						if (dockTileStateEntityLogic == null)
						{
							if (tileStateEntityLogic != null && tileStateEntityLogic.TryResolveMainInteractVerb(_entity, facade, itemStack, out verb)) _controlHints.VerbMain = verb;
							else if (itemStack.Item.TryResolveMainInteractVerb(_entity, facade, _tileCursor, tileConfiguration, out verb)) _controlHints.VerbMain = verb;
							else if (itemStack.Item is TilePlacerItem)
							{
								_controlHints.Placing = true;
								_controlHints.VerbMain = Constants.ControlHintVerbDock;
							}
						}
						else
						{
							DockSite dockSite;
							if (!TryGetNearestFreeSite(facade, out dockSite)) dockSite = null;
							if (dockSite != null && dockSite.CanDock(itemStack) > 0)
							{
								_controlHints.Placing = true;
								_controlHints.VerbMain = dockSite.DockVerb();
								if (!_controlHints.HasMainVerb) _controlHints.VerbMain = dockTileStateEntityLogic.DockVerb();
							}
							else if (dockTileStateEntityLogic.TryResolveMainInteractVerb(_entity, facade, itemStack, out verb)) _controlHints.VerbMain = verb;
						}
					}
					else if (cursorEntity != null)
					{
						string verb;
						if (cursorEntity.Logic.TryResolveMainInteractVerb(_entity, facade, itemStack, out verb)) _controlHints.VerbMain = verb; else if (itemStack.Item.TryResolveMainInteractVerb(_entity, facade, cursorEntity, out verb)) _controlHints.VerbMain = verb;
					}
					// Final fallbacks: throwable items offer throw, and items that always use
					// their own verb offer it.
					if (!_controlHints.HasMainVerb)
					{
						ThrowableComponent throwable = itemStack.Item.Configuration.Components.GetOrDefault<ThrowableComponent>();
						if (throwable != null) _controlHints.VerbMain = Constants.ControlHintVerbThrow;
						if (!_controlHints.HasMainVerb)
						{
							if (itemStack.Item.AlwaysUseMainInteractVerb())
							{
								_controlHints.VerbMain = itemStack.Item.InteractVerb();
							}
						}
					}
				}
				// Theft status clears once the game day reaches the reset day set by StealPetals.
				if (IsThief() && facade.DayNightCycle().Day >= _theftResetDay)
					ResetTheft();
				_showPreview = _entity.Inventory.ActiveItem().Item.ShowTilePlacementPreview;
				// Handles a faint request that has not been applied yet. Asleep: nothing happens
				// and the request waits. Already in the faint action: the faint is applied.
				// Another cancellable action: it is cancelled and the request waits a tick. Idle:
				// the faint action is pushed. A wake request is applied at once.
				if (_faintRequestLevel != _currentFaintLevel)
				{
					if (_faintRequested)
					{
						if (_sleeping == false)
						{
							IEntityAction entityAction = FetchEntityAction();
							if (entityAction is FaintEntityAction)
							{
								_currentFaintLevel = _faintRequestLevel;
								_fainting = true;
								FaintEntityAction.Faint(PlayerEntity);
							}
							else if (this.DoingAction() && entityAction.Cancellable(this.PlayerEntity))
							{
								entityAction.Cancel(this.PlayerEntity);
							}
							else if (!this.DoingAction())
							{
								_currentFaintLevel = _faintRequestLevel;
								ActionFacade.NextAction(FaintEntityAction.KindCode());
							}
						}
					}
					else
					{
						_currentFaintLevel = _faintRequestLevel;
						_fainting = false;
						FaintEntityAction.Awaken(PlayerEntity);
					}
				}
				
				// Self mail is sent only for post-box owners and is cleared whether the send works
				// or throws. Without a post box it stays pending.
				if (IsPostBoxOwner && !string.IsNullOrEmpty(_selfMail))
				{
					try {
						facade.SendMail(_uid, GameContext.MailDatabase.CreateMail(_selfMail), false);
					} catch (Exception e) {
						Logger.LogException("Failed to send mail to self: " + _selfMail, e);
					} finally {
						_selfMail = null;
					}
				}
				// A new action gets Start instead of Update. Start can push further actions
				// through NextAction, which sets the flag again, so the loop keeps starting until
				// the stack settles. Any exception clears the whole stack.
				try
				{
					if (!_freshAction) FetchEntityAction().Update(_entity, facade);
					while (_freshAction)
					{
						_freshAction = false;
						FetchEntityAction().Start(_entity, facade);
					}
				}
				catch (Exception ex)
				{
					Logger.LogException("Failed to process player entity action", ex);
					_actions.Clear();
				}
				Blob blob;
				// Each popped blob is dispatched by its "action" string and deallocated
				// afterwards, whether the command was known or not.
				while (_entity.Controller.PopExtendedAction(out blob))
				{
					string actionCode = blob.GetString("action");
					IPlayerExtendedCommand playerExtendedCommand;
					if (ExtendedCommands.TryGetValue(actionCode, out playerExtendedCommand))
					{
						try
						{
							playerExtendedCommand.Invoke(this, _entity, blob, timestep, facade);
						}
						catch (Exception ex2)
						{
							Logger.LogException("Failed to process player extended action", ex2);
						}
					}
					else
					{
						Logger.WriteLine("Unknown ExtendedCommand:" + actionCode);
					}
					Blob.Deallocate(ref blob);
				}
				if (LockedInConversation && _dialogueProgressIntent)
				{
					ServerContext.DirectorFacade.VillagerInteract(ConversationPartner.Id, _entity.Id);
					_dialogueProgressIntent = false;
				}
				if (_characterOutfitBackup != null && !StatusManager.HasEffect(PlayerStatusEffects.Transformed)) RemoveTransformation();
				// Leaving the inclusive bounds either returns the player home or teleports them to
				// the template's location, as the offmap template chooses.
				if (_teleportPlayerIfOutOfBounds)
				{
					Vector3D feetLocation = _entity.FeetLocation();
					if (feetLocation.X < (double)_offmapTeleportBoundsMin.X || feetLocation.X > (double)_offmapTeleportBoundsMax.X || feetLocation.Y < (double)_offmapTeleportBoundsMin.Y || feetLocation.Y > (double)_offmapTeleportBoundsMax.Y || feetLocation.Z < (double)_offmapTeleportBoundsMin.Z || feetLocation.Z > (double)_offmapTeleportBoundsMax.Z)
					{
						OffmapTemplate offmapTemplate = ServerContext.StructureDatabase.GetOffmapTemplate(_offmapTeleportCode);
						if (offmapTemplate.Bounds.Value.Return)
							MagicTeleportComponent.TryReturn(this._entity, this.GetHomeOrDefault(),true, null, null, null, "dornenor.effect.generic.Teleport");
						else
							MagicTeleportComponent.TryMagicTeleport(facade.GetWorldGenInfo(), this._entity, offmapTemplate.Bounds.Value.TeleportLocation, false, null, null, null, true, StructureTemplate.Marker.DefaultSpawnOverride, "dornenor.effect.generic.Teleport");
					}
				}
				// Sleepy turns into Exhausted late at night or before wake-up, except within 0.05
				// of WakeUpTimePhase. If that phase were 0.25, phases 0.2 to 0.3 would be spared.
				if (StatusManager.HasEffect(PlayerStatusEffects.Sleepy) && !CantGetExhausted)
				{
					float phase = facade.DayNightCycle().Phase;
					if (phase > Constants.ExhaustionTime || phase < Constants.WakeUpTimePhase)
					{
						if (phase < Constants.WakeUpTimePhase - 0.05 || phase > Constants.WakeUpTimePhase + 0.05)
						{
							StatusManager.RemoveStatus(PlayerStatusEffects.Sleepy);
							StatusManager.AddStatus(PlayerStatusEffects.Exhausted);
							ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode(Constants.ExhaustedNotification, timestep, NotificationParams.EmptyParams, false));
						}
					}
				}
				// Where exhaustion is disabled, an existing Exhausted status is stepped back to
				// Sleepy.
				if (StatusManager.HasEffect(PlayerStatusEffects.Exhausted) && CantGetExhausted)
				{
					StatusManager.RemoveStatus(PlayerStatusEffects.Exhausted);
					StatusManager.AddStatus(PlayerStatusEffects.Sleepy);
				}
			}
		}

		public void SetDialogueProgressIntent(bool intent)
		{
			_dialogueProgressIntent = intent;
		}

		/// <summary>
		/// Has side effects: with main released, a cancellable action that blocks inventory use is
		/// cancelled so the item can change. With main held the answer is false.
		/// </summary>
		public override bool CanChangeActiveItem()
		{
			if (!_entity.Controller.ControlState(ControlAxis.Main).Down)
			{
				IEntityAction entityAction = FetchEntityAction();
				if (entityAction.AllowInventoryUse(_entity)) return true;
				if (entityAction.Cancellable(_entity))
				{
					entityAction.Cancel(_entity);
					return true;
				}
			}
			return false;
		}

		public void SetLockedHeading(Heading? heading)
		{
			_lockedHeading = heading;
		}

		public Heading? GetLockedHeading()
		{
			return _lockedHeading;
		}

		public void SetLockedPosition(Vector3D? lockedPosition, bool lockToAss = false)
		{
			_lockedPosition = lockedPosition;
			_lockToAss = lockToAss;
		}

		/// <summary>
		/// The position is only applied when no position-locking action is running, yet the
		/// conversation flag still follows whether a position was given. Leaving a conversation
		/// lifts the persistence block. A null lookTowards keeps the old heading, and any lock or
		/// partner turns map mode off.
		/// </summary>
		public void SetLockedInConversation(Vector3D? lockedPosition = null, Heading? lookTowards = null, EntityId partner = default(EntityId), Timestep startTimestep = default(Timestep), bool lockToAss = false)
		{
			if (!DoingLockedAction())
			{
				_lockedPosition = lockedPosition;
				_lockToAss = lockToAss;
			}
			bool lockedInConversation = LockedInConversation;
			LockedInConversation = (lockedPosition != null);

			//If was locked and now is not, stop preventing persistence.
			if (lockedInConversation && !LockedInConversation)
				SetPreventPersistence(false);

			if (lookTowards != null)
			{
				ConversationLookTowards = lookTowards.Value;
			}
			ConversationPartner = partner;
			DialogueTimeoutTimestep = startTimestep;
			if (LockedInConversation || !ConversationPartner.IsNull()) _mapMode = false;
        }

        public void SetDialogueTimeout(Timestep step)
		{
			DialogueTimeoutTimestep = step;
		}

		/// <summary>
		/// The heading lock and the position lock are set together, and LockedCameraHeading
		/// reflects whether a heading was given.
		/// </summary>
		public void SetLockedCamera(Vector3D? lockedPosition, Heading? lookTowards, bool lockToAss = false)
		{
			_lockedPosition = lockedPosition;
			_lockToAss = lockToAss;
			_lockedHeading = lookTowards;
			LockedCameraHeading = _lockedHeading != null;
		}

		/// <summary>
		/// Server-side setup from login arguments. It clones the account attributes, opens the
		/// per-player storage file and prunes daily quests, restores the stored sections that are
		/// present, and then configures physics from the body type. Players without stored data, or
		/// without a stored design, are marked new, and players without stored data also spawn at
		/// the default point with starter items.
		/// </summary>
		public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
		{
			IsNewToServer = false;
			HasSeenCharGen = true;
			_username = arguments.GetString("username");
			_nickname = arguments.GetString("nickname", "");
			_admin = arguments.GetBool("admin");
			_uid = arguments.GetString("uid");
			Blob.Deallocate(ref _accountAttributes);
			_accountAttributes = arguments.GetBlob("accountAttributes").Clone();
			_accountAttributesNeedsStore = true;
			string storageName = "player-" + _uid;
			// Storage lives in a file named "player-" plus the uid with a ".bsdb" extension in the
			// local content directory.
			string fullPath = PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, storageName + ".bsdb"));
			Storage = ServerContext.BlobStorage.Fetch(storageName, fullPath);
			Journal = new PlayerJournal(Storage.Get().FetchBlob("journal"));
			Journal.RemoveOldDailyQuests(entityUniverseFacade.DayNightCycle().Day);
			Journal.ExpireDailyQuests(entityUniverseFacade.DayNightCycle().Day);
			Reputation.RestoreFromPersistence(Storage.Get().FetchBlob("reputation"));
			MurmurDialogueCollection = new MurmurCollection(Storage.Get().FetchBlob("murmurCollection"));
			Storage.Flush();
			bool hasStoredData = arguments.Contains("storedData");
			Logger.WriteLine("Initializing player entity logic");
			MailCount = (int)arguments.GetLong("mailCount", 0L);
			UnreadMailCount = (int)arguments.GetLong("unreadCount", 0L);
			if (hasStoredData)
			{
				Blob blob = arguments.GetBlob("storedData");
				if (blob.Contains("inventory"))
				{
					_entity.Inventory.RestoreFrom(blob.GetBlob("inventory"));
					_entity.Inventory.OverrideRenderItem(Item.NullItem);
				}
				if (blob.Contains("collections")) _entity.Collections.RestoreFrom(blob.GetBlob("collections"));
				if (blob.Contains("achievements")) _entity.Achievements.RestoreFrom(blob.GetBlob("achievements"));
				// Old saves carried dialogue variables in the stored data; they are merged into
				// the separate storage and flushed.
				if (blob.Contains("persistent"))
				{
					Logger.WriteLine("Swapping persistent dialogue variables to new storage method.");
					Storage.Get().FetchBlob("persistent").MergeFrom(blob.GetBlob("persistent"), false);
					Storage.Flush();
				}
				if (blob.Contains("quests")) QuestLog.RestoreFromPersistenceData(blob.GetBlob("quests"));
				// With GiveAllRecipes on, the saved recipe book is not read, because every recipe
				// is granted below.
				if (blob.Contains("recipeBook") && !Constants.GiveAllRecipes) _entity.RecipeBook.RestoreFrom(blob.GetBlob("recipeBook"));
				NPCsDontStare = blob.GetBool("dontStare", false);
				HasSoldToMerchant = blob.GetBool("hasSoldToMerchant", false);
				IsPostBoxOwner = blob.GetBool("isPostBoxOwner", false);
				IsFarmLicenseOwner = blob.GetBool("isFarmLicenseOwner", false);
				HasCompletedTutorial = blob.GetBool("hasCompletedTutorial", false);
				_theftCount = (int)blob.GetLong("theftCount", 0L);
				_theftResetDay = (int)blob.GetLong("theftResetDay", 0L);
				_autoPickupItems = blob.GetBool("autoPickupItems", false);
				IsInQuestLocation = blob.GetBool("persistIsInQuestLocation", false);
				CantGetExhausted = blob.GetBool("persistCantGetExhausted", false);
				ShowWrongToolNotifs = blob.GetBool("showWrongToolNotifs", false);
				IsOffMap = blob.GetBool("persistIsOffMap", false);
				_nickname = blob.GetString("nickname", "");
				StatusManager.Restore(blob.FetchBlob("persistedStatuses"));
				// Saved backups mean the player logged out while transformed, so the backups are
				// restored and the client character is not saved.
				if (blob.Contains("persistedTransformationOutfitBackup"))
				{
					_characterOutfitBackup = new CharacterOutfit();
					_characterDesignBackup = new CharacterDesign();
					_characterOutfitBackup.Restore(blob.FetchBlob("persistedTransformationOutfitBackup"));
					_characterDesignBackup.Restore(blob.FetchBlob("persistedTransformationDesignBackup"));
					_dontSaveClientCharacter = true;
				}
				else
				{
					_dontSaveClientCharacter = false;
				}
				if (blob.Contains("teleportBounds"))
				{
					_teleportPlayerIfOutOfBounds = true;
					Blob bounds = blob.FetchBlob("teleportBounds");
					_offmapTeleportBoundsMin = bounds.FetchBlob("min").GetVector3I();
					_offmapTeleportBoundsMax = bounds.FetchBlob("max").GetVector3I();
					_offmapTeleportCode = bounds.GetString("offmapTemplateCode");
				}
				else
				{
					_teleportPlayerIfOutOfBounds = false;
					_offmapTeleportBoundsMin = Vector3I.Zero;
					_offmapTeleportBoundsMax = Vector3I.Zero;
					_offmapTeleportCode = "";
				}
				UpdateOffmapWeatherOverride();
				if (blob.Contains("seenGuides"))
				{
					SeenGuides.Clear();
					Blob seenGuides = blob.GetBlob("seenGuides");
					long guideCount = seenGuides.GetLong("count", 0L);
					for (int i = 0; i < guideCount; i++)
					{
						SeenGuides.Add(seenGuides.GetString(IntegerStrings.ToString(i)));
					}
				}
				else
					MarkStarterOnScreenGuides();
				// A stored design with an unknown or unplayable species is replaced by a random
				// playable design, unless a transformation backup shows the player is transformed.
				if (blob.Contains("design"))
				{
					_characterDesign.Restore(blob.GetBlob("design"));

					CharacterSpecies species;
					if (!GameContext.CharacterDesignDatabase.TryGetSpeciesByCode(_characterDesign.Species, out species) || !species.Playable)
					{
						if (_characterOutfitBackup != null)
							Logger.WriteLine("Loaded a character with an unplayable species. However indications believe they are currently transformed. Ignoring.");
						else
						{
							Logger.WriteLine("Attempting to load unplayable species: " + _characterDesign.Species + ", switching to first playable.");
							_characterDesign.AssignFrom(GameContext.CharacterDesignDatabase.RandomDesign(true));
						}
					}
				}
				else
				{
					IsNewToServer = true;
					HasSeenCharGen = false;
				}
			}
			else
			{
				IsNewToServer = true;
				HasSeenCharGen = false;
                MarkStarterOnScreenGuides();
			}
			// The body type is read from the design here, so the design must be final before this
			// point.
			CharacterDesign().ChangeRevision();
			_entity.Physics.SetFromBodyType(CharacterDesign().ResolveBodyType());
			_entity.Physics.AirResistance = Constants.PlayerAirResistance;
			_entity.Physics.StandingResistance = Constants.PlayerStandingResistance;
			_entity.Physics.HasPhysics = true;
			_entity.Physics.AvatarControl = true;
			_animationJitterFactor = GameContext.RandomSource.NextFloat(0.95f, 1.05f);
			if (hasStoredData)
			{
				Blob blob = arguments.GetBlob("storedData");
				if (blob.Contains("position")) _entity.Physics.Teleport(blob.GetBlob("position").GetVector3D()); else _entity.Physics.Teleport(Constants.DefaultSpawn);
				_homePosition = (blob.Contains("homePosition") ? blob.GetBlob("homePosition").GetVector3D() : _entity.Physics.Position);
			}
			else
			{
				_entity.Physics.Teleport(Constants.DefaultSpawn);
				_initialHeading = Constants.DefaultHeading;
				_homePosition = _entity.Physics.Position;
				ResetItems();
			}
			if (Constants.GiveAllRecipes) GiveAllRecipes(); else GiveAllStarterRecipes();
		}

		public Vector3D GetHome()
		{
			return _homePosition;
		}

		/// <summary>
		/// A home of exactly zero counts as unset and gives the default spawn.
		/// </summary>
		public Vector3D GetHomeOrDefault()
		{
			if (_homePosition == Vector3D.Zero) return Constants.DefaultSpawn;
			return _homePosition;
		}

		/// <summary>
		/// Home cannot be set inside a bounded offmap area; the player gets a notification instead.
		/// </summary>
		public void SetHome(Vector3D home)
		{
			if (PlayerHasBoundedArea())
			{
				Logger.WriteLine("Tried to set home position in bounded area.");
				ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.CantSetHomeAtIsland", _entity.Step, NotificationParams.EmptyParams, false));
			}
			else
			{
				_homePosition = home;
			}
		}

		public void GiveAllStarterRecipes()
		{
			GameContext.RecipeDatabase.LearnAllStarterRecipes(_entity.RecipeBook);
		}

		/// <summary>
		/// Clears the book first, then tries every known recipe definition.
		/// </summary>
		public void GiveAllRecipes()
		{
			_entity.RecipeBook.Clear();
			RecipeConfiguration[] allRecipeDefinitions = GameContext.RecipeDatabase.GetAllRecipeDefinitions();
			for (int i = 0; i < allRecipeDefinitions.Length; i++)
			{
				_entity.RecipeBook.TryLearnRecipe(allRecipeDefinitions[i]);
			}
		}

		/// <summary>
		/// Writes the full player state into the "logic" blob that Restore reads. Nullable values
		/// are deleted when null so that Restore's Contains checks can tell them apart. Mail and
		/// totem requirements are only rewritten when their revision differs from the stored one.
		/// </summary>
		public override void Store()
		{
			_blob.SetString("uid", _uid);
			_blob.SetString("username", _username);
			_blob.SetString("nickname", _nickname);
			_blob.SetBool("admin", _admin);
			if (_accountAttributesNeedsStore)
			{
				_blob.FetchBlob("accountAttributes").AssignFrom(_accountAttributes);
				_accountAttributesNeedsStore = false;
			}
			// A null locked heading removes the key, which Restore reads as no locked heading.
			if (_lockedHeading == null) _blob.Delete("forcedBodyHeading"); else _lockedHeading.Value.ToBlob(_blob.FetchBlob("forcedBodyHeading"));
			if (_lockedPosition == null) _blob.Delete("lockedPosition"); else _blob.FetchBlob("lockedPosition").SetVector3D(_lockedPosition.Value);
			_blob.SetBool("lockToAss", _lockToAss);
			_blob.SetBool("isSleeping", _sleeping);
			_blob.SetBool("isFainting", _fainting);
			_blob.SetBool("isInQuestLocation", IsInQuestLocation);
			_blob.SetBool("cantGetExhausted", CantGetExhausted);
			_blob.SetBool("isOffMap", IsOffMap);

			_blob.FetchBlob("homePosition").SetVector3D(_homePosition);
			_initialHeading.ToBlob(_blob.FetchBlob("initialHeading"));

			_blob.SetBool("supressHead", _supressHeadLooking);
			_blob.SetTimestep("pickupTestTimestep", _pickupTestTimestep);
			_blob.SetTimestep("pickupAnimationStartTime", _pickupAnimationStartTime);
			_pickupAnimationItem.Store(_blob.FetchBlob("_pickupAnimationItem"));
			Blob blob = _blob.FetchBlob("actions");
			blob.SetLong("count", _actions.Count);
			for (int i = 0; i < _actions.Count; i++) blob.SetString(IntegerStrings.ToString(i), _actions[i]);
			_blob.SetLong("placementVariant", _placementVariant);
			_blob.SetLong("placementRotation", _placementRotation);
			_blob.SetString("selectedReaction", SelectedReaction == null ? "" : SelectedReaction.Code);
			_blob.FetchBlob("tileCursor").SetVector3I(_tileCursor);
			_blob.FetchBlob("tileCursorAdjacent").SetVector3I(_tileCursorAdjacent);
			_blob.SetBool("lookingAtTile", _lookingAtTile);
			_lookingAtDockedItem.Item.Store(_blob.FetchBlob("lookingAtDockedItem"));
			_blob.SetLong("lookingAtDockedItemCount", _lookingAtDockedItem.Count);
			_blob.SetString("dockedItemDockSite", _dockedItemDockSite);
			_blob.SetString("nearestFreeSite", _nearestFreeSite);
			_blob.SetString("nearestSitSite", _nearestSitSite);
			_blob.SetString("nearestSite", _nearestSite);
			_blob.SetLong("entityCursor", _entityCursor.Id);
			_blob.SetBool("lookingAtEntity", _lookingAtEntity);
			_blob.FetchBlob("tileCursorHitPoint").SetVector3D(_tileCursorHitPoint);
			CameraParameters.Store(_blob.FetchBlob("camera"));
			ConversationLookTowards.ToBlob(_blob.FetchBlob("conversationLookTowards"));
			_blob.SetDouble("velocityMult", (double)VelocityMultiplier);
			_blob.SetBool("flyMode", _flyMode);
			_blob.SetBool("noclipMode", _noclipMode);
			_blob.SetBool("swimming", _swimming);
			_blob.SetBool("playerCreativeMode", _playerCreativeMode);
			_blob.SetBool("serverCreativeMode", _serverCreativeMode);
			_blob.SetBool("mapMode", _mapMode);
			_blob.SetBool("showPreview", _showPreview);
			_blob.SetLong("dockRevision", _dockRevision);
			_controlHints.Store(_blob.FetchBlob("controlHints"));
			_characterDesign.Store(_blob.FetchBlob("characterDesign"));
			if (_cinematicCamera == null) _blob.Delete("cinematicCamera"); else _cinematicCamera.Store(_blob.FetchBlob("cinematicCamera"));
			StatusManager.Store(_blob.FetchBlob("statusManager"));
			Blob prices = _blob.FetchBlob("requestedItemPrices");
			for (int j = 0; j < _requestedItemPrices.Count; j++)
			{
				Blob price = prices.FetchBlob(IntegerStrings.ToString(j));
				price.SetString("code", _requestedItemPrices[j].ItemCode);
				price.SetLong("sellPrice", _requestedItemPrices[j].SellPrice);
				price.SetLong("buyPrice", _requestedItemPrices[j].BuyPrice);
			}
			prices.SetLong("count", _requestedItemPrices.Count);
			if (_notificationsNeedStore)
			{
				Blob notifications = _blob.FetchBlob("notifications");
				for (int k = 0; k < _notifications.Count; k++)
				{
					_notifications[k].Store(notifications.FetchBlob(IntegerStrings.ToString(k)));
				}
				notifications.SetLong("count", _notifications.Count);
				Blob stickyNotifications = _blob.FetchBlob("stickyNotifications");
				for (int l = 0; l < _stickyNotifications.Count; l++)
				{
					_stickyNotifications[l].Store(stickyNotifications.FetchBlob(IntegerStrings.ToString(l)));
				}
				stickyNotifications.SetLong("count", _stickyNotifications.Count);
				_notificationsNeedStore = true;
			}
			_blob.SetLong("dialogueRevision", DialogueRevision);
			_blob.SetLong("conversationPartner", ConversationPartner.Id);
			_blob.SetBool("lockedInConversation", LockedInConversation);
			_blob.SetBool("resetLockedInConversationHeading", ResetLockedInConversationHeading);
			// One-shot flag: it is written once and cleared, so only one Restore sees it set.
			if (ResetLockedInConversationHeading)
			{
                ResetLockedInConversationHeading = false;
			}
			_blob.SetBool("lockedCameraHeading", LockedCameraHeading);
			Blob options = _blob.FetchBlob("dialogueOptions");
			for (int m = 0; m < _dialogueOptions.Count; m++)
			{
				options.SetString(IntegerStrings.ToString(m), _dialogueOptions[m]);
			}
			options.SetLong("count", _dialogueOptions.Count);
			_blob.SetString("dialogueQuestion", _dialogueQuestion ?? "");
			_blob.SetString("dialogueCode", _dialogueCode ?? "");
			_blob.SetLong("dialogueChoice", _dialogueChoice);
			_blob.SetBool("dialogueCancel", _dialogueCancelPending);
			// Entries that hold an order are written out. For empty entries an existing blob under
			// that index is overwritten too, so an old order is not read back.
			Blob orders = _blob.FetchBlob("pendingOrders");
			for (int n = 0; n < _orderedItems.Length; n++)
			{
				Blob order;
				if (!_orderedItems[n].IsNull())
				{
					order = orders.FetchBlob(IntegerStrings.ToString(n));
					_orderedItems[n].Store(order);
				}
                else if (orders.TryGetBlob(IntegerStrings.ToString(n), out order)) _orderedItems[n].Store(order);
			}
			_dialogueQuestionArgs.Store(_blob.FetchBlob("questionParams"));
			Blob optionParams = _blob.FetchBlob("dialogueOptionParams");
			optionParams.SetLong("count", _dialogueOptionArgs.Count);
			if (_dialogueOptionArgs.Count > 0)
			{
				for (int n = 0; n < _dialogueOptionArgs.Count; n++)
				{
					_dialogueOptionArgs[n].Store(optionParams.FetchBlob(IntegerStrings.ToString(n)));
				}
			}
			if (_blob.Contains("fishingCommands")) _blob.Delete("fishingCommands");
			_blob.SetLong("activeInventorySlotRevision", _activeInventorySlotRevision);
			_blob.SetDouble("animationJitterFactor", (double)_animationJitterFactor);
			_blob.SetLong("theftCount", (long)_theftCount);
			_blob.SetBool("isNewToServer", IsNewToServer);
			_blob.SetBool("hasSeenCharGen", HasSeenCharGen);
			_blob.SetBool("dontStare", NPCsDontStare);
			_blob.SetBool("ignoreDrops", IgnoreDroppedItemEntities);
			_blob.SetBool("hasSoldToMerchant", HasSoldToMerchant);
			_blob.SetBool("isFarmLicenseOwner", IsFarmLicenseOwner);
			_blob.SetBool("isPostBoxOwner", IsPostBoxOwner);
			_blob.SetLong("mailCount", (long)MailCount);
			_blob.SetLong("unreadCount", (long)UnreadMailCount);
			// Mail slots are written only when the revision changed, which avoids rewriting the
			// whole page every Store.
			if (_blob.GetLong("mailRevision", -1L) != MailRevision)
			{
				_blob.SetLong("mailRevision", MailRevision);
				for (int mailIndex = 0; mailIndex < Mail.Length; mailIndex++)
				{
					MailItem mailItem = Mail[mailIndex];
					mailItem.Store(_blob.FetchBlob("mailbox").FetchBlob(IntegerStrings.ToString(mailIndex)));
				}
			}
			_blob.SetLong("version", _version);
			if (_blob.GetLong("totemReqsRevision", -1L) != TotemReqsRevision)
			{
                _blob.SetLong("totemReqsRevision", TotemReqsRevision);
				Blob totemReqs = _blob.FetchBlob("totemReqs");
				Blob catReqs = totemReqs.FetchBlob("totemCatReqs");
				
				for (int tier = 0; tier < TotemCatRequirements.Count; tier++)
				{
					int entryIndex = 0;
					foreach (KeyValuePair<string, Pair<int, TotemConfiguration.Requirement>> keyValuePair in TotemCatRequirements[tier])
					{
						Blob entry = catReqs.FetchBlob(IntegerStrings.ToString(tier)).FetchBlob(IntegerStrings.ToString(entryIndex++));
						entry.SetString("category", keyValuePair.Key);
						Pair<int, TotemConfiguration.Requirement> value = keyValuePair.Value;
						entry.SetLong("obtained", (long)value.A);
						// The second argument is true when the requirement is gated by a quest the
						// player's journal does not hold.
						keyValuePair.Value.B.Store(entry, !string.IsNullOrEmpty(keyValuePair.Value.B.QuestGate) && !this.Journal.HasQuest(keyValuePair.Value.B.QuestGate));
					}
					catReqs.FetchBlob(IntegerStrings.ToString(tier)).SetLong("count", TotemCatRequirements[tier].Count);
				}
				Blob tileReqs = totemReqs.FetchBlob("totemTileReqs");
				for (int tier = 0; tier < TotemTileRequirements.Count; tier++)
				{
					int entryIndex = 0;
					foreach (KeyValuePair<string, Pair<int, TotemConfiguration.Requirement>> keyValuePair in TotemTileRequirements[tier])
					{
					    Blob entry = tileReqs.FetchBlob(IntegerStrings.ToString(tier)).FetchBlob(IntegerStrings.ToString(entryIndex++));
					    entry.SetString("tile", keyValuePair.Key);
						Pair<int, TotemConfiguration.Requirement> value = keyValuePair.Value;
						entry.SetLong("obtained", (long)value.A);
						keyValuePair.Value.B.Store(entry, !string.IsNullOrEmpty(keyValuePair.Value.B.QuestGate) && !this.Journal.HasQuest(keyValuePair.Value.B.QuestGate));
					}
					tileReqs.FetchBlob(IntegerStrings.ToString(tier)).SetLong("count", TotemTileRequirements[tier].Count);
				}
				Blob buildingReqs = totemReqs.FetchBlob("buildingReqs");
				for (int tier = 0; tier < TotemBuildingRequirements.Count; tier++)
				{
					int entryIndex = 0;
					foreach (KeyValuePair<string, Pair<int, TotemConfiguration.Requirement>> keyValuePair in TotemBuildingRequirements[tier])
					{
						Blob entry = buildingReqs.FetchBlob(IntegerStrings.ToString(tier)).FetchBlob(IntegerStrings.ToString(entryIndex++));
						entry.SetString("translation", keyValuePair.Key);
						Pair<int, TotemConfiguration.Requirement> value = keyValuePair.Value;
						entry.SetLong("tier", (long)value.A);
						keyValuePair.Value.B.Store(entry, !string.IsNullOrEmpty(keyValuePair.Value.B.QuestGate) && !this.Journal.HasQuest(keyValuePair.Value.B.QuestGate));
					}
					buildingReqs.FetchBlob(IntegerStrings.ToString(tier)).SetLong("count", TotemBuildingRequirements[tier].Count);
				}
                // The tier count is taken from the tile requirements, and Restore reads that many
                // tiers from all three lists.
                totemReqs.SetLong("tiers", TotemTileRequirements.Count);
				totemReqs.SetLong("id", TotemId.Id);
				totemReqs.SetString("type", TotemType);
				totemReqs.SetBool("requiresRoof", TotemRoofRequirement != null);
				if (TotemRoofRequirement != null)
				{
                    totemReqs.SetBool("totemRoofRequirement", TotemRoofRequirement.Value);
				}
				totemReqs.SetBool("requiresNoOverlap", TotemNoOverlapRequirement != null);
				if (TotemNoOverlapRequirement != null)
				{
                    totemReqs.SetBool("totemNoOverlapRequirement", TotemNoOverlapRequirement.Value);
				}
				totemReqs.SetBool("requiresAwayFromTown", TotemAwayFromTown != null);
				if (TotemAwayFromTown != null)
				{
                    totemReqs.SetBool("totemAwayFromTownRequirement", TotemAwayFromTown.Value);
				}
				totemReqs.SetBool("totemPending", TotemPending);
				totemReqs.SetBool("totemBreakable", TotemBreakable);
			}
			_blob.SetBool("tripodMode", _tripodMode);
            if (_tripodMode) _blob.FetchBlob("tripodPosition").SetVector3D(_tripodPosition);
			_blob.SetBool("faintRequested", _faintRequested);
			_blob.SetLong("faintRequestLevel", _faintRequestLevel);
			_blob.SetLong("currentFaintLevel", _currentFaintLevel);
			Journal.Store(_blob.FetchBlob("journal"));
			_blob.SetLong("loadingScreenRequestRevision", LoadingScreenRequestRevision);
			Reputation.Store(_blob.FetchBlob("reputation"));
			_blob.SetBool("autoPickupItems", _autoPickupItems);
			_blob.SetBool("showWrongToolNotifs", ShowWrongToolNotifs);
			_blob.SetBool("dontSaveClientCharacter", _dontSaveClientCharacter);
			_blob.SetBool("teleportPlayerIfOutOfBounds", _teleportPlayerIfOutOfBounds);
			Blob seenGuides = _blob.FetchBlob("seenGuides");
			int guideCount = 0;
			foreach (string guide in SeenGuides)
			{
                seenGuides.SetString(IntegerStrings.ToString(guideCount), guide);
                guideCount++;
			}
			seenGuides.SetLong("count", guideCount);
		}

		/// <summary>
		/// Reads back what Store wrote into the "logic" blob. Keys missing from older saves fall
		/// back to the defaults given here. Revision-guarded sections (mail, totem) are reloaded
		/// only when the stored revision differs from the one held.
		/// </summary>
		public override void Restore()
		{
			_uid = _blob.GetString("uid");
			_username = _blob.GetString("username");
			_nickname = _blob.GetString("nickname", "");
			_admin = _blob.GetBool("admin");
			_accountAttributes.AssignFrom(_blob.FetchBlob("accountAttributes"));
			_accountAttributesNeedsStore = true;
			_pickupTestTimestep = _blob.GetTimestep("pickupTestTimestep");
			_pickupAnimationStartTime = _blob.GetTimestep("pickupAnimationStartTime");
			_pickupAnimationItem = GameContext.ItemDatabase.SpawnItem(_blob.FetchBlob("_pickupAnimationItem"), _pickupAnimationItem);
			_placementVariant = (uint)_blob.GetLong("placementVariant", 0L);
			_placementRotation = (uint)_blob.GetLong("placementRotation", 0L);
			_sleeping = _blob.GetBool("isSleeping", false);
			_fainting = _blob.GetBool("isFainting", false);
			IsInQuestLocation = _blob.GetBool("isInQuestLocation", false);
			CantGetExhausted = _blob.GetBool("cantGetExhausted", false);
			IsOffMap = _blob.GetBool("isOffMap", false);
			_homePosition = _blob.FetchBlob("homePosition").GetVector3D();
			_initialHeading = _blob.Contains("initialHeading") ? Dornenor.Core.Heading.FromBlob(_blob.GetBlob("initialHeading")) : Constants.DefaultHeading;
			_tileCursor = _blob.FetchBlob("tileCursor").GetVector3I();
			_tileCursorAdjacent = _blob.FetchBlob("tileCursorAdjacent").GetVector3I();
			_lookingAtTile = _blob.GetBool("lookingAtTile");
			// The docked item and its count are saved separately and joined again into one stack
			// here.
			_lookingAtDockedItem = new ItemStack(GameContext.ItemDatabase.SpawnItem(_blob.FetchBlob("lookingAtDockedItem"), _lookingAtDockedItem.Item), (int)_blob.GetLong("lookingAtDockedItemCount"));
			_dockedItemDockSite = _blob.GetString("dockedItemDockSite");
			_nearestFreeSite = _blob.GetString("nearestFreeSite");
			_nearestSitSite = _blob.GetString("nearestSitSite");
			_nearestSite = _blob.GetString("nearestSite");
			_entityCursor = new EntityId(_blob.GetLong("entityCursor"));
			_lookingAtEntity = _blob.GetBool("lookingAtEntity");
			_tileCursorHitPoint = _blob.FetchBlob("tileCursorHitPoint").GetVector3D();
			_actions.Clear();
			Blob blob = _blob.FetchBlob("actions");
			int actionCount = (int)blob.GetLong("count", 0L);
			for (int i = 0; i < actionCount; i++) _actions.Add(blob.GetString(IntegerStrings.ToString(i)));
			CameraParameters.Restore(_blob.FetchBlob("camera"));
			StatusManager.Restore(_blob.FetchBlob("statusManager"));
			ConversationLookTowards = Dornenor.Core.Heading.FromBlob(_blob.FetchBlob("conversationLookTowards"));
			VelocityMultiplier = (float)_blob.GetDouble("velocityMult", 1.0);
			_flyMode = _blob.GetBool("flyMode");
			_noclipMode = _blob.GetBool("noclipMode");
			_swimming = _blob.GetBool("swimming");
			_playerCreativeMode = _blob.GetBool("playerCreativeMode");
			_serverCreativeMode = _blob.GetBool("serverCreativeMode");
			_mapMode = _blob.GetBool("mapMode");
			_showPreview = _blob.GetBool("showPreview");
			_dockRevision = _blob.GetLong("dockRevision");
			_supressHeadLooking = _blob.GetBool("supressHead");
			_controlHints.Restore(_blob.FetchBlob("controlHints"));
			_characterDesign.Restore(_blob.FetchBlob("characterDesign"));
			string reactionCode = _blob.GetString("selectedReaction");
			SelectedReaction = reactionCode.IsNullOrEmpty() ? null : GameContext.ReactionDatabase.GetReactionDefinition(reactionCode);
			if (_blob.Contains("forcedBodyHeading")) _lockedHeading = new Heading?(Dornenor.Core.Heading.FromBlob(_blob.FetchBlob("forcedBodyHeading"))); else _lockedHeading = default(Heading?);
			if (_blob.Contains("lockedPosition")) _lockedPosition = new Vector3D?(_blob.FetchBlob("lockedPosition").GetVector3D()); else _lockedPosition = default(Vector3D?);
			_lockToAss = _blob.GetBool("lockToAss");
			// The camera object is reused when it exists and dropped when the blob has none.
			if (_blob.Contains("cinematicCamera"))
			{
				if (_cinematicCamera == null) _cinematicCamera = new CinematicCamera();
				_cinematicCamera.Restore(_blob.FetchBlob("cinematicCamera"));
			}
			else _cinematicCamera = null;
			_requestedItemPrices.Clear();
			Blob prices = _blob.GetBlob("requestedItemPrices");
			for (int j = 0; j < prices.GetLong("count", 0L); j++)
			{
				Blob price = prices.GetBlob(IntegerStrings.ToString(j));
				string itemCode = price.GetString("code");
				int sellPrice = (int)price.GetLong("sellPrice");
				int buyPrice = (int)price.GetLong("buyPrice");
				_requestedItemPrices.Add(new ItemPriceInfo(itemCode, sellPrice, buyPrice));
			}
			_notifications.Clear();
			Blob notifications = _blob.GetBlob("notifications");
			for (int k = 0; k < notifications.GetLong("count", 0L); k++)
			{
				_notifications.Add(GameContext.NotificationDatabase.CreateNotification(notifications.GetBlob(IntegerStrings.ToString(k)), null, _entity.Step));
			}
			_stickyNotifications.Clear();
			Blob stickyNotifications = _blob.GetBlob("stickyNotifications");
			for (int l = 0; l < stickyNotifications.GetLong("count", 0L); l++)
			{
				_stickyNotifications.Add(GameContext.NotificationDatabase.CreateNotification(stickyNotifications.GetBlob(IntegerStrings.ToString(l)), null, _entity.Step));
			}
			_notificationsNeedStore = true;
			DialogueRevision = _blob.GetLong("dialogueRevision");
			LockedInConversation = _blob.GetBool("lockedInConversation");
			// A pending local reset flag is kept rather than overwritten by the stored value.
			if (!ResetLockedInConversationHeading)
			{
				ResetLockedInConversationHeading = _blob.GetBool("resetLockedInConversationHeading", false);
			}
			LockedCameraHeading = _blob.GetBool("lockedCameraHeading");
			ConversationPartner = _blob.GetLong("conversationPartner");
			IsFarmLicenseOwner = _blob.GetBool("isFarmLicenseOwner", false);
			IsPostBoxOwner = _blob.GetBool("isPostBoxOwner", false);
			_dialogueOptions.Clear();
			Blob options = _blob.FetchBlob("dialogueOptions");
			for (int m = 0; m < options.GetLong("count", 0L); m++)
			{
				_dialogueOptions.Add(options.GetString(IntegerStrings.ToString(m)));
			}

			// Store saves null as an empty string; here the empty string goes back to null, which
			// is what the dialogue-option code treats as no dialogue.
			_dialogueCode = _blob.GetString("dialogueCode", "");
			if (string.IsNullOrEmpty(_dialogueCode))
				_dialogueCode = null;

			_dialogueQuestion = _blob.GetString("dialogueQuestion", "");
			if (string.IsNullOrEmpty(_dialogueQuestion))
				_dialogueQuestion = null;
			
			_dialogueChoice = (int)_blob.GetLong("dialogueChoice", int.MaxValue);
			Blob argBlob = _blob.FetchBlob("questionParams");
			_dialogueQuestionArgs.Restore(argBlob);
			_dialogueOptionArgs.Clear();
			Blob optionParams = _blob.FetchBlob("dialogueOptionParams");
			for (int i = 0; i < optionParams.GetLong("count", 0L); i++)
			{
				Blob entry = optionParams.GetBlob(IntegerStrings.ToString(i));
				NotificationParams value = new NotificationParams(0);
				value.Restore(entry);
				_dialogueOptionArgs.Add(value);
			}
			_dialogueCancelPending = _blob.GetBool("dialogueCancel", false);
			// Each order slot is rebuilt from its blob or set empty, so no order from before the
			// Restore survives.
			Blob orders = _blob.FetchBlob("pendingOrders");
			for (int k = 0; k < _orderedItems.Length; k++)
			{
				Blob order;
				if (orders.TryGetBlob(IntegerStrings.ToString(k), out order))
				{
                    var quantity = (int)order.GetLong("quantity");
                    Item item = GameContext.ItemDatabase.SpawnItem(order, _orderedItems[k].ItemStack.Item);
					ItemStack itemStack = new ItemStack(item, quantity);
					var perItemValue = (int)order.GetLong("perItemValue");
					_orderedItems[k] = new OrderEntry(itemStack, perItemValue);
				}
				else _orderedItems[k] = new OrderEntry(default(ItemStack), 0);
			}
			_activeInventorySlotRevision = (int)_blob.GetLong("activeInventorySlotRevision");
			_animationJitterFactor = (float)_blob.GetDouble("animationJitterFactor");
			_theftCount = (int)_blob.GetLong("theftCount", 0L);
			IsNewToServer = _blob.GetBool("isNewToServer", true);
			HasSeenCharGen = _blob.GetBool("hasSeenCharGen", false);
			NPCsDontStare = _blob.GetBool("dontStare", false);
			IgnoreDroppedItemEntities = _blob.GetBool("ignoreDrops", false);
			HasSoldToMerchant = _blob.GetBool("hasSoldToMerchant", false);
			MailCount = (int)_blob.GetLong("mailCount", 0L);
			UnreadMailCount = (int)_blob.GetLong("unreadCount", 0L);
			if (_blob.GetLong("mailRevision", -1L) != MailRevision)
			{
				MailRevision = _blob.GetLong("mailRevision");
				for (int n = 0; n < Mail.Length; n++)
				{
					Mail[n] = GameContext.MailDatabase.CreateMail(_blob.FetchBlob("mailbox").FetchBlob(IntegerStrings.ToString(n)), Mail[n]);
				}
			}
			// Totem data is reloaded only for a changed revision and a save at or above the
			// current format version.
			if (_blob.GetLong("totemReqsRevision", -1L) != TotemReqsRevision && _blob.GetLong("version", 0L) >= _version)
			{
				TotemReqsRevision = (int)_blob.GetLong("totemReqsRevision");
				Blob totemReqs = _blob.FetchBlob("totemReqs");
				Blob buildingReqs = totemReqs.FetchBlob("buildingReqs");
				Blob catReqs = totemReqs.FetchBlob("totemCatReqs");
				Blob tileReqs = totemReqs.FetchBlob("totemTileReqs");
				TotemTileRequirements.Clear();
				TotemCatRequirements.Clear();
				TotemBuildingRequirements.Clear();
				for (int tier = 0; tier < totemReqs.GetLong("tiers", 0L); tier++)
				{
					Dictionary<string, Pair<int, TotemConfiguration.Requirement>> categories = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>();
					Blob catTier = catReqs.GetBlob(IntegerStrings.ToString(tier));
					for (int entryIndex = 0; entryIndex < catTier.GetLong("count", 0L); entryIndex++)
					{
						Blob entry = catTier.GetBlob(IntegerStrings.ToString(entryIndex));
						categories.Add(entry.GetString("category"), new Pair<int, TotemConfiguration.Requirement>((int)entry.GetLong("obtained"), TotemConfiguration.Requirement.FromBlob(entry)));
					}
					TotemCatRequirements.Add(categories);
					Dictionary<string, Pair<int, TotemConfiguration.Requirement>> tiles = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>();
					Blob tileTier = tileReqs.GetBlob(IntegerStrings.ToString(tier));
					for (int entryIndex = 0; entryIndex < tileTier.GetLong("count", 0L); entryIndex++)
					{
						Blob entry = tileTier.GetBlob(IntegerStrings.ToString(entryIndex));
						tiles.Add(entry.GetString("tile"), new Pair<int, TotemConfiguration.Requirement>((int)entry.GetLong("obtained"), TotemConfiguration.Requirement.FromBlob(entry)));
					}
					TotemTileRequirements.Add(tiles);
					Dictionary<string, Pair<int, TotemConfiguration.Requirement>> buildings = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>();
					Blob buildingTier = buildingReqs.FetchBlob(IntegerStrings.ToString(tier));
					for (int entryIndex = 0; entryIndex < buildingTier.GetLong("count", 0L); entryIndex++)
					{
						Blob entry = buildingTier.GetBlob(IntegerStrings.ToString(entryIndex));
						buildings.Add(entry.GetString("translation"), new Pair<int, TotemConfiguration.Requirement>((int)entry.GetLong("tier"), TotemConfiguration.Requirement.FromBlob(entry)));
					}
					TotemBuildingRequirements.Add(buildings);
				}
				TotemId = totemReqs.GetLong("id", 0L);
				TotemType = totemReqs.GetString("type");
				if (totemReqs.Contains("totemRoofRequirement") && totemReqs.GetBool("requiresRoof"))
				{
					TotemRoofRequirement = new bool?(totemReqs.GetBool("totemRoofRequirement"));
				}
				else
				{
                    TotemRoofRequirement = default(bool?);
				}
				if (totemReqs.Contains("totemNoOverlapRequirement") && totemReqs.GetBool("requiresNoOverlap"))
				{
					TotemNoOverlapRequirement = new bool?(totemReqs.GetBool("totemNoOverlapRequirement"));
				}
				else
				{
					TotemNoOverlapRequirement = default(bool?);
				}
				if (totemReqs.Contains("totemAwayFromTownRequirement") && totemReqs.GetBool("requiresAwayFromTown"))
				{
					TotemAwayFromTown = new bool?(totemReqs.GetBool("totemAwayFromTownRequirement"));
				}
				else
				{
					TotemAwayFromTown = default(bool?);
				}

				TotemPending = totemReqs.GetBool("totemPending");
				TotemBreakable = totemReqs.GetBool("totemBreakable", false); 
			}
			_tripodMode = _blob.GetBool("tripodMode", false);
			if (_tripodMode) _tripodPosition = _blob.FetchBlob("tripodPosition").GetVector3D();
			_faintRequested = _blob.GetBool("faintRequested", false);
			_faintRequestLevel = (int)_blob.GetLong("faintRequestLevel", 0L);
			_currentFaintLevel = (int)_blob.GetLong("currentFaintLevel", 0L);
			if (JournalClient == null) JournalClient = new PlayerJournalClient();
			JournalClient.Restore(_blob.FetchBlob("journal"));
			LoadingScreenRequestRevision = (int)_blob.GetLong("loadingScreenRequestRevision", -1L);
			Reputation.Restore(_blob.FetchBlob("reputation"));
			_autoPickupItems = _blob.GetBool("autoPickupItems", false);
			ShowWrongToolNotifs = _blob.GetBool("showWrongToolNotifs", true);
			_dontSaveClientCharacter = _blob.GetBool("dontSaveClientCharacter", false);
			_teleportPlayerIfOutOfBounds = _blob.GetBool("teleportPlayerIfOutOfBounds", false);
			if (_blob.Contains("seenGuides"))
			{
				Blob seenGuides = _blob.GetBlob("seenGuides");
				long guideCount = seenGuides.GetLong("count", 0L);
				SeenGuides.Clear();
				for (int i = 0; i < guideCount; i++)
				{
					SeenGuides.Add(seenGuides.GetString(IntegerStrings.ToString(i)));
				}
			}
			// Guards that Restore does not run while a newly pushed action is still waiting for
			// its Start in Update.
			if (_freshAction) throw new Exception("_freshAction");
		}

		public override void Bind() { }

		public override bool Interactable()
		{
			return true;
		}

		/// <summary>
		/// Another player's alt click on this player makes them wave.
		/// </summary>
		public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
		{
			if (alt.DownClick) BaseEffects.Emote(entity, GameContext.EmoteDatabase.Get("dornenor.emote.Wave"));
		}

		/// <summary>
		/// The nickname wins over the username whenever it is not empty.
		/// </summary>
		public string DisplayName()
		{
			if (!string.IsNullOrEmpty(_nickname))
				return _nickname;

			return _username;
		}

		public bool IsAdmin()
		{
			return _admin;
		}

		public void SetAdmin(bool admin)
		{
			_admin = admin;
		}

		/// <summary>
		/// Empties the inventory and refills it from the player class in player.config. The class
		/// is chosen in order: debug right, admin right, premium account attribute, free. It also
		/// sets money and a random outfit and selects slot 0 if the active item may change.
		/// </summary>
		public void ResetItems()
		{
			_entity.Inventory.EmptyInventory();
			Blob blob = BlobResourceLoader.FetchBlob(GameContext.Resources, "player.config");
			Blob playerClass;
			if (ServerContext.RightsManager.HasRight(_username, _uid, "debug"))
				playerClass = blob.FetchBlob("class").FetchBlob("debug");
			else if (ServerContext.RightsManager.HasRight(_username, _uid, "admin"))
				playerClass = blob.FetchBlob("class").FetchBlob("admin");
			else if (_accountAttributes.GetBool("premium", false))
				playerClass = blob.FetchBlob("class").FetchBlob("premium");
			else
				playerClass = blob.FetchBlob("class").FetchBlob("free");
			foreach (BlobEntry blobEntry in playerClass.FetchList("items"))
				_entity.Inventory.GiveItem(GameContext.ItemDatabase.SpawnItemStack(blobEntry.Blob(), null), false);
			bool giveAllMaterials = playerClass.GetBool("giveAllMaterials", false);
			bool hasStartingMoney = playerClass.Contains("startingMoney");
			int startingMoney = 0;
			if (hasStartingMoney)
				startingMoney = (int)playerClass.GetLong("startingMoney");
			if (giveAllMaterials)
			{
				// Open and compound-filler materials are skipped; every other material gives one
				// tile placer.
				foreach (TileConfiguration tileConfiguration in GameContext.TileDatabase.AllMaterials())
				{
					if (tileConfiguration.Open || tileConfiguration.CompoundFiller)
					{
						continue;
					}
					_entity.Inventory.GiveItem(new ItemStack(TilePlacerItemBuilder.FromMaterial(tileConfiguration), 1), false);
				}
			}
			if (hasStartingMoney)
				_entity.Inventory.ResetMoney(startingMoney);
			else
				_entity.Inventory.ResetMoney();
			_entity.Inventory.SetInitialOutfit(GameContext.CharacterDesignDatabase.RandomOutfit(true));
			if (_entity.Logic.CanChangeActiveItem()) _entity.Inventory.SetActiveIndex(0);
		}

		public bool FlyingEnabled()
		{
			return _flyMode;
		}

		/// <summary>
		/// Does nothing when the mode is unchanged. Flying uses standing resistance in the air as
		/// well.
		/// </summary>
		public void SetFlyMode(bool flyMode)
		{
			if (_flyMode == flyMode)
			{
				return;
			}
			_flyMode = flyMode;
			if (flyMode)
			{
				_entity.Physics.AirResistance = Constants.PlayerStandingResistance;
				_entity.Physics.StandingResistance = Constants.PlayerStandingResistance;
				return;
			}
			_entity.Physics.AirResistance = Constants.PlayerAirResistance;
			_entity.Physics.StandingResistance = Constants.PlayerStandingResistance;
		}

		public bool NoClipEnabled()
		{
			return _noclipMode;
		}

		public bool IsSwimming()
		{
			return _swimming;
		}

		public void SetNoClipMode(bool noclipMode)
		{
			if (_noclipMode == noclipMode)
			{
				return;
			}
			_noclipMode = noclipMode;
			if (_noclipMode)
			{
				_entity.Physics.AirResistance = Constants.PlayerStandingResistance;
				_entity.Physics.StandingResistance = Constants.PlayerStandingResistance;
			}
			else
			{
				_entity.Physics.AirResistance = Constants.PlayerAirResistance;
				_entity.Physics.StandingResistance = Constants.PlayerStandingResistance;
			}
			_entity.Physics.SetNoClip(noclipMode);
		}

		public void SetCreativeMode(bool creativeMode)
		{
			_playerCreativeMode = creativeMode;
		}

		/// <summary>
		/// Creative mode counts as on when either the player or the server enables it.
		/// </summary>
		public bool CreativeModeEnabled()
		{
			return _playerCreativeMode || _serverCreativeMode;
		}

		public bool PersonalCreativeModeEnabled()
		{
			return _playerCreativeMode;
		}

		public void CameraPlay(long durationMicros, bool loop)
		{
			if (_cinematicCamera == null) _cinematicCamera = new CinematicCamera();
			_cinematicCamera.StartPlayback(durationMicros, _entity.Step, loop);
		}

		/// <summary>
		/// Starts a fresh recording whose first keyframe is the current pose.
		/// </summary>
		public void CameraReset()
		{
			_cinematicCamera = new CinematicCamera();
			CameraCapture();
		}

		public void CameraCapture()
		{
			if (_cinematicCamera == null) _cinematicCamera = new CinematicCamera();
			_cinematicCamera.AddKeyframe(_entity.Physics.Position, _entity.Logic.Heading(), CameraParameters.FieldOfView, CameraParameters.ShoulderFactor);
		}

		/// <summary>
		/// Without a camera, gives zero position and heading with the default field of view and
		/// returns false.
		/// </summary>
		internal bool ReadCamera(Timestep step, out Vector3D position, out Heading heading, out float fieldOfView)
		{
			if (_cinematicCamera == null)
			{
				position = Vector3D.Zero;
				heading = Dornenor.Core.Heading.Zero;
				fieldOfView = Constants.FieldOfView;
				return false;
			}
			float shoulderFactor;
			if (_cinematicCamera.ReadCamera(step, out position, out heading, out fieldOfView, out shoulderFactor))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// NPCs do not see players who fly, use noclip or have a cinematic camera playing.
		/// </summary>
		public bool VisibleToNpcs()
		{
			return !_noclipMode && !_flyMode && !CameraActive();
		}

		private bool CameraActive()
		{
			return _cinematicCamera != null && _cinematicCamera.Active(_entity.Step);
		}

		public CharacterDesign CharacterDesign()
		{
			return _characterDesign;
		}

		public void CameraSave(string filename)
		{
			if (_cinematicCamera == null) _cinematicCamera = new CinematicCamera();
			_cinematicCamera.Save(filename);
		}

		public bool CameraLoad(string filename)
		{
			if (_cinematicCamera == null) _cinematicCamera = new CinematicCamera();
			return _cinematicCamera.Load(filename);
		}

		public void CameraStop()
		{
			if (_cinematicCamera != null) _cinematicCamera.Stop();
		}

		public void SetCharacterDesign(CharacterDesign design)
		{
			_characterDesign = design;
		}

		public BoneDefinition BoneDefinition()
		{
			return GameContext.AnimationDatabase.GetBoneDefinition(CharacterDesign().ResolveBodyType().BoneAnimations);
		}

		public string Uid()
		{
			return _uid;
		}

		public void HandleSprint()
		{
			if (StatusManager.HasEffect(PlayerStatusEffects.Exhausted))
			{
				Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.status.ExhaustedRun", _entity.Step, NotificationParams.EmptyParams, false);
				ShowNotification(notification);
			}
		}

		public void ToggleMapMode(bool? state = null)
		{
			if (LockedInConversation || !ConversationPartner.IsNull())
				_mapMode = false;
			else
			{
				if (state.HasValue)
					_mapMode = state.Value;
				else
					_mapMode = !_mapMode;
			}
		}

		public bool IsMapmodeEnabled()
		{
			return _mapMode;
		}

		public bool AutoPickupItemsEnabled()
		{
			return _autoPickupItems;
		}

		/// <summary>
		/// Players are saved through Store and the Persist methods; the generic persistence calls
		/// throw.
		/// </summary>
		public override bool IsPersistent()
		{
			return false;
		}

		public override void StorePersistenceData(Blob data)
		{
			throw new Exception("Players are not persistable through this system!");
		}

		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
		{
			throw new Exception("Players are not persistable through this system!");
		}

		public override bool IsCollidable()
		{
			return true;
		}

		/// <summary>
		/// Take semantics: returns the docked item seen under the cursor and clears it to the
		/// default stack.
		/// </summary>
		public ItemStack TakeLookingAtDockedItem()
		{
			ItemStack lookingAtDockedItem = _lookingAtDockedItem;
			_lookingAtDockedItem = default(ItemStack);
			return lookingAtDockedItem;
		}

		/// <summary>
		/// Server side of the cursor handshake: stores what the avatar reports, for the next Update
		/// and for the dock and tile lookups.
		/// </summary>
		public void ApplyAvatarCursor(Vector3I tileCursor, Vector3I tileCursorAdjacent, Vector3D tileCursorHitPoint, bool lookingAtTile, bool lookingAtEntity, EntityId entityCursor, ItemStack lookingAtDockedItem, uint placementVariant, uint placementRotation, ReactionDefinition selectedReaction, int inventory, int inventorySlotRevision, string dockedItemDockSite, string nearestFreeSite, string nearestSitSite, string nearestSite)
		{
			_tileCursor = tileCursor;
			_tileCursorAdjacent = tileCursorAdjacent;
			_tileCursorHitPoint = tileCursorHitPoint;
			_lookingAtTile = lookingAtTile;
			_lookingAtEntity = lookingAtEntity;
			_entityCursor = entityCursor;
			_lookingAtDockedItem = lookingAtDockedItem;
			_dockedItemDockSite = dockedItemDockSite;
			_nearestFreeSite = nearestFreeSite;
			_nearestSitSite = nearestSitSite;
			_nearestSite = nearestSite;
			SelectedReaction = selectedReaction;
			_placementVariant = placementVariant;
			_placementRotation = placementRotation;
			_avatarInventorySlot = inventory;
			_avatarInventorySlotRevision = inventorySlotRevision;
		}

		/// <summary>
		/// Quest items are refused unless forced, and so are empty slots. Any refusal cancels the
		/// inventory command. A successful drop cancels the current action and then spawns the
		/// stack.
		/// </summary>
		public void DropItemFromInventoryOnGround(int index, int quantity, int commandId, EntityUniverseFacade facade, bool force = false)
		{
			if (force || CanChangeActiveItem())
			{
				ItemStack itemStack = _entity.Inventory.GetItemStack(index);
				if ((itemStack.Item.GetComponents().Contains<QuestItemComponent>() && !force) || itemStack.IsNull())
				{
					_entity.Inventory.CancelCommand(commandId);
					return;
				}
				ItemStack stack = _entity.Inventory.DropItem(index, quantity, commandId);
				FetchEntityAction().Cancel(_entity);
				DropItemOnGround(stack, facade);
				return;
			}
			_entity.Inventory.CancelCommand(commandId);
		}

		/// <summary>
		/// Dropped stacks are spawned with NoAutoPickup, so the auto-pickup pass in Update does not
		/// grab them straight back. Throwable items use their own strength and count towards the
		/// "throw" achievement.
		/// </summary>
		public void DropItemOnGround(ItemStack stack, EntityUniverseFacade facade)
		{
			if (stack.Count > 0)
			{
				ThrowableComponent throwable = stack.Item.GetComponents().GetOrDefault<ThrowableComponent>();
				double strength = (throwable != null) ? throwable.ThrowStrength() : Constants.DefaultThrowStrength;
				ItemEntityBuilder.SpawnDroppedItem(_entity, facade, stack, _entity.Physics.Position, _entity.Physics.Velocity, Heading().ToVector(), SpawnDroppedFlags.NoAutoPickup, -1, strength);
				BaseEffects.DropItemEffect(_entity);
				if (throwable != null) this.Achievements().RegisterMiscAchievement("throw");
			}
		}

		public CharacterAnimationParameters GetAnimationParameters()
		{
			return new CharacterAnimationParameters
			{
				WalkingStrideCycleLength = Constants.PlayerAnimationWalkingStrideCycleLength,
				SwimmingStrideCycleLength = Constants.PlayerAnimationSwimmingStrideCycleLength,
				MaxWalkingSpeed = Constants.PlayerAnimationMaxWalkingSpeed,
				RunningStrideCycleLength = Constants.PlayerAnimationRunningStrideCycleLength,
				MinRunningSpeed = Constants.PlayerAnimationMinRunningSpeed,
				AnimationJitterFactor = _animationJitterFactor
			};
		}

		public void ShowFailNotification(EntityUniverseFacade facade, Vector3I cursor, string toolCode)
		{
			Vector3I vector3I;
			Tile tile;
			Notification notification;
			if (facade.FindReadCompoundTileCore(cursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out vector3I, out tile))
				notification = TileConfiguration.GetFailNotification(this.PlayerEntity.Step, tile, this._failNotificationCodeSpare, this._failNotificationVerbSpare, toolCode);
			else
				notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.WrongTool", this.PlayerEntity.Step, NotificationParams.EmptyParams, true);
			this.ShowNotification(notification);
		}

		/// <summary>
		/// The same hit site can fill all three roles. It is the free site only when the active
		/// item can dock there and no placement preview is shown.
		/// </summary>
		private void DetermineRelevantSites(DockSite site, ItemStack dockedItem, out DockSite dockedItemSite, out DockSite nearestFreeSite, out DockSite nearestSitSite)
		{
			nearestFreeSite = null;
			nearestSitSite = null;
			dockedItemSite = null;
			ItemStack itemStack = _entity.Inventory.ActiveItem();
			if (!dockedItem.IsNull())
			{
				dockedItemSite = site;
			}
			if (!itemStack.IsNull() && site != null && site.CanDock(itemStack) > 0 && !_showPreview)
			{
				nearestFreeSite = site;
			}
			if (site.CanDockPlayer())
			{
				nearestSitSite = site;
			}
		}

		/// <summary>
		/// Looks the sites up by the names saved from the cursor; an empty name leaves that site
		/// null.
		/// </summary>
		public void GetRelevantSites(DockTileStateEntityLogic tileState, out DockSite dockedItemSite, out DockSite nearestFreeSite, out DockSite nearestSitSite, out DockSite nearestSite)
		{
			dockedItemSite = null;
			nearestFreeSite = null;
			nearestSitSite = null;
			nearestSite = null;
			if (!_dockedItemDockSite.IsNullOrEmpty()) tileState.TryGetSite(_dockedItemDockSite, out dockedItemSite);
			if (!_nearestFreeSite.IsNullOrEmpty()) tileState.TryGetSite(_nearestFreeSite, out nearestFreeSite);
			if (!_nearestSitSite.IsNullOrEmpty()) tileState.TryGetSite(_nearestSitSite, out nearestSitSite);
			if (!_nearestSite.IsNullOrEmpty()) tileState.TryGetSite(_nearestSite, out nearestSite);
		}

		/// <summary>
		/// Returns null both when no tile is looked at and when its tile state is not a dock.
		/// </summary>
		public DockTileStateEntityLogic GetNearestDock(EntityUniverseFacade facade)
		{
			Vector3I target;
			Vector3I adjacent;
			if (ItemFacade.LookingAtTile(out target, out adjacent))
			{
				return facade.FetchTileStateEntityLogic(target, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
			}
			return null;
		}

		/// <summary>
		/// The three TryGet methods differ only in which saved site name they look up on the dock
		/// under the cursor.
		/// </summary>
		public bool TryGetNearestSite(EntityUniverseFacade facade, out DockSite site)
		{
			Vector3I target;
			Vector3I adjacent;
			if (ItemFacade.LookingAtTile(out target, out adjacent))
			{
				DockTileStateEntityLogic dockTileStateEntityLogic = facade.FetchTileStateEntityLogic(target, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
				if (dockTileStateEntityLogic != null)
				{
					return dockTileStateEntityLogic.TryGetSite(_nearestSite, out site);
				}
			}
			site = null;
			return false;
		}

		public bool TryGetDockedItemSite(EntityUniverseFacade facade, out DockSite site)
		{
			Vector3I target;
			Vector3I adjacent;
			if (ItemFacade.LookingAtTile(out target, out adjacent))
			{
				DockTileStateEntityLogic dockTileStateEntityLogic = facade.FetchTileStateEntityLogic(target, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
				if (dockTileStateEntityLogic != null)
				{
					return dockTileStateEntityLogic.TryGetSite(_dockedItemDockSite, out site);
				}
			}
			site = null;
			return false;
		}

		public bool TryGetNearestFreeSite(EntityUniverseFacade facade, out DockSite site)
		{
			Vector3I target;
			Vector3I adjacent;
			if (ItemFacade.LookingAtTile(out target, out adjacent))
			{
				DockTileStateEntityLogic dockTileStateEntityLogic = facade.FetchTileStateEntityLogic(target, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
				if (dockTileStateEntityLogic != null)
				{
					return dockTileStateEntityLogic.TryGetSite(_nearestFreeSite, out site);
				}
			}
			site = null;
			return false;
		}

		public void GetRelevantSites(EntityUniverseFacade facade, out DockSite dockedItemSite, out DockSite nearestFreeSite, out DockSite nearestSitSite, out DockSite nearestSite)
		{
			dockedItemSite = null;
			nearestFreeSite = null;
			nearestSitSite = null;
			nearestSite = null;
			Vector3I target;
			Vector3I adjacent;
			if (ItemFacade.LookingAtTile(out target, out adjacent))
			{
				DockTileStateEntityLogic dockTileStateEntityLogic = facade.FetchTileStateEntityLogic(target, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
				if (dockTileStateEntityLogic != null)
				{
					GetRelevantSites(dockTileStateEntityLogic, out dockedItemSite, out nearestFreeSite, out nearestSitSite, out nearestSite);
				}
			}
		}

		/// <summary>
		/// Scans the whole action stack, not only its top.
		/// </summary>
		public bool DoingDockedAction()
		{
			if (_actions.Count <= 0) return false;
			foreach (string text in _actions)
			{
				IEntityAction entityAction = GameContext.EntityActionDatabase.Get(text);
				if (entityAction is DockPlayerEntityAction)
				{
					return true;
				}
			}
			return false;
		}

		public ItemStack LookingAtDockedItem()
		{
			return _lookingAtDockedItem;
		}

		public bool IsRequestingPause()
		{
			return _requestingPause;
		}

		public void SetRequestingPause(bool pause)
		{
			_requestingPause = pause;
		}

		public bool IsFainted()
		{
			return _fainting;
		}

		public bool IsSleeping()
		{
			return _sleeping;
		}

		public void SetSleeping(bool sleeping)
		{
			_sleeping = sleeping;
		}

		public void SetFainting(bool fainting)
		{
			_fainting = fainting;
		}

		public bool IsThief()
		{
			return _theftCount >= Constants.MinTheftLimit;
		}

		/// <summary>
		/// The exponent is the count above the limit plus one, capped. With MinTheftLimit 3 and
		/// MaxTheftPenalties 5, a count of 3 gives penalty^1, 4 gives penalty^2, and 10 stays at
		/// penalty^5.
		/// </summary>
		public float TheftBuyPenalty()
		{
			return (float)Math.Pow((double)Constants.TheftBuyPenalty, (double)Math.Min(_theftCount - Constants.MinTheftLimit + 1, Constants.MaxTheftPenalties));
		}

		public float TheftSellPenalty()
		{
			return (float)Math.Pow((double)Constants.TheftSellPenalty, (double)Math.Min(_theftCount - Constants.MinTheftLimit + 1, Constants.MaxTheftPenalties));
		}

		/// <summary>
		/// The counter stops one below int.MaxValue so the increment cannot overflow. Every theft
		/// made as a thief pushes the reset day further out, and the stolen amount is added as
		/// money.
		/// </summary>
		public void StealPetals(EntityUniverseFacade facade, int amount)
		{
			_theftCount = Math.Min(_theftCount + 1, int.MaxValue - 1);
			if (IsThief()) _theftResetDay = facade.DayNightCycle().Day + Constants.TheftPenaltyTimeout;
			Inventory().AdjustMoney(amount, false);
		}

		public void ResetTheft(bool showNotification = true)
		{
			_theftCount = 0;
			_theftResetDay = 0;
			if (!showNotification) return;
			Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.thiefReset", this.PlayerEntity.Step, NotificationParams.EmptyParams, false);
			this.ShowNotification(notification);
		}

		/// <summary>
		/// Writes only when the position differs from the last one written; both the position and
		/// home go under the Position key.
		/// </summary>
		public void PersistPlayerPosition()
		{
			if (_entity.Physics.Position != _persistedPosition)
			{
				_persistedPosition = _entity.Physics.Position;
				Blob blob = BlobAllocator.Blob(true);
				blob.FetchBlob("position").SetVector3D(_entity.Physics.Position);
				blob.FetchBlob("homePosition").SetVector3D(GetHome());
				ServerContext.EntityBlobDatabase.Set(Uid(), DisplayName(), EntityStorageKey.Position, blob);
				Blob.Deallocate(ref blob);
			}
		}

		/// <summary>
		/// The keys match the ones Construct reads from the stored data, so what is written here
		/// comes back on the next login.
		/// </summary>
		public void PersistPlayerInventory()
		{
			Blob blob = BlobAllocator.Blob(true);
			blob.FetchBlob("inventory").MergeFrom(_entity.Blob.GetBlob("inventory"), false);
			this.CharacterDesign().Store(blob.FetchBlob("design"));
			
			blob.FetchBlob("achievements").MergeFrom(_entity.Blob.GetBlob("achievements"), false);
			blob.FetchBlob("recipeBook").MergeFrom(_entity.Blob.GetBlob("recipeBook"), false);
			QuestLog.StorePersistenceData(blob.FetchBlob("quests"));

			blob.SetBool("isPostBoxOwner", IsPostBoxOwner);
			blob.SetBool("isFarmLicenseOwner", IsFarmLicenseOwner);
			blob.SetBool("hasCompletedTutorial", HasCompletedTutorial);
			ServerContext.EntityBlobDatabase.Set(Uid(), DisplayName(), EntityStorageKey.Inventory, blob);
			Blob.Deallocate(ref blob);
		}

		/// <summary>
		/// Writes the remaining flags under the "persist"-prefixed and plain keys that Construct
		/// reads. Transformation backups and bounds are written only when they exist, and guides
		/// only when any were seen.
		/// </summary>
		public void PersistOtherPlayerData()
		{
			Blob blob = BlobAllocator.Blob(true);
			blob.FetchBlob("collections").MergeFrom(_entity.Blob.GetBlob("collections"), false);
			blob.SetString("nickname", _nickname);
			blob.SetBool("dontStare", NPCsDontStare);
			blob.SetLong("theftCount", _theftCount);
			blob.SetLong("theftResetDay", _theftResetDay);
			blob.SetBool("hasSoldToMerchant", HasSoldToMerchant);
			blob.SetBool("autoPickupItems", _autoPickupItems);
			blob.SetBool("persistIsInQuestLocation", IsInQuestLocation);
			blob.SetBool("persistCantGetExhausted", CantGetExhausted);
			blob.SetBool("showWrongToolNotifs", ShowWrongToolNotifs);
			blob.SetBool("persistIsOffMap", IsOffMap);
			blob.SetBool("isPostBoxOwner", IsPostBoxOwner);
			blob.SetBool("isFarmLicenseOwner", IsFarmLicenseOwner);
			blob.SetBool("hasCompletedTutorial", HasCompletedTutorial);
			StatusManager.Store(blob.FetchBlob("persistedStatuses"));
			if (_characterOutfitBackup != null)
			{
				_characterOutfitBackup.StoreFull(blob.FetchBlob("persistedTransformationOutfitBackup"));
				_characterDesignBackup.Store(blob.FetchBlob("persistedTransformationDesignBackup"));
			}
			if (_teleportPlayerIfOutOfBounds)
			{
				Blob bounds = blob.FetchBlob("teleportBounds");
				bounds.FetchBlob("min").SetVector3I(_offmapTeleportBoundsMin);
				bounds.FetchBlob("max").SetVector3I(_offmapTeleportBoundsMax);
				bounds.SetString("offmapTemplateCode", _offmapTeleportCode);
			}
			if (SeenGuides.Count > 0)
			{
				Blob seenGuides = blob.FetchBlob("seenGuides");
                var guideCount = 0;
                foreach (string value in SeenGuides)
                {
                    seenGuides.SetString(IntegerStrings.ToString(guideCount), value);
                    guideCount++;
                }
                seenGuides.SetLong("count", guideCount);
			}
			ServerContext.EntityBlobDatabase.Set(Uid(), DisplayName(), EntityStorageKey.OtherPlayerData, blob);
			Blob.Deallocate(ref blob);
		}

		public void SetNPCsToNotBeStary(bool stare)
		{
			NPCsDontStare = stare;
		}

		public Vector3D GetTripodPosition()
		{
			if (_tripodMode) return _tripodPosition;
			return _entity.Physics.Position;
		}

		/// <summary>
		/// Each toggle also pins the tripod at the current position, even when turning it off.
		/// </summary>
		public void ToggleTripodMode()
		{
			_tripodMode = !_tripodMode;
			_tripodPosition = _entity.Physics.Position;
		}

		public void SetSoldToMerchant()
		{
			HasSoldToMerchant = true;
		}

		public void SetCompletedTutorial()
		{
			HasCompletedTutorial = true;
		}

		public void SetFarmLicenseOwner()
		{
			IsFarmLicenseOwner = true;
		}

		public void SetPostBoxOwner()
		{
			IsPostBoxOwner = true;
		}

		public void NotifyMailChanges(int mailCount, int unreadMailCount)
		{
			MailCount = mailCount;
			UnreadMailCount = unreadMailCount;
		}

		/// <summary>
		/// Repeats the daily journal pruning from Construct and flushes storage.
		/// </summary>
		public void DailyJournalUpdate(EntityUniverseFacade facade)
		{
			Journal.RemoveOldDailyQuests(facade.DayNightCycle().Day);
			Journal.ExpireDailyQuests(facade.DayNightCycle().Day);
			Storage.Flush();
		}

		public void RequestLoadingScreen()
		{
			LoadingScreenRequestRevision++;
		}

		/// <summary>
		/// Reputation changes write into the player storage; UpdateReputation and SetReputation
		/// flush it right away.
		/// </summary>
		public void SetRoomieAvailable(string npc)
		{
			Reputation.SetRoomieAvailable(npc, Storage.Get().FetchBlob("reputation"));
			Achievements().RegisterMiscAchievement("questComplete");
		}

		public void UpdateReputation(string npc, int amount)
		{
			Reputation.UpdateReputation(npc, amount, Storage.Get().FetchBlob("reputation"), this);
			Storage.Flush();
		}

		public void SetReputation(string npc, int amount)
		{
			Reputation.SetReputation(npc, amount, Storage.Get().FetchBlob("reputation"));
			Storage.Flush();
		}

		public int GetReputation(string npc)
		{
			return Reputation.GetReputation(npc);
		}

		public void SetItemToGive(Item item)
		{
			ItemToGive = item;
		}

		public void SetToolInteractWithVillager(bool interact)
		{
			ToolInteractWithVillager = interact;
		}

		/// <summary>
		/// Returns the emote animation's length from the bone definition and triggers the emote
		/// effect.
		/// </summary>
		public long Emote(string emote)
		{
			EmoteConfiguration emoteConfiguration = GameContext.EmoteDatabase.Get(emote);
			long duration = AnimationFacade.BoneDefinition().AnimationDuration(emoteConfiguration.Animation);
			_entity.Effects.Trigger(EmoteEffectBuilder.BuildTrigger(emoteConfiguration));
			return duration;
		}

		public void SetPreventPersistence(bool prevent)
		{
			PreventPersistence = prevent;
			Logger.WriteLine("Setting persistence prevention for player " + DisplayName() + " to " + prevent.ToString());
		}

		public bool LookingAtNpc(EntityUniverseFacade facade)
		{
			if (_entityCursor.IsNull()) return false;
			Entity entity;
			if (!facade.TryGetEntity(_entityCursor, out entity)) return false;
			return entity.VillagerEntityLogic != null;
		}

		public void SetAutoPickupItems(bool value)
		{
			_autoPickupItems = value;
		}

		public string GetNickname()
		{
			return _nickname;
		}

		public string GetUsername()
		{
			return _username;
		}

		/// <summary>
		/// Updates the display name used in mail as well and marks the client character as not to
		/// be saved.
		/// </summary>
		public void ChangeNickname(string nickname, EntityUniverseFacade facade)
		{
			_nickname = nickname;
			_dontSaveClientCharacter = true;
			facade.UpdateMailPlayerDisplayName(_uid, nickname);
		}

		/// <summary>
		/// Refused while already transformed unless forced. Backups are taken only when missing or
		/// empty, so a forced second transformation still keeps the original look. An empty design
		/// picks the villager design matching the backup's gender but keeps the player's
		/// personality.
		/// </summary>
		public bool TrySetTransformation(string outfit, string design, bool forced)
		{
			if (!forced && (StatusManager.HasEffect(PlayerStatusEffects.Transformed) || _characterOutfitBackup != null))
			{
				ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.transformation.AlreadyTransformed", _entity.Step, NotificationParams.EmptyParams, false));
				return false;
			}
			if (_characterOutfitBackup == null || _characterOutfitBackup.IsEmpty())
			{
				_characterOutfitBackup = _entity.Inventory.GetOutfit().Clone();
			}
			if (_characterDesignBackup == null || _characterDesignBackup.IsUninitialized())
			{
				_characterDesignBackup = _characterDesign.Clone();
			}
			if (design.IsNullOrEmpty())
			{
				if (_characterDesignBackup.Gender == "male")
					_characterDesign.AssignFrom(GameContext.CharacterDesignDatabase.GetCharacterDesign("dornenor.village.design.VillagerMale"));
				else
					_characterDesign.AssignFrom(GameContext.CharacterDesignDatabase.GetCharacterDesign("dornenor.village.design.VillagerFemale"));
				_characterDesign.Personality = _characterDesignBackup.Personality;

			}
			else
				_characterDesign.AssignFrom(GameContext.CharacterDesignDatabase.GetCharacterDesign(design));
			_entity.Inventory.SetOutfit(GameContext.CharacterDesignDatabase.GetCharacterOutfit(outfit));
			StatusManager.AddStatus(PlayerStatusEffects.Transformed);
			_entity.Effects.Trigger(new EffectTrigger("dornenor.effect.generic.Transformation"));
			ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.transformation.Transformed", _entity.Step, NotificationParams.EmptyParams, false));
			_dontSaveClientCharacter = true;
			return true;
		}

		/// <summary>
		/// The status is removed in every case; outfit and design are restored only when a backup
		/// exists.
		/// </summary>
		public void RemoveTransformation()
		{
			StatusManager.RemoveStatus(PlayerStatusEffects.Transformed);
			if (_characterOutfitBackup != null)
			{
				_entity.Inventory.SetOutfit(_characterOutfitBackup.Clone());
				if (_characterDesignBackup != null) _characterDesign.AssignFrom(_characterDesignBackup.Clone());
				_characterOutfitBackup = null;
				_characterDesignBackup = null;
				_entity.Effects.Trigger(new EffectTrigger("dornenor.effect.generic.Transformation"));
				_dontSaveClientCharacter = false;
				ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.transformation.Untransformed", _entity.Step, NotificationParams.EmptyParams, false));
			}
		}

		public bool IsClientCharacterSaveable()
		{
			return !_dontSaveClientCharacter;
		}

		public void SetTeleportBounds(Vector3I min, Vector3I max, string offmapTeleportContainingReturnCode)
		{
			_teleportPlayerIfOutOfBounds = true;
			_offmapTeleportBoundsMin = min;
			_offmapTeleportBoundsMax = max;
			_offmapTeleportCode = offmapTeleportContainingReturnCode;
			UpdateOffmapWeatherOverride();
		}

		public void ResetTeleportBounds()
		{
			_teleportPlayerIfOutOfBounds = false;
			_offmapTeleportBoundsMin = Vector3I.Zero;
			_offmapTeleportBoundsMax = Vector3I.Zero;
			_offmapTeleportCode = "";
			UpdateOffmapWeatherOverride();
		}

		public bool PlayerHasBoundedArea()
		{
			return _teleportPlayerIfOutOfBounds;
		}

		public bool TryGetBoundedArea(out string offmapCode)
		{
			offmapCode = _offmapTeleportCode;
			return _teleportPlayerIfOutOfBounds;
		}

		/// <summary>
		/// Uses the offmap template's weather only when off map with a template code, and otherwise
		/// none. Any change makes the village send weather to clients again.
		/// </summary>
		public void UpdateOffmapWeatherOverride()
		{
			string text = _offmapWeatherOverride;
			if (IsOffMap && !string.IsNullOrEmpty(_offmapTeleportCode))
			{
				OffmapTemplate offmapTemplate = ServerContext.StructureDatabase.GetOffmapTemplate(_offmapTeleportCode);
				_offmapWeatherOverride = offmapTemplate.WeatherOverride;
			}
			else
			{
				_offmapWeatherOverride = "";
			}
			if (text != _offmapWeatherOverride) ServerContext.VillageDirector.Village.ShouldUpdateClientWeather = true;
		}

		/// <summary>
		/// When docked, it reads the dock site from the action cookies, undocks the player,
		/// force-cancels every dock action from the top down and clears the locks. Only then does
		/// it teleport, and it returns the teleport result.
		/// </summary>
		public bool UndockAndTeleport(Vector3D postion)
		{
			if (ServerContext.VillageDirector == null) throw new Exception("Tried to do a undock and teleport when ServerContext.VillageDirector is null.");
			if (DoingDockedAction())
			{
				if (!string.IsNullOrEmpty(ActionFacade.GetActionCookie("dockSite", "")))
				{
					Vector3I key = new Vector3I((int)ActionFacade.GetActionCookie("tilePosX", 0L), (int)ActionFacade.GetActionCookie("tilePosY", 0L), (int)ActionFacade.GetActionCookie("tilePosZ", 0L));
					TileStateEntityLogic tileStateEntityLogic;
					if (ServerContext.VillageDirector.UniverseFacade.TryFetchTileStateEntityLogic(key, TileAccessFlags.SynchronousWait,ChunkFetchKind.Synchronous, EntityId.NullEntityId, out tileStateEntityLogic) && tileStateEntityLogic.Entity.DockTileStateEntityLogic != null)
					{
						string text = ActionFacade.GetActionCookie("dockSite", "");
						DockSite dockSite;
						if (tileStateEntityLogic.Entity.DockTileStateEntityLogic.TryGetSite(text, out dockSite))
						{
							dockSite.UnDockPlayer(true);
							SetActionCookie("dockSite", "");
						}
					}
				}
				for (int i = _actions.Count - 1; i >= 0; i--)
				{
					DockPlayerEntityAction dockPlayerEntityAction = GameContext.EntityActionDatabase.Get(_actions[i]) as DockPlayerEntityAction;
					if (dockPlayerEntityAction != null)
					{
						dockPlayerEntityAction.ForceCancel(_entity);
					}
				}
				SetLockedHeading(default(Heading?));
				SetLockedPosition(default(Vector3D?));
			}
			return _entity.Physics.Teleport(postion);
		}

		public void SetShowWrongToolNotifs(bool value)
		{
			ShowWrongToolNotifs = value;
		}

		public void SetResetLockedInConversationHeading(bool value)
		{
			ResetLockedInConversationHeading = value;
		}

		/// <summary>
		/// Walks the stack from the top and cancels only dock and faint actions.
		/// </summary>
		public void CancelSleepActions()
		{
			for (int i = _actions.Count - 1; i >= 0; i--)
			{
				IEntityAction entityAction = GameContext.EntityActionDatabase.Get(_actions[i]);
				if (!(entityAction is DockPlayerEntityAction) && !(entityAction is FaintEntityAction))
				{
					continue;
				}
				entityAction.Cancel(_entity);
			}
		}

		public void SetTeleportConditions(bool isInQuestLoc, bool stopFromExhausted)
		{
			IsInQuestLocation = isInQuestLoc;
			CantGetExhausted = stopFromExhausted;
		}

		/// <summary>
		/// Unknown guide codes are ignored, and an already seen guide is not added again.
		/// </summary>
		public void MarkOnScreenGuideSeen(string guide)
		{
			if (GameContext.OnScreenGuidesDatabase.GetGuide(guide) == null)
			{
				return;
			}
			if (SeenGuides.Contains(guide))
			{
				return;
			}
			SeenGuides.Add(guide);
		}

		public void MarkStarterOnScreenGuides()
		{
			HashSet<OnScreenGuideDefinition> starterOnScreenGuides = GameContext.OnScreenGuidesDatabase.GetStarterOnScreenGuides();
			foreach (OnScreenGuideDefinition onScreenGuideDefinition in starterOnScreenGuides)
				MarkOnScreenGuideSeen(onScreenGuideDefinition.Code);
		}

		public void SetHasSeenCharGen()
		{
			HasSeenCharGen = true;
		}
	}
}
