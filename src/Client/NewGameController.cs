/*
 * Two client-side controllers live here. ActiveRecipeController watches the hotbar and, when it
 * changes, works out how far the player has got through a chosen crafting recipe, then sends a
 * serialized description of the current step to the web overlay. AvatarController owns the local
 * player's physics, camera and controller, and keeps the cursor and look state given to it by
 * SetCursor. On each Update it copies that state into a change-tracking blob. BuildChangesStream
 * writes the pending controller actions and then the blob, in full the first time and as changes
 * after that. The static Handle methods read a stream in that same order and apply the blob's keys
 * to an entity.
 */
using System;
using System.IO;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Crafting;
using Dornenor.Data;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.TileStates.Docks;
using Dornenor.Translation;

namespace Dornenor.Client {
	/// <summary>
	/// Holds the recipe the player has chosen and the index of the step now shown. Progress is only
	/// rechecked while the overlay panel is open.
	/// </summary>
	public class ActiveRecipeController {
		public RecipeConfiguration ActiveRecipe {
			get; private set;
		}
		/// <summary>
		/// Count of the recipe's result item held at the last check. SetActiveRecipe sets it to -1,
		/// so even a count of 0 counts as an increase at the next check.
		/// </summary>
		private int _activeCompleteCount;
		/// <summary>
		/// Last payload built by DisplayRecipeStep, kept so Refresh can send it again without
		/// rebuilding it. Stays null until a step has been displayed.
		/// </summary>
		private string _cachedSetActiveRecipeData;
		private bool _open;
		private int _currentStep;
		/// <summary>
		/// Snapshot of each hotbar slot used by HasChanges. It starts with empty stacks so that any
		/// filled slot counts as a change at the first check.
		/// </summary>
		private readonly ItemStack[] _lastSeen = new ItemStack[Constants.InventoryHotbarSize];
				
		public ActiveRecipeController() {
			ActiveRecipe = null;
			for (var i = 0; i < _lastSeen.Length; i++) {
				_lastSeen[i] = new ItemStack();
			}
		}
		
		/// <summary>
		/// Does nothing until DisplayRecipeStep has filled the cache.
		/// </summary>
		private void RefreshDisplay() {
			if (_cachedSetActiveRecipeData != null) {
				ClientContext.WebOverlayRenderer.Call("setActiveRecipeData", _cachedSetActiveRecipeData);	
			}
		}
		
		public void Show() {
			if (_open) { return; }
			ClientContext.WebOverlayRenderer.Call("openActiveRecipe");
			_open = true;
		}
		
		public void Hide() {
			if (!_open) { return; }
			ClientContext.WebOverlayRenderer.Call("closeActiveRecipe");
			_open = false;
		}
		
		/// <summary>
		/// Reset clears the open flag so that Show does not return early. This lets the overlay get
		/// the cached data and then the open call again, in that order, if the panel was open
		/// before.
		/// </summary>
		public void Refresh() {
			var open = _open;
			Reset();
			RefreshDisplay();
			if (open) Show();
		}
		
		/// <summary>
		/// Only clears the flag. It sends no close call to the overlay.
		/// </summary>
		public void Reset() {
			_open = false;
		}
		
		/// <summary>
		/// Scans from the last step down to the current one and stops at the first (highest) step
		/// whose outputs are all in the inventory, so progress can jump several steps at once.
		/// Example: with 3 steps and current step 0, if step 2's outputs are missing and step 1's
		/// are present, checkProgress becomes 2 and step 2 is displayed. When the last step is
		/// satisfied, progress wraps to 0 without breaking, so a lower satisfied step can still set
		/// it.
		/// </summary>
		public void CheckUpdateCurrentRecipeStep(EntityInventory inventory) {
			if (!_open) {
				return;
			}
			if (ActiveRecipe == null) {
				Hide();
				return;
			}
			// Returns early when the hotbar is unchanged. HasChanges also updates the snapshot, so
			// it must run once per check. While the panel is closed the snapshot is not updated,
			// so the first check after reopening sees every change made in the meantime.
			if (!HasChanges(inventory)) return;
			var steps = ActiveRecipe.Steps;
			var forceRefresh = false;
			var checkProgress = _currentStep;
			var currentCompleteCount = inventory.CountNumberOf(ActiveRecipe.Result);
			for (var step = steps.Length - 1; step >= _currentStep; step--) {
				var reagents = steps[step].A.Results;
				var hasAll = true;
				foreach(var reagent in reagents) {
					// The reagent blob is turned into an item only so it can be counted in the
					// inventory.
					var item = GameContext.ItemDatabase.SpawnItem(reagent.ItemBlob, null);
					var count = reagent.Quantity;
					// The required amount is the quantity times the step's repeat count B. For
					// example, quantity 2 with B = 3 needs at least 6.
					if (inventory.CountNumberOf(item) < count * steps[step].B) {
						hasAll = false;
						break;
					}
				}
				if (hasAll) {
					checkProgress = step + 1;
					if (checkProgress >= steps.Length) {
						checkProgress = 0;
						// The recipe restarts at step 0 only if more finished results are held
						// than at the last check. A finished item that was already in the
						// inventory does not reset progress again.
						if(currentCompleteCount > _activeCompleteCount) {
							_currentStep = 0;
							forceRefresh = true;
						}
					} else { 
						break;
					}
				}
			}
			// Updated on every check that found changes, so the next comparison is against this
			// count.
			_activeCompleteCount = currentCompleteCount;
			// Progress only moves forward. The one way back is the forced restart after a
			// completed craft.
			if (checkProgress > _currentStep || forceRefresh) {
				DisplayRecipeStep(checkProgress);
			}
		}
		
		/// <summary>
		/// Compares every hotbar slot, without stopping early, by item identity and count. Each
		/// differing slot is stored into the snapshot, so a later call returns true only for newer
		/// changes.
		/// </summary>
		private bool HasChanges(EntityInventory inventory) {
			var changes = false;
			for(var i = 0; i < Constants.InventoryHotbarSize; i++) {
				var item = inventory.GetItemStack(i);
				var itemDef = item.Item;
				if(!itemDef.Same(_lastSeen[i].Item) || item.Count != _lastSeen[i].Count) {
					changes = true;
					_lastSeen[i] = item;
				}
			}
			return changes;
		}
		
		/// <summary>
		/// Builds the overlay payload: the result name, the action text for the step, and the
		/// reagent names keyed "0", "1" and so on, plus their number. Example: ResultCount 3 gives
		/// the name "3x " followed by the translated result name.
		/// </summary>
		private void DisplayRecipeStep(int step) {
			var localiser = ClientContext.LanguageDatabase;
			var resultCount = ActiveRecipe.ResultCount;
			var resultName = resultCount > 1 ? resultCount + "x " + ActiveRecipe.Result.GetItemTranslation(localiser) : ActiveRecipe.Result.GetItemTranslation(localiser);
			var blob = BlobAllocator.Blob(true);
			blob.SetString("name", resultName);
			// When the step repeats (B above 1), the action keyword is put into a format string
			// together with the repeat count. Otherwise the keyword alone is used.
			if (ActiveRecipe.Steps[step].B > 1) {
				var action = localiser.GetTranslationString("crafting.action.keyword." + ActiveRecipe.Steps[step].A.RecipeStep);
				blob.SetString("action", string.Format(localiser.GetTranslationString("crafting.action.active.multiple"), action, ActiveRecipe.Steps[step].B));
			} else {
				blob.SetString("action", localiser.GetTranslationString("crafting.action.keyword." + ActiveRecipe.Steps[step].A.RecipeStep));
			}
			for (var i = 0; i < ActiveRecipe.Steps[step].A.Reagents.Count; i++) {
				var reagent = ActiveRecipe.Steps[step].A.Reagents[i];
				var reagentKey = reagent.ItemBlob.GetString("code", "");
				// Reagents that have no "code" string are named by their "tile" string instead.
				if (reagentKey.IsNullOrEmpty()) reagentKey = reagent.ItemBlob.GetString("tile");
				var count = reagent.Quantity;
				var reagentName = localiser.GetTranslationString(reagentKey + ".name");
				if (count > 1) {
					// A quantity above 1 is put into the multiples format together with the
					// reagent name.
					reagentName = string.Format(localiser.GetTranslationString("crafting.action.task.multiples"), count, reagentName);
				}
				blob.FetchBlob("reagents").SetString(IntegerStrings.ToString(i), reagentName);
			}
			blob.SetLong("count", ActiveRecipe.Steps[step].A.Reagents.Count);
			// The string is cached before the blob is freed so that Refresh can send it again
			// later.
			_cachedSetActiveRecipeData = blob.ToString();
			RefreshDisplay();
			Blob.Deallocate(ref blob);
			// Set last, after the overlay has been updated.
			_currentStep = step;
		}
		
		/// <summary>
		/// Does not open the panel. It only prepares and sends the step 0 data. The count is reset
		/// after displaying, and DisplayRecipeStep does not read it.
		/// </summary>
		public void SetActiveRecipe(RecipeConfiguration recipe) {
			ActiveRecipe = recipe;
			DisplayRecipeStep(0);
			_activeCompleteCount = -1;
		}
		
		public void RemoveActiveRecipe() {
			ActiveRecipe = null;
			Hide();
		}
	}
	
	/// <summary>
	/// Local player avatar. Its cursor and placement fields are set from outside through SetCursor
	/// and read back by getters and by Store.
	/// </summary>
	public class AvatarController {
		private readonly UniverseManager _universeManager;
		private Vector3I _tileCursor;
		private Vector3I _tileCursorAdjacent;
		private Vector3D _tileCursorHitPoint;
		private bool _lookingAtTile;
		private bool _lookingAtEntity;
		private EntityId _entityCursor;
		private ItemStack _lookingAtDockedItem;
		/// <summary>
		/// The variant is replaced on each SetCursor call, while the rotation is accumulated from
		/// the deltas passed in.
		/// </summary>
		private uint _placementVariant;
		private uint _placementRotation;
		private bool _showPreview;
		/// <summary>
		/// Stays set across SetCursor calls until a call neither requests nor cancels the preview.
		/// </summary>
		private bool _previewCanceled;
		private int _inventorySlot;
		private float _theftBuyPenalty;
		private float _theftSellPenalty;
		private bool _inCreativeMode;
		private bool _mapMode;
		private bool _swimming;
		private string _dockedItemDockSite = "";
		private string _nearestFreeSite = "";
		private string _nearestSitSite = "";
		private string _nearestSite = "";
		private ControlHintVerbs _controlHints;
		/// <summary>
		/// False until the first BuildChangesStream, which then writes the whole blob instead of
		/// only its changes.
		/// </summary>
		private bool _initialSetupSent;
		private string _selectedReactionCode;
		/// <summary>
		/// Persistent, change-tracked state blob. Dispose must be called to release it.
		/// </summary>
		private Blob _states;
		private int _inventorySlotRevision;
		private readonly EntityPositionHistory _history = new EntityPositionHistory();
			
		public Heading? LockedHeading;
		public bool SupressHeadLook;
		
		/// <summary>
		/// Physics asks for priority on chunks within radius 2 around the avatar. ResetCursor runs
		/// last so the docked item stack and site names are never left unset.
		/// </summary>
		public AvatarController(UniverseManager universeManager) {
			_universeManager = universeManager;
			Physics = new EntityPhysics();
			Physics.PriorityChunkRadius(2, ChunkFetchKind.PlayerEntityChunkRadiusHint, EntityId.NullEntityId);
			Physics.ImproveStandingPosition = true;
			Camera = new PlayerEntityRenderCamera();
			Controller = new EntityController();
			_states = BlobAllocator.Blob(true);
			ResetCursor();
		}
		
		public EntityController Controller {
			get; private set;
		}
		
		public PlayerEntityRenderCamera Camera {
			get; private set;
		}
		
		public EntityPhysics Physics {
			get; private set;
		}
		
		public Timestep Timestep {
			get; private set;
		}
		
		public void Dispose() {
			Blob.Deallocate(ref _states);
		}
		
		/// <summary>
		/// The controller is updated before the universe manager moves the avatar. History then
		/// records the moved position, and Store runs last so the blob holds this tick's final
		/// state.
		/// </summary>
		public void Update(Timestep timestep, bool catchUpTick) {
			Timestep = timestep;
			Controller.Update(timestep);
			_universeManager.UpdateAvatar(timestep, this, catchUpTick);
			_history.UpdatePosition(timestep, timestep, Physics.Position, Physics.Velocity, Heading(), Physics.StandingPosition, Physics.Revision);
			Physics.LatestUpdateTimestep = timestep;
			Store();
		}
		
		/// <summary>
		/// Writes every field on every tick; the blob tracks which values changed. "version" 1
		/// tells HandleAvatarStateUpdate the blob has been filled, because a missing version reads
		/// as 0. Keys here must match the ones read back there.
		/// </summary>
		private void Store() {
			_states.SetLong("version", 1);
			_states.SetBool("important", Controller.ImportantChange);
			Physics.StoreAvatarPhysics(_states.FetchBlob("physics"));
			Controller.Store(_states.FetchBlob("controller"));
			_states.FetchBlob("tileCursor").SetVector3I(_tileCursor);
			_states.FetchBlob("tileCursorAdjacent").SetVector3I(_tileCursorAdjacent);
			_states.FetchBlob("tileCursorHitPoint").SetVector3D(_tileCursorHitPoint);
			_states.SetBool("lookingAtTile", _lookingAtTile);
			_states.SetBool("lookingAtEntity", _lookingAtEntity);
			_states.SetBool("swimming", _swimming);
			_states.SetBool("mapMode", _mapMode);
			_states.SetLong("entityCursor", _entityCursor.Id);
			_lookingAtDockedItem.Store(_states.FetchBlob("lookingAtDockedItem"));
			// The count is stored on its own because the reader rebuilds the stack from the item
			// blob plus this count.
			_states.SetLong("lookingAtDockedItemCount", _lookingAtDockedItem.Count);
			_states.SetString("dockedItemDockSite", _dockedItemDockSite);
			_states.SetString("nearestFreeSite", _nearestFreeSite);
			_states.SetString("nearestSitSite", _nearestSitSite);
			_states.SetString("nearestSite", _nearestSite);
			_states.SetString("selectedReactionCode", _selectedReactionCode);
			_states.SetLong("placementVariant", _placementVariant);
			_states.SetLong("placementRotation", _placementRotation);
			_states.SetLong("inventorySlot", _inventorySlot);
			_states.SetLong("inventorySlotRevision", _inventorySlotRevision);
		}
		
		/// <summary>
		/// Applies a blob that has been filled, which is shown by the "important" key. Clicks are
		/// cleared in every case.
		/// </summary>
		public static void PrepareAvatarStateUpdate(Blob avatarState, Entity entity) {
			if (avatarState.Contains("important")) HandleAvatarStateUpdate(avatarState, entity, null);
			entity.Controller.ClearClicks();
		}
		
		/// <summary>
		/// Requires a player entity and throws otherwise. When a packet is given, the extended
		/// actions are read before the blob, which matches the order written by BuildChangesStream.
		/// </summary>
		public static void HandleAvatarStateUpdate(Blob avatarState, Entity entity, DataPacket packet) {
			var logic = entity.PlayerEntityLogic;
			if (logic == null) throw new Exception("Enttity must be player");
			if (packet != null) {
				var stream = packet.DataStream;
				entity.Controller.ReadExtendedActions(stream);
				avatarState.Read(stream);
			}
			if (avatarState.GetLong("version", 0) == 0) {
				return;
			}
			entity.Physics.ApplyAvatarPhysics(avatarState.FetchBlob("physics"));
			entity.Controller.ApplyAvatarState(avatarState.FetchBlob("controller"));
			var tileCursor = avatarState.FetchBlob("tileCursor").GetVector3I();
			var tileCursorAdjacent = avatarState.FetchBlob("tileCursorAdjacent").GetVector3I();
			var hitPoint = avatarState.FetchBlob("tileCursorHitPoint").GetVector3D();
			var lookingAtTile = avatarState.GetBool("lookingAtTile");
			var lookingAtEntity = avatarState.GetBool("lookingAtEntity");
			var entityCursor = new EntityId(avatarState.GetLong("entityCursor"));
			// The previous docked item is taken from the logic and its item is passed to SpawnItem
			// together with the stored blob.
			var lookingAtDockedItem = logic.TakeLookingAtDockedItem();
			lookingAtDockedItem = new ItemStack(GameContext.ItemDatabase.SpawnItem(avatarState.FetchBlob("lookingAtDockedItem"), lookingAtDockedItem.Item),
				(int)avatarState.GetLong("lookingAtDockedItemCount"));
			var dockedItemDockSite = avatarState.GetString("dockedItemDockSite");
			var nearestFreeSite = avatarState.GetString("nearestFreeSite");
			var nearestSitSite = avatarState.GetString("nearestSitSite");
			var nearestSite = avatarState.GetString("nearestSite");
			var placementVariant = (uint)avatarState.GetLong("placementVariant");
			var placementRotation = (uint)avatarState.GetLong("placementRotation");
			var selectedReactionCode = avatarState.GetString("selectedReactionCode");
			// An empty code means no reaction is selected, which gives null.
			var selectedReaction = selectedReactionCode.IsNullOrEmpty() ? null : GameContext.ReactionDatabase.GetReactionDefinition(selectedReactionCode);
			var slot = (int)avatarState.GetLong("inventorySlot");
			var slotRevision = (int)avatarState.GetLong("inventorySlotRevision");
			logic.ApplyAvatarCursor(tileCursor, tileCursorAdjacent, hitPoint, lookingAtTile, lookingAtEntity, entityCursor, lookingAtDockedItem, placementVariant, placementRotation,
				selectedReaction, slot, slotRevision, dockedItemDockSite, nearestFreeSite, nearestSitSite, nearestSite);
		}
		
		/// <summary>
		/// Still reads the actions and the blob, skipping the actions, so the stream position and
		/// the blob's state stay in step even with no entity.
		/// </summary>
		public static void HandleAvatarStateUpdateWhenNoEntityBound(Blob avatarState, DataPacket packet) {
			if (packet != null) {
				var stream = packet.DataStream;
				EntityController.SkipExtendedActions(stream);
				avatarState.Read(stream);
			}
		}
		
		/// <summary>
		/// Overwrites every cursor field at once. Rotation comes in as a delta added to the current
		/// value and is wrapped with Wrap(0, 4).
		/// </summary>
		public void SetCursor(Vector3I collision, Vector3I adjacent, Vector3D hitPoint, bool lookingAtTile, bool lookingAtEntity, EntityId entityCursor, ItemStack lookingAtDockedItem,
				uint placementVariant, int rotationDelta, string selectedReactionCode, bool showPreview, bool previewCanceled, int inventorySlot, int inventorySlotRevision,
				string dockedItemDockSite, string nearestFreeSiteName, string nearestSitSiteName, string nearestSiteName, float theftBuyPenalty, float theftSellPenalty, bool swimming, ControlHintVerbs controlHints,
				bool creativeMode, bool mapMode) {
			_tileCursor = collision;
			_tileCursorAdjacent = adjacent;
			_tileCursorHitPoint = hitPoint;
			_lookingAtTile = lookingAtTile;
			_lookingAtEntity = lookingAtEntity;
			_swimming = swimming;
			_controlHints = controlHints;
			_entityCursor = entityCursor;
			_lookingAtDockedItem = lookingAtDockedItem;
			_dockedItemDockSite = dockedItemDockSite;
			_nearestFreeSite = nearestFreeSiteName;
			_nearestSitSite = nearestSitSiteName;
			_nearestSite = nearestSiteName;
			_placementVariant = placementVariant;
			_placementRotation = (uint)(_placementRotation + rotationDelta).Wrap(0, 4);
			_selectedReactionCode = selectedReactionCode;
			// Cancel is sticky. Example: show with cancel leaves the preview off; show without
			// cancel keeps it off; a call with neither clears the cancel; the next show turns the
			// preview on.
			if (!showPreview && !previewCanceled) {
				_previewCanceled = false;
			}
			if (previewCanceled) _previewCanceled = true;
			_showPreview = showPreview && !_previewCanceled;
			_inventorySlot = inventorySlot;
			_inventorySlotRevision = inventorySlotRevision;
			_theftBuyPenalty = theftBuyPenalty;
			_theftSellPenalty = theftSellPenalty;
			_inCreativeMode = creativeMode;
			_mapMode = mapMode;
		}
			
		public void SetInitialHeading(Heading heading) {
			ClientContext.UserInput.SetLook(heading.ToControl());
		}
				
		/// <summary>
		/// Reads the position from AvatarHistoryOffset earlier than the given timestep. If the
		/// history has no such entry, the current physics state and heading are returned instead.
		/// </summary>
		public void ReadHistoricalData(Timestep timestep, out Vector3D position, out Vector3D velocity, out Heading heading, out Vector3I? standing) {
			if (!_history.ReadHistoricalData(timestep - Constants.AvatarHistoryOffset, out position, out velocity, out heading, out standing)) {
				position = Physics.Position;
				velocity = Physics.Velocity;
				heading = Heading();
				standing = Physics.StandingPosition;
			}
		}
		
		public Vector3D GetAssPosition() {
			return Physics.RiserShape.Center;
		}
			
		/// <summary>
		/// Clears the flags and names but keeps the tile and entity cursor coordinates, since the
		/// flags decide whether those are used.
		/// </summary>
		public void ResetCursor() {
			_lookingAtTile = false;
			_lookingAtEntity = false;
			_lookingAtDockedItem = new ItemStack();
			_selectedReactionCode = "";
			_dockedItemDockSite = "";
			_nearestFreeSite = "";
			_nearestSitSite = "";
			_nearestSite = "";
			_controlHints.Reset();
		}
			
		public uint PlacementVariant() {
			return _placementVariant;
		}
			
		public uint PlacementRotation() {
			return _placementRotation;
		}
			
		public bool LookingAtEntity(out EntityId entityId) {
			entityId = _entityCursor;
			return _lookingAtEntity;
		}

		public bool IsSwimming() {
			return _swimming;
		}

		public ControlHintVerbs GetControlHintVerbs() {
			return _controlHints;
		}

		public bool LookingAtTile() {
			return _lookingAtTile;
		}

		public float GetTheftBuyPenalty() {
			return _theftBuyPenalty;
		}
	
		public bool IsInCreativeMode() {
			return _inCreativeMode;
		}
		
		public bool IsMapmodeEnabled() {
			return _mapMode;
		}

		public float GetTheftSellPenalty() {
			return _theftSellPenalty;
		}
			
		/// <summary>
		/// Every output starts as null, and each site is looked up only if its stored name is
		/// non-empty.
		/// </summary>
		public void GetRelevantSites(DockTileStateEntityLogic tileState, out DockSite dockedItemSite, out DockSite nearestFreeSite, out DockSite nearestSitSite, out DockSite nearestSite) {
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
		/// Finds a site only when a tile is being looked at and that tile's state logic is dock
		/// logic.
		/// </summary>
		public bool TryGetNearestSite(EntityUniverseFacade facade, out DockSite site) {
			Vector3I cursor;
			Vector3I adjacent;
			if (LookingAtTile(out cursor, out adjacent)) {
				var tileState = facade.FetchTileStateEntityLogic(cursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
				if (tileState != null) {
					return tileState.TryGetSite(_nearestSite, out site);
				}
			}
			site = null;
			return false;
		}
		
		public string GetDockedItemSiteName() {
			return _dockedItemDockSite;
		}
		
		public string GetNearestSiteName() {
			return _nearestSite;
		}
		
		public bool TryGetDockedItemSite(EntityUniverseFacade facade, out DockSite site) {
			Vector3I cursor;
			Vector3I adjacent;
			if (LookingAtTile(out cursor, out adjacent)) {
				var tileState = facade.FetchTileStateEntityLogic(cursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
				if (tileState != null) {
					return tileState.TryGetSite(_dockedItemDockSite, out site);
				}
			}
			site = null;
			return false;
		}
		
		public bool TryGetNearestFreeSite(EntityUniverseFacade facade, out DockSite site) {
			Vector3I cursor;
			Vector3I adjacent;
			if (LookingAtTile(out cursor, out adjacent)) {
				var tileState = facade.FetchTileStateEntityLogic(cursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
				if (tileState != null) {
					return tileState.TryGetSite(_nearestFreeSite, out site);
				}
			}
			site = null;
			return false;
		}
		
		/// <summary>
		/// Same lookups as the overload above, after fetching the dock logic at the tile cursor.
		/// All outputs stay null if no tile is looked at or the tile is not a dock.
		/// </summary>
		public void GetRelevantSites(EntityUniverseFacade facade, out DockSite dockedItemSite, out DockSite nearestFreeSite, out DockSite nearestSitSite, out DockSite nearestSite) {
			dockedItemSite = null;
			nearestFreeSite = null;
			nearestSitSite = null;
			nearestSite = null;
			Vector3I cursor;
			Vector3I adjacent;
			if (LookingAtTile(out cursor, out adjacent)) {
				var tileState = facade.FetchTileStateEntityLogic(cursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
				if (tileState != null) {
					GetRelevantSites(tileState, out dockedItemSite, out nearestFreeSite, out nearestSitSite, out nearestSite);
				}
			}
		}
		
		public ItemStack LookingAtDockedItem() {
			return _lookingAtDockedItem;
		}
		
		public Vector3D TileCursorHitPoint() {
			return _tileCursorHitPoint;
		}
		
		public bool LookingAtTile(out Vector3I cursor, out Vector3I adjacent) {
			cursor = _tileCursor;
			adjacent = _tileCursorAdjacent;
			return _lookingAtTile;
		}
		
		public string GetSelectedReaction() {
			return _selectedReactionCode;
		}
			
		/// <summary>
		/// True before the first stream is built, so the initial full state is always sent.
		/// </summary>
		public bool HasChanges() {
			return _states.HasChanges() || Controller.ImportantChange || !_initialSetupSent;
		}
		
		/// <summary>
		/// Write order is extended actions and then state, which is the order the Handle methods
		/// read. ResetUpdated makes the next Write send only later changes. The stream is rewound
		/// for the reader and compacted from its 1 MB starting size, and the caller receives it.
		/// </summary>
		public MemoryStream BuildChangesStream() {
			var stream = Allocator.MemoryStreamAllocator.Allocate(1024 * 1024);
			Controller.WriteExtendedActions(stream);
			Controller.ClearExtendedCommands();
			if (_initialSetupSent) _states.Write(stream);
			else {
				_initialSetupSent = true;
				_states.WriteFull(stream);
			}
			_states.ResetUpdated();
			stream.Seek(0L, SeekOrigin.Begin);
			Allocator.MemoryStreamAllocator.CompactMemoryStream(ref stream);
			return stream;
		}
			
		public bool ShowTilePlacementPreview() {
			return _showPreview;
		}
						
		public ItemStack ActiveItem(Entity entity) {
			return entity.Inventory.GetItemStack(_inventorySlot);
		}
		
		public int ActiveItemIndex() {
			return _inventorySlot;
		}
		
		public int ActiveItemIndexRevision() {
			return _inventorySlotRevision;
		}
		
		/// <summary>
		/// Each look axis force is scaled by -π. For example, a horizontal force of 0.5 gives -π/2.
		/// </summary>
		public Heading Heading() {
			return new Heading(Controller.ControlState(ControlAxis.LookHorizontalOffset).Force * -(float)Math.PI, Controller.ControlState(ControlAxis.LookVerticalOffset).Force * -(float)Math.PI);
		}
		
		public Vector3D EyesPosition() {
			return Physics.Position;
		}
		
		/// <summary>
		/// The driver's update stream must be built before the controller consumes it.
		/// </summary>
		public void HandleController(Timestep step, EntityControllerDriver controller) {
			controller.BuildControllerUpdateStream();
			Controller.HandleControllerUpdate(step, controller.ControllerUpdateStream);
		}
	}
}
