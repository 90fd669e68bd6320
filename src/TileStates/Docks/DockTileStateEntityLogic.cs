/*
 * Runs a tile that holds items or a player at named dock sites and crafts reactions from the items
 * docked there, either at once or over a countdown. Construct builds one DockSite per entry of the
 * tile's dock definition and may fill them from a one-shot spawn blob. Each tick, PreUpdate counts
 * down the reaction timers, Update starts queued actions and finishes reactions that reached zero,
 * and PostUpdate decides when the entity is done and removes it after a linger period. Store
 * writes a revision-stamped blob only when the dirty flag is set, while StorePersistenceData and
 * RestoreFromPersistedData carry state across reloads and replay automated cycles that ran while
 * the entity was unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using static Dornenor.Allocator;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Crafting;
using Dornenor.Docks;
using Dornenor.Effects;
using Dornenor.EntityActions;
using Dornenor.Entities;
using Dornenor.Gfx;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Particles;
using Dornenor.Player;
using Dornenor.Tiles;
using Dornenor.Voxel;

namespace Dornenor.TileStates.Docks {
	/// <summary>
	/// Acts as its own action and animation facade, so entity actions keep their cookies in this
	/// entity's blob rather than in a separate object.
	/// </summary>
	public class DockTileStateEntityLogic : TileStateEntityLogic, IEntityActionFacade, IEntityAnimationFacade {
		protected TileConfiguration _configuration;
		private bool _done;

		/// <summary>
		/// The setter marks the entity for storage only when the value actually changes, so
		/// repeated assignments of the same value stay cheap.
		/// </summary>
		protected bool Done {
			get {
				return _done;
			}
			set {
				if (_done != value) {
					_needsStore = true;
				}
				_done = value;
			}
		}

		public uint Variant { get; private set; }

		public Vector3F NameTagLocation { get; private set; }
		/// <summary>
		/// The key is the entity that started the reaction and the value is the number of timesteps
		/// left. PreUpdate subtracts elapsed steps, and Update completes the reaction once the
		/// value reaches zero or below.
		/// </summary>
		public KeyValuePair<EntityId, long>? ActiveReaction { get; private set; }
		/// <summary>
		/// Countdown in timesteps until an automated reaction restarts on its own. It is float
		/// because it is seeded from AutomationDelay times TimestepsPerSecond.
		/// </summary>
		public KeyValuePair<EntityId, float>? AutomatedReaction { get; private set; }

		protected readonly List<DockSite> _dockSites = new List<DockSite>();
		/// <summary>
		/// Holds the sites whose config is IsCraftSite, in the same order as _dockSites. Reaction
		/// checks read docked items only from these, and redock fills them by index in recipe
		/// order.
		/// </summary>
		private readonly List<DockSite> _craftDocks = new List<DockSite>();

		/// <summary>
		/// Maps an item code to its docked entry and total count across the craft docks.
		/// CheckValidReaction rebuilds it on every call, and ContainsItemMatchingSpecification and
		/// GetReactionCompatibilityScore read whatever the last rebuild left behind.
		/// </summary>
		private readonly Dictionary<string, Pair<DockedItemEntry, int>> _allDockedItems = new Dictionary<string, Pair<DockedItemEntry, int>>();

		private Timestep _lastCraft = Timestep.Null;
		/// <summary>
		/// Step of the previous PreUpdate. Because it is persisted, the first PreUpdate after a
		/// reload measures the whole time the dock was away.
		/// </summary>
		private Timestep _lastStep = Timestep.Null;
		/// <summary>
		/// Code of the current entity action. The none code means idle, and FetchEntityAction maps
		/// it to the idle oven action.
		/// </summary>
		private string _action = NoNextEntityAction.KindCode();
		/// <summary>
		/// Code of the reaction that is running or scheduled to repeat. An empty string means none,
		/// and the automated restart in Update requires it to be non-empty.
		/// </summary>
		private string _reaction = "";
		/// <summary>
		/// Set by RestoreFromPersistedData together with _restoredEnt and consumed once by the next
		/// PreUpdate, which replays the missed automated cycles.
		/// </summary>
		private bool _reactionRestored = false;
		private EntityId _restoredEnt = EntityId.NullEntityId;
		/// <summary>
		/// Step at which Done was last set. PostUpdate removes the entity once
		/// Constants.TileStateCleanupLinger steps have passed since it.
		/// </summary>
		protected Timestep _linger;
		/// <summary>
		/// True while an action is queued but not yet started. Update starts the action and clears
		/// the flag.
		/// </summary>
		private bool _freshAction;
		/// <summary>
		/// Set by BeingLookedAt and cleared in every unpaused PreUpdate, so it only stays true
		/// while something keeps looking each tick. _prevLookedAt keeps the value from before the
		/// clear.
		/// </summary>
		protected bool _lookedAt;
		/// <summary>
		/// True when any site config is Compact. GetNearestValidSite then halves its squared search
		/// radius.
		/// </summary>
		public bool HasCompact { get; private set; }
		private Vector3D? _bottomCenter;
		/// <summary>
		/// Pooled lists, taken from ItemStackListAllocator in the constructor and handed back in
		/// Dispose. PopulateReagentList refills them before each undock pass.
		/// </summary>
		private List<ItemStack> _reagents;
		private List<ItemStack> _remainingReagents;
		protected bool _prevLookedAt;

		/// <summary>
		/// Bumped on every write by Store. Restore skips the reload when the blob carries the same
		/// revision, so a dock never reloads its own last write.
		/// </summary>
		private int _revision = 0;
		/// <summary>
		/// Starts true so that the first Store after construction always writes the full blob.
		/// </summary>
		private bool _needsStore = true;

		public bool RenderBillboards { get; protected set; }

		/// <summary>
		/// Null means no tile offset has been measured yet, and GetBottomCenter then falls back to
		/// the configuration's computed point. The setter marks the entity dirty only on a real
		/// change.
		/// </summary>
		protected Vector3D? BottomCentre {
			get {
				return _bottomCenter;
			}
			set {
				if (_bottomCenter == value) {
					return;
				}
				_bottomCenter = value;
				_needsStore = true;
			}
		}

		/// <summary>
		/// Incremented each time a reaction finishes, is replayed or is stopped by hand. It is
		/// stored with the blob.
		/// </summary>
		public long CraftRepetitionCounter { get; private set; }

		/// <summary>
		/// Set by RestoreFromPersistedData before it calls Entity.Construct, so Construct can tell
		/// a reload from a fresh placement and skip the spawn action.
		/// </summary>
		protected bool Restored { get; private set; }

		public DockTileStateEntityLogic(Entity entity)
			: base(entity) {
			// A chunk radius of zero asks the physics system to keep no extra chunks loaded around
			// the dock.
			Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
			ActionFacade = this;
			// This has to follow the ActionFacade assignment, because SetContainerState writes its
			// cookie through ActionFacade.
			SetContainerState(ContainerState.Default);
			AnimationFacade = this;
			_reagents = ItemStackListAllocator.Allocate();
			_remainingReagents = ItemStackListAllocator.Allocate();
			RenderBillboards = true;
		}

		public List<DockSite> GetSites() {
			return _dockSites;
		}

		/// <summary>
		/// Stores the state as a string cookie under "containerState". GetContainerState maps it
		/// back and treats a missing or unknown value as Default.
		/// </summary>
		public void SetContainerState(ContainerState state) {
			switch (state) {
				case ContainerState.Open:
					ActionFacade.SetActionCookie("containerState", "open");
					break;
				case ContainerState.Changing:
					ActionFacade.SetActionCookie("containerState", "changing");
					break;
				case ContainerState.Closed:
					ActionFacade.SetActionCookie("containerState", "closed");
					break;
				default:
					ActionFacade.SetActionCookie("containerState", "default");
					break;
			}
		}

		public ContainerState GetContainerState() {
			switch (ActionFacade.GetActionCookie("containerState", "")) {
				case "open":
					return ContainerState.Open;
				case "changing":
					return ContainerState.Changing;
				case "closed":
					return ContainerState.Closed;
				default:
					return ContainerState.Default;
			}
		}

		/// <summary>
		/// Starts with the first site as the fallback, so it returns a site even when every site
		/// disallows manual docking; an empty site list makes First throw. Adding the
		/// bottom-centre-minus-loc offset to a site's Location gives the vector from loc to that
		/// site, and candidates are ranked by squared length.
		/// </summary>
		public DockSite GetNearestSite(Vector3D loc) {
			DockSite best = GetSites().First();
			double best_distance = double.MaxValue;
			Vector3F adjustment = (GetBottomCenter() - loc).ToVector3F();
			foreach (DockSite site in GetSites()) {
				if (site.Config.DisallowManualDocking) {
					continue;
				}
				Vector3F loc_dif = site.Location + adjustment;
				float dis = (loc_dif).LengthSquared();
				if (dis < best_distance) {
					best_distance = dis;
					best = site;
				}
			}
			return best;
		}

		/// <summary>
		/// Returns null when no site can take the stack within the limits. The radius is compared
		/// squared: with checkRadiusSquared 4 and a compact dock the limit becomes 2, so a site at
		/// squared distance 3 is rejected. The vertical limit is compared against the unsquared Y
		/// of the offset.
		/// </summary>
		public DockSite GetNearestValidSite(Vector3D loc, ItemStack stack, double checkRadiusSquared, double verticalLimit) {
			DockSite result = null;
			double best_distance = HasCompact ? checkRadiusSquared / 2.0 : checkRadiusSquared;
			Vector3F adjustment = (GetBottomCenter() - loc).ToVector3F();
			foreach (DockSite site in GetSites()) {
				if (site.CanDock(stack) <= 0) {
					continue;
				}
				Vector3F loc_dif = site.Location + adjustment;
				if (Math.Abs(loc_dif.Y) > verticalLimit) {
					continue;
				}
				float dis = loc_dif.LengthSquared();
				if (dis < best_distance) {
					best_distance = dis;
					result = site;
				}
			}
			return result;
		}

		public TileConfiguration GetTileConfig() {
			return _configuration;
		}

		/// <summary>
		/// Any one site that accepts a positive count is enough.
		/// </summary>
		public bool CanDock(ItemStack stack) {
			return _dockSites.Exists(x => x.CanDock(stack) > 0);
		}

		public float GetRotationInRadians() {
			return _configuration.GetRotationInRadians(Variant);
		}

		public uint GetRotation() {
			return _configuration.Rotation(Variant);
		}

		public Vector3F TileOffset() {
			return _configuration.PositionAdjustment(Location, 0);
		}

		/// <summary>
		/// Throws on an unknown name. Callers that can tolerate a missing site use TryGetSite
		/// instead.
		/// </summary>
		public DockSite GetSite(string siteName) {
			DockSite site;
			if (!TryGetSite(siteName, out site)) {
				throw new Exception("Unknown docksite " + siteName);
			}
			return site;
		}

		/// <summary>
		/// Linear search by SiteName that returns the first match.
		/// </summary>
		public bool TryGetSite(string siteName, out DockSite site) {
			foreach (DockSite x in _dockSites) {
				if (x.Config.SiteName == siteName) {
					site = x;
					return true;
				}
			}
			site = null;
			return false;
		}

		/// <summary>
		/// Hides the base method with new, so only callers typed as this class reach it. The verb
		/// is chosen in order: undock, then a trigger or redock, then stop or restart of an
		/// automated reaction, and finally player docking or an interaction trigger.
		/// </summary>
		public new bool CanInteract(Entity user, out string interactVerb) {
			PlayerEntityLogic logic = user.PlayerEntityLogic;
			DockSite dockSite;
			DockSite craftDockSite;
			DockSite playerDockSite;
			DockSite interactionSite;

			logic.GetRelevantSites(this, out dockSite, out craftDockSite, out playerDockSite, out interactionSite);

			if (dockSite != null && dockSite.CanUndock()) {
				interactVerb = UndockVerb();
				return true;
			} else {
				ReactionDefinition activeReaction;
				string action;
				// Redock is offered only when no reaction is running, the player has a redock
				// history for this tile's code, and every craft dock is empty.
				if (!ActiveReaction.HasValue && logic.TryGetRedockHistory(_configuration.Code, out activeReaction) && !HasCraftDockedItems()) {
					// A site-level or tile-level interaction trigger takes precedence over redock
					// and shows the configured verb.
					if ((interactionSite != null && !interactionSite.Config.InteractionTrigger.IsNullOrEmpty()) || !_configuration.InteractActionTrigger.IsNullOrEmpty()) {
						interactVerb = _configuration.InteractVerb;
						return true;
					}

					// Each reagent is spawned fresh and checked in the inventory at its recipe
					// quantity. The first missing one cancels the redock verb.
					if (activeReaction.Reagents != null) {
						bool all_reagents_found = true;
						foreach (ReactionItemEntry reagentEntry in activeReaction.Reagents) {
							Item reagent = GameContext.ItemDatabase.SpawnItem(reagentEntry.ItemBlob, null);
							ItemStack reagentStack = new ItemStack(reagent, reagentEntry.Quantity);
							if (!logic.Inventory().HasItem(reagentStack)) {
								all_reagents_found = false;
								break;
							}
						}
						if (all_reagents_found) {
							interactVerb = Constants.ControlHintVerbRedock;
							return true;
						}
					}
				}

				// Looks the reaction up by _reaction. For an automated reaction, a running timer
				// offers Stop, and a pending restart offers a manual restart.
				if (AutomatedReaction.HasValue || ActiveReaction.HasValue) {
					ReactionDefinition reaction = GameContext.ReactionDatabase.GetReactionDefinition(_reaction);
					if (reaction.Automated) {
						if (ActiveReaction.HasValue) {
							interactVerb = Constants.ControlHintVerbStop;
						} else {
							interactVerb = Constants.ControlHintVerbManualRestart;
						}
						return true;
					}
				}

				// Default verb. It is replaced by the configured InteractVerb below when a player
				// site can accept the player.
				interactVerb = AltInteractVerb();
				// With no player site able to dock the player, the tile is interactable only
				// through an interaction site that carries a trigger.
				if (playerDockSite == null || !playerDockSite.CanDockPlayer(out action)) {
					if (interactionSite == null) {
						return false;
					}
					return !interactionSite.Config.InteractionTrigger.IsNullOrEmpty() || !_configuration.InteractActionTrigger.IsNullOrEmpty();
				}

				if (_configuration != null && !string.IsNullOrEmpty(_configuration.InteractVerb)) {
					interactVerb = _configuration.InteractVerb;
				}
				return true;
			}
		}

		public virtual string UndockVerb() {
			return Constants.ControlHintVerbUnDock;
		}

		public virtual string DockVerb() {
			return Constants.ControlHintVerbDock;
		}

		/// <summary>
		/// Suppresses the verb when the configuration or the dock definition is missing, so a dock
		/// without a definition shows nothing.
		/// </summary>
		public override bool SuppressInteractVerb(Entity interacter) {
			if (_configuration == null) {
				return true;
			}
			if (_configuration.DockDefinition == null) {
				return true;
			}
			return _configuration.DockDefinition.SuppressInteractVerb;
		}

		public override string AltInteractVerb() {
			if (!string.IsNullOrEmpty(_configuration.InteractVerb)) {
				return _configuration.InteractVerb;
			}
			return base.AltInteractVerb();
		}

		/// <summary>
		/// The main verb comes from the held item, which is asked with this tile's location and
		/// configuration. An empty hand gives no verb.
		/// </summary>
		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, ItemStack activeItem, out string verb) {
			if (!activeItem.IsNull()) {
				return activeItem.Item.TryResolveMainInteractVerb(entity, facade, Location, _configuration, out verb);
			}
			verb = null;
			return false;
		}

		/// <summary>
		/// Reacts only to down clicks. The alt branch returns when it finishes, so when both
		/// buttons are pressed the main click is ignored.
		/// </summary>
		public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			if (Done) {
				return;
			}

			if (!alt.DownClick && !main.DownClick) {
				return;
			}

			PlayerEntityLogic logic = user.PlayerEntityLogic;
			ItemStack stack = user.Inventory.ActiveItem();
			// Marks the entity dirty on every accepted click, whatever the click ends up doing.
			_needsStore = true;

			DockSite dockSite;
			DockSite craftDockSite;
			DockSite playerDockSite;
			DockSite interactionSite;

			logic.GetRelevantSites(this, out dockSite, out craftDockSite, out playerDockSite, out interactionSite);

			if (alt.DownClick) {
				if (dockSite != null && dockSite.CanUndock()) {
					user.Logic.ActionFacade.NextAction(UndockEntityAction.KindCode());
				} else {
					// Stopping an automated reaction by hand clears _reaction and the timer
					// without spawning results. Once _reaction is empty, the automated restart
					// check in Update no longer fires.
					if (ActiveReaction.HasValue) {
						ReactionDefinition reaction = GameContext.ReactionDatabase.GetReactionDefinition(_reaction);
						if (reaction.Automated) {
							_reaction = "";
							ActiveReaction = null;
							CraftRepetitionCounter++;
							if (!reaction.Effect.IsNullOrEmpty()) {
								if (!_configuration.DockDefinition.CraftEffectSite.IsNullOrEmpty()) {
									DockSite site = GetSite(_configuration.DockDefinition.CraftEffectSite);
									site.EffectQueue.Stop(reaction.Effect);
								}
							}
						}
					} else {
						string action;
						if (playerDockSite != null && playerDockSite.CanDockPlayer(out action)) {
							// Queues the dock action only when the player is not already busy with
							// a docked action, or is busy with this same action.
							if (!logic.DoingDockedAction() || action == logic.GetActionCode()) {
								user.Logic.ActionFacade.NextAction(action);
							}
						} else if (interactionSite != null && !interactionSite.IsBusy()) {
							// With a reaction selected, the dock's own craft action is used when
							// configured, and the default craft action otherwise.
							if (logic.SelectedReaction != null) {
								logic.ActionFacade.NextAction(!_configuration.DockDefinition.CraftAction.IsNullOrEmpty() ? _configuration.DockDefinition.CraftAction : DefaultCraftEntityAction.KindCode());
							} else if (!interactionSite.Config.InteractionTrigger.IsNullOrEmpty() || !_configuration.InteractActionTrigger.IsNullOrEmpty()) {
								// Falls back to the default trigger action when
								// TryPerformInteractionTrigger finds no trigger to run.
								if (!TryPerformInteractionTrigger(user, facade)) {
									user.Logic.ActionFacade.NextAction(DefaultInteractionTriggerAction.KindCode());
								}
							} else if (_configuration.DockDefinition.IsCraftDock && HasCraftDockedItems()) {
								Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.crafting.NotACraft", user.Step, NotificationParams.EmptyParams, false);
								logic.ShowNotification(notification);
							} else {
								ReactionDefinition activeReaction;
								// Redock refills the empty craft docks from the inventory, using
								// the last reaction recorded for this tile code.
								if (logic.TryGetRedockHistory(_configuration.Code, out activeReaction)) {
									if (!HasCraftDockedItems()) {
										bool all_reagents_found = true;
										// Collects reagent stacks until the first one the
										// inventory lacks. Nothing is docked unless every reagent
										// was found.
										Lyst<ItemStack> foundReagents = new Lyst<ItemStack>();
										foreach (ReactionItemEntry reagentEntry in activeReaction.Reagents) {
											Item reagent = GameContext.ItemDatabase.SpawnItem(reagentEntry.ItemBlob, null);
											ItemStack reagentStack = new ItemStack(reagent, reagentEntry.Quantity);
											if (!logic.Inventory().HasItem(reagentStack)) {
												all_reagents_found = false;
												Notification stookNotification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.crafting.NotEnough", user.Step, NotificationParams.EmptyParams, false);
												logic.ShowNotification(stookNotification);
												break;
											}
											foundReagents.Add(reagentStack);
										}
										if (all_reagents_found) {
											int reagentIndex = 0;
											foreach (ItemStack foundReagent in foundReagents) {
												// Reagents go to craft docks in recipe order, one
												// per dock. Only the count its dock took leaves the
												// inventory; with more reagents than craft docks
												// the index runs past the list.
												DockSite craftDock = _craftDocks[reagentIndex++];
												// The count is read before TryDock so that exactly
												// what the dock reported it would take is removed
												// from the inventory.
												int dockCount = craftDock.CanDock(foundReagent);
												if (craftDock.TryDock(user, facade, foundReagent, logic.TilePlacementRotation())) {
													logic.Inventory().RemoveItem(new ItemStack(foundReagent.Item, dockCount));
												}
											}
										}
									}
								}
							}
						}
					}
				}
				return;
			}
			// A main click with an item-craft reaction selected starts crafting. Otherwise the
			// held item may ask to dock itself.
			if (main.DownClick) {
				if (logic.SelectedReaction != null && logic.SelectedReaction.IsItemCraft) {
					logic.ActionFacade.NextAction(!_configuration.DockDefinition.CraftAction.IsNullOrEmpty() ? _configuration.DockDefinition.CraftAction : DefaultCraftEntityAction.KindCode());
				} else {
					if (!stack.IsNull()) {
						stack.Item.TryRequestPlayerDockItemAction(user, facade);
					}
				}
				return;
			}
		}

		/// <summary>
		/// Uses the nearest site the player resolves. A site trigger wins over the tile-level
		/// trigger, and asPlayer sends the action to the player's facade instead of the dock's.
		/// asPlayer comes from the site even when the tile-level trigger runs, and with no site the
		/// dock runs it.
		/// </summary>
		public bool TryPerformInteractionTrigger(Entity user, EntityUniverseFacade facade) {
			PlayerEntityLogic logic = user.PlayerEntityLogic;
			DockSite interactionSite;
			if (!logic.TryGetNearestSite(facade, out interactionSite)) {
				interactionSite = null;
			}
			bool asPlayer = interactionSite != null && interactionSite.Config.InteractionAsPlayer;

			if (interactionSite != null && !interactionSite.Config.InteractionTrigger.IsNullOrEmpty()) {
				if (asPlayer) {
					logic.ActionFacade.NextAction(interactionSite.Config.InteractionTrigger);
				} else {
					ActionFacade.NextAction(interactionSite.Config.InteractionTrigger);
				}
				return true;
			}
			if (!_configuration.InteractActionTrigger.IsNullOrEmpty()) {
				if (asPlayer) {
					logic.ActionFacade.NextAction(_configuration.InteractActionTrigger);
				} else {
					ActionFacade.NextAction(_configuration.InteractActionTrigger);
				}
				return true;
			}
			return false;
		}

		public override bool CanChangeActiveItem() {
			return true;
		}

		/// <summary>
		/// Lingering means Done is set and the entity is waiting for removal. KeepAlive clears Done
		/// to cancel the removal.
		/// </summary>
		public override bool IsLingering() {
			return Done;
		}

		public override void KeepAlive() {
			Done = false;
		}

		public override void BeingLookedAt(Entity entity) {
			_lookedAt = true;
		}

		public override bool IsBeingLookedAt() {
			return _lookedAt;
		}

		/// <summary>
		/// deltaStep is the number of steps since the previous PreUpdate, or since the stored
		/// lastStep on the first tick after a reload.
		/// </summary>
		public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe) {
			long deltaStep = timestep - _lastStep;
			// Replays automated cycles that ran while the dock was unloaded. A cycle is
			// AutomationDelay plus CraftDuration seconds, converted to steps. For example, with a
			// delay of 5 and a duration of 10 and 40 seconds away, ratio is about 2.67, and the
			// loop runs for i equal to 0, 1 and 2, stopping earlier once the reagents run out. A
			// null duration makes the total null and the ratio 0.
			if (_reactionRestored) {
				_reactionRestored = false;
				ReactionDefinition reaction = GameContext.ReactionDatabase.GetReactionDefinition(_reaction);
				float? timeOffset = reaction.AutomationDelay + reaction.CraftDuration;

				float? total = timeOffset * Constants.TimestepsPerSecond;
				float ratio = total > 0 ? deltaStep / total.Value : 0;
				if (ratio > 0) {
					Entity ent;
					// The triggering entity may not be loaded. SpawnResult only records
					// achievements and notifications when it receives a non-null triggerer.
					universe.TryGetEntity(_restoredEnt, out ent);
					_needsStore = true;
					_lastCraft = universe.Step;
					for (int i = 0; i < ratio; i++) {
						if (!CheckValidReaction(Item.NullItem, reaction)) {
							break;
						}
						PopulateReagentList(reaction);
						UndockReagents(reaction);
						SpawnResult(ent, reaction, universe);
					}
				}
				// After the replay, the next automated run is scheduled only if the docked items
				// still make the reaction valid. Otherwise the reaction is dropped.
				if (CheckValidReaction(Item.NullItem, reaction)) {
					AutomatedReaction = new KeyValuePair<EntityId, float>(_restoredEnt, reaction.AutomationDelay * Constants.TimestepsPerSecond);
				} else {
					_reaction = "";
				}
				// Any timed reaction that was running is ended the same way Update ends one: the
				// counter goes up and the craft effect is stopped.
				ActiveReaction = null;
				CraftRepetitionCounter++;
				if (!reaction.Effect.IsNullOrEmpty()) {
					if (!_configuration.DockDefinition.CraftEffectSite.IsNullOrEmpty()) {
						DockSite site = GetSite(_configuration.DockDefinition.CraftEffectSite);
						site.EffectQueue.Stop(reaction.Effect);
					}
				}
				_restoredEnt = EntityId.NullEntityId;
			}

			// _lastStep is advanced even while the game is paused, so paused time is never counted
			// as elapsed time later.
			_lastStep = timestep;

			if (!universe.IsGamePaused()) {
				if (ActiveReaction != null) {
					// The timers count down by the actual elapsed steps, so a long frame can take
					// a timer well below zero.
					ActiveReaction = new KeyValuePair<EntityId, long>(ActiveReaction.Value.Key, ActiveReaction.Value.Value - deltaStep);
				}

				if (AutomatedReaction != null) {
					AutomatedReaction = new KeyValuePair<EntityId, float>(AutomatedReaction.Value.Key, AutomatedReaction.Value.Value - deltaStep);
				}

				foreach (DockSite dockSite in _dockSites) {
					dockSite.PreUpdate(timestep);
				}
				// Keeps the previous look flag for PostUpdate to compare, then clears it so that
				// only a look during this tick keeps it set.
				_prevLookedAt = _lookedAt;
				_lookedAt = false;
			}
		}

		/// <summary>
		/// The none code maps to the idle oven action, so an action object is always returned.
		/// </summary>
		private IEntityAction FetchEntityAction() {
			string action = _action;
			if (action == NoNextEntityAction.KindCode()) {
				action = OvenIdleAction.KindCode();
			}
			return GameContext.EntityActionDatabase.Get(action);
		}

		public override void Update(Timestep timestep, EntityUniverseFacade universe) {
			// Starting an action may itself queue another through NextAction, which sets
			// _freshAction again. The loop repeats until a start queues nothing new.
			while (_freshAction) {
				_freshAction = false;
				_needsStore = true;
				FetchEntityAction().Start(Entity, universe);
			}
			// Without a dock definition only actions are started. PostUpdate marks such an entity
			// done.
			if (_configuration.DockDefinition == null) {
				return;
			}

			FetchEntityAction().Update(Entity, universe);

			// When the automated countdown expires, the reaction restarts only if it is still
			// valid. TriggerReactions clears AutomatedReaction; when the reaction is invalid, the
			// expired countdown stays and is checked again every tick.
			if (AutomatedReaction.HasValue && !_reaction.IsNullOrEmpty() && AutomatedReaction.Value.Value <= 0) {
				Entity ent;
				universe.TryGetEntity(AutomatedReaction.Value.Key, out ent);
				ReactionDefinition reaction = GameContext.ReactionDatabase.GetReactionDefinition(_reaction);
				if (CheckValidReaction(Item.NullItem, reaction)) {
					TriggerReactions(ent, null, true, reaction);
				}
			}

			// Completes a timed reaction. Reagents leave the docks now unless the dock definition
			// removed them when the reaction started.
			if (ActiveReaction != null && ActiveReaction.Value.Value <= 0) {
				_needsStore = true;
				_lastCraft = universe.Step;
				ReactionDefinition reaction = GameContext.ReactionDatabase.GetReactionDefinition(_reaction);
				if (!_configuration.DockDefinition.RemoveReagentsOnCraftStart) {
					PopulateReagentList(reaction);
					UndockReagents(reaction);
				}

				Entity ent;
				universe.TryGetEntity(ActiveReaction.Value.Key, out ent);
				SpawnResult(ent, reaction, universe);
				if (!reaction.TriggerDockActionOnCompletion.IsNullOrEmpty()) {
					ActionFacade.NextAction(reaction.TriggerDockActionOnCompletion);
				}
				if (!reaction.EffectTrigger.IsNullOrEmpty()) {
					DockSite site = GetSite(_configuration.DockDefinition.CraftResultSite);
					site.EffectQueue.Trigger(new EffectTrigger(reaction.EffectTrigger));
				}
				// An automated reaction schedules its next run only if some valid craft exists on
				// the dock. Any other reaction clears _reaction.
				if (reaction.Automated) {
					Lyst<ReactionDefinition> scratch = new Lyst<ReactionDefinition>();
					Lyst<ReactionDefinition> results = new Lyst<ReactionDefinition>();
					if (CheckValidCraft(Item.NullItem, Item.NullItem, scratch, results)) {
						AutomatedReaction = new KeyValuePair<EntityId, float>(ActiveReaction.Value.Key, reaction.AutomationDelay * Constants.TimestepsPerSecond);
					}
				} else {
					_reaction = "";
				}

				ActiveReaction = null;
				CraftRepetitionCounter++;
				if (!reaction.Effect.IsNullOrEmpty()) {
					if (!_configuration.DockDefinition.CraftEffectSite.IsNullOrEmpty()) {
						DockSite site = GetSite(_configuration.DockDefinition.CraftEffectSite);
						site.EffectQueue.Stop(reaction.Effect);
					}
				}
			}

			// Sites update after the reaction has spawned its results, so they see this tick's new
			// items.
			foreach (DockSite dockSite in _dockSites) {
				dockSite.Update(timestep, universe);
			}
		}

		/// <summary>
		/// Decides the entity's life cycle each tick: revive, refresh geometry, mark done, and
		/// remove after the linger period.
		/// </summary>
		public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
			// Something looking at a done dock with a set linger brings it back to life.
			if (Done && _lookedAt && !_linger.IsNull()) {
				Done = false;
			}

			Tile currentTile;
			// Refreshes BottomCentre from the tile's current offset. A tile that changed, changed
			// variant or has no dock definition ends this entity and sets the linger to a fresh
			// Timestep rather than the current step.
			if (universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out currentTile)) {
				Vector3F adjustment;

				if (universe.TileOffset(currentTile, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out adjustment, 0)) {
					BottomCentre = _configuration.TileCenterBottom(Location, Variant) + adjustment.ToVector3D();
				}

				if (currentTile.Configuration != _configuration || currentTile.Variant() != Variant || _configuration.DockDefinition == null) {
					Done = true;
					_linger = new Timestep();
				}
			}

			// An unwatched dock that has no custom rendering, no crafting keyword, no docked items
			// and no docked player has nothing worth keeping, so it starts lingering from this
			// step.
			if (!(Done || _lookedAt)) {
				bool hasImportantState =
					_configuration.UseCustomRendering ||
					(
						_configuration.DockDefinition != null && !_configuration.DockDefinition.CraftingKeyword.IsNullOrEmpty()
					);

				foreach (DockSite site in _dockSites) {
					hasImportantState |= !site.IsEmpty() || !site.DockedPlayer.IsNull();
				}

				if (!hasImportantState) {
					Done = true;
					_linger = timestep;
				}
			}

			// Removes the entity once the linger period has fully elapsed since _linger.
			if (Done && !(timestep - _linger < Constants.TileStateCleanupLinger)) {
				universe.RemoveEntity(Entity.Id);
			}
			// A change in whether the dock is looked at is stored, so the lookedAt flag in the
			// blob stays current.
			if (_prevLookedAt != _lookedAt) {
				_needsStore = true;
			}
		}

		/// <summary>
		/// Hook for subclasses. Store calls it after base.Store, and only on ticks where it
		/// actually writes.
		/// </summary>
		protected virtual void InnerStore() {

		}

		protected override void ActiveEmoteChanged() {
			_needsStore = true;
		}

		/// <summary>
		/// A site that needs storage forces a write. Only those sites are rewritten, each under its
		/// index key, and the sites blob is version 1, where the site data sits directly under the
		/// index.
		/// </summary>
		public override void Store() {
			for (int i = 0; i < _dockSites.Count; i++) {
				if (_dockSites[i].NeedsStorage()) {
					_needsStore = true;
				}
			}
			if (_needsStore) {
				_needsStore = false;
				_revision++;
				_blob.SetLong("revision", _revision);
				base.Store();
				InnerStore();

				_blob.SetBool("done", Done);
				_blob.SetString("tile", _configuration.Code);
				_blob.FetchBlob("location").SetVector3I(Location);
				_blob.SetString("action", _action);
				_blob.SetBool("fresh", _freshAction);
				_blob.SetBool("renderBillboards", RenderBillboards);
				_blob.SetLong("variant", Variant);
				_blob.SetTimestep("linger", _linger);
				_blob.SetBool("hasCompact", HasCompact);
				_blob.SetBool("lookedAt", _lookedAt);
				_blob.SetLong("craftRepetitionCounter", CraftRepetitionCounter);

				if (BottomCentre.HasValue) {
					_blob.FetchBlob("center").SetVector3D(BottomCentre.Value);
				} else {
					_blob.Delete("center");
				}

				Blob sitesBlob = _blob.FetchBlob("dockSites");
				_blob.SetLong("version", 1);
				for (int i = 0; i < _dockSites.Count; ++i) {
					if (_dockSites[i].NeedsStorage()) {
						_dockSites[i].Store(sitesBlob.FetchBlob(IntegerStrings.ToString(i)));
					}
				}

				// The activeReaction entry is removed when no reaction is running, so Restore
				// clears the timer on the other side.
				if (!ActiveReaction.HasValue) {
					_blob.Delete("activeReaction");
				} else {
					Blob activeReactionBlob = _blob.FetchBlob("activeReaction");
					activeReactionBlob.SetLong("id", ActiveReaction.Value.Key.Id);
					activeReactionBlob.SetLong("step", ActiveReaction.Value.Value);
				}
				// Writes the reaction when one is set, or when an older value exists, so that an
				// emptied reaction overwrites the old one with an empty string.
				if (_reaction.Length > 0 || _blob.Contains("reaction")) {
					_blob.SetString("reaction", _reaction);
				}
			}
		}

		/// <summary>
		/// A missing revision reads as -1. The whole reload is skipped when the revision matches
		/// the local one.
		/// </summary>
		public override void Restore() {
			int rev = (int)_blob.GetLong("revision", -1);
			if (rev != _revision) {
				_revision = rev;

				base.Restore();

				Done = _blob.GetBool("done");
				_configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));

				_action = _blob.GetString("action");
				_freshAction = _blob.GetBool("fresh");

				Location = _blob.GetBlob("location").GetVector3I();
				Variant = (uint)_blob.GetLong("variant");
				_linger = _blob.GetTimestep("linger");
				RenderBillboards = _blob.GetBool("renderBillboards", true);
				_lookedAt = _blob.GetBool("lookedAt", false);
				HasCompact = _blob.GetBool("hasCompact");
				CraftRepetitionCounter = _blob.GetLong("craftRepetitionCounter", 0);

				if (_blob.Contains("center")) {
					BottomCentre = _blob.GetBlob("center").GetVector3D();
				} else {
					BottomCentre = null;
				}

				// The name tag offset is rotated about Y by the tile's rotation, the same way
				// Construct does it.
				if (_configuration.DockDefinition != null && !_configuration.DockDefinition.NameTagOffset.IsZero()) {
					NameTagLocation = _configuration.DockDefinition.NameTagOffset.ToVector3F();
					float yaRotation = GetRotationInRadians();
					Matrix4F transform = Matrix4F.CreateRotationY(yaRotation);
					NameTagLocation = Vector3F.Transform(NameTagLocation, ref transform);
				} else {
					NameTagLocation = Vector3F.Zero;
				}

				// Creates the sites from the configuration when this entity has none yet, so the
				// index-keyed site blobs below have targets.
				if (_configuration.DockDefinition != null && _dockSites.Count == 0) {
					foreach (KeyValuePair<string, DockSiteConfiguration> entry in _configuration.DockDefinition.Sites) {
						AddSite(entry.Value);
					}
				}

				// Version 0 nests each site's data under "site" and version 1 keeps it directly
				// under the index. Any other version throws.
				long version = _blob.GetLong("version", 0);
				if (version == 0) {
					Blob blob = _blob.FetchBlob("dockSites");
					for (int i = 0; i < _dockSites.Count; ++i) {
						Blob data = blob.GetBlob(IntegerStrings.ToString(i));
						_dockSites[i].Restore(data.GetBlob("site"));
						if (_dockSites[i].Config.Compact) {
							HasCompact = true;
						}
					}
				} else if (version == 1) {
					Blob blob = _blob.FetchBlob("dockSites");
					for (int i = 0; i < _dockSites.Count; ++i) {
						Blob data = blob.GetBlob(IntegerStrings.ToString(i));
						_dockSites[i].Restore(data);
						if (_dockSites[i].Config.Compact) {
							HasCompact = true;
						}
					}
				} else {
					throw new Exception("Unsupported dock entity version:" + version);
				}

				// Restores the running timer with its triggering entity id and remaining steps, or
				// clears it when no entry is present.
				if (_blob.Contains("activeReaction")) {
					ActiveReaction = new KeyValuePair<EntityId, long>(
						(EntityId)_blob.GetBlob("activeReaction").GetLong("id"),
						_blob.GetBlob("activeReaction").GetLong("step")
					);
				} else {
					ActiveReaction = null;
				}
				_reaction = _blob.GetString("reaction", "");
			}
		}

		/// <summary>
		/// The DockSiteId index is the site's position in _dockSites, and GetDockSite relies on
		/// that to find it again.
		/// </summary>
		protected virtual void AddSite(DockSiteConfiguration config) {
			DockSite site = new DockSite(Entity, new DockSiteId(Entity.Id, _dockSites.Count), config);
			_dockSites.Add(site);
			if (config.IsCraftSite) {
				_craftDocks.Add(site);
			}
		}

		/// <summary>
		/// A tile without a dock definition is logged and its tile removed, then the method returns
		/// early with no sites and no physics set up.
		/// </summary>
		public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
			_configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
			Location = arguments.FetchBlob("location").GetVector3I();
			Variant = (uint)arguments.GetLong("variant");

			if (_configuration.DockDefinition == null) {
				Logger.WriteLine("Entity: " + Entity.Id + " dock defintion is missing: " + _configuration.Code);
				entityUniverseFacade.RemoveTile(null, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
				return;
			}

			foreach (KeyValuePair<string, DockSiteConfiguration> entry in _configuration.DockDefinition.Sites) {
				AddSite(entry.Value);
			}

			// The spawn action runs only for a freshly placed dock, not for one restored from
			// persistence.
			if (!_configuration.SpawnAction.IsNullOrEmpty() && !Restored) {
				ActionFacade.NextAction(_configuration.SpawnAction);
			}

			if (!_configuration.DockDefinition.NameTagOffset.IsZero()) {
				NameTagLocation = _configuration.DockDefinition.NameTagOffset.ToVector3F();
				float yaRotation = GetRotationInRadians();
				Matrix4F transform = Matrix4F.CreateRotationY(yaRotation);
				NameTagLocation = Vector3F.Transform(NameTagLocation, ref transform);
			} else {
				NameTagLocation = Vector3F.Zero;
			}

			Blob spawnDockItemsBlob;
			// One-shot item seeding stored per location. allSites targets every site that allows
			// stacks, and otherwise a named site is used and unknown names are skipped. Each spawn
			// docks either one item blob or a treasure pool, and the entry is removed afterwards
			// so it never seeds twice.
			if (ServerContext.TileBlobDatabase.TryGet("spawnDockItems", Location, out spawnDockItemsBlob)) {
				foreach (BlobEntry entry in spawnDockItemsBlob.FetchList("spawns")) {
					Blob spawn = entry.Blob();
					List<DockSite> targetSites = new List<DockSite>();

					if (spawn.GetBool("allSites", false)) {
						foreach (DockSite dockSite in _dockSites) {
							if (dockSite.Config.AllowStacks) {
								targetSites.Add(dockSite);
							}
						}
					} else {
						DockSite found;
						if (!TryGetSite(spawn.GetString("site"), out found)) {
							continue;
						}
						targetSites.Add(found);
					}

					foreach (DockSite site in targetSites) {
						Blob itemBlob;
						if (spawn.TryGetBlob("itemBlob", out itemBlob)) {
							ItemStack itemToAdd = GameContext.ItemDatabase.SpawnItemStack(itemBlob, null);
							if (site.CanDock(itemToAdd) > 0) {
								site.AddToDock(Entity, itemToAdd);
							}
						} else {
							string targetPool = spawn.GetString("itemPool", "");
							if (string.IsNullOrEmpty(targetPool)) {
								continue;
							}
							List<ItemStack> items = GameContext.TreasureDatabase.Spawn(targetPool);
							foreach (ItemStack stack in items) {
								if (site.CanDock(stack) > 0) {
									site.AddToDock(Entity, stack);
								}
							}
						}
					}
				}
				ServerContext.TileBlobDatabase.Remove("spawnDockItems", Location);
			}

			// The entity sits at the tile centre without physics. The revision starts at 1 with
			// the dirty flag set, so the first Store writes the whole blob.
			Entity.Physics.Construct(Location.ToTileCenterVector3D(), arguments.FetchBlob("velocity").GetVector3D());
			Entity.Physics.MakePhysicsless();
			_revision = 1;
			_needsStore = true;
		}

		public override bool IsPersistent() {
			return true;
		}

		/// <summary>
		/// constructData mirrors Construct's arguments, so RestoreFromPersistedData can rebuild the
		/// entity by calling Entity.Construct.
		/// </summary>
		public override void StorePersistenceData(Blob blob) {
			base.StorePersistenceData(blob);

			Blob constructData = blob.FetchBlob("constructData");
			constructData.SetString("tile", _configuration.Code);
			constructData.SetLong("variant", Variant);
			constructData.FetchBlob("location").SetVector3I(Location);
			constructData.FetchBlob("velocity").SetVector3D(Entity.Physics.Velocity);

			blob.SetTimestep("lastCraft", _lastCraft);
			blob.SetTimestep("lastStep", _lastStep);

			// Only automated reactions are written for reload replay. reactionEnt is taken from
			// the running timer when there is one, and from the pending restart otherwise.
			// Non-automated reactions delete both keys.
			if (!_reaction.IsNullOrEmpty()) {
				ReactionDefinition reaction = GameContext.ReactionDatabase.GetReactionDefinition(_reaction);
				if (reaction.Automated) {
					blob.SetString("reaction", _reaction);
					if (ActiveReaction.HasValue) {
						blob.SetLong("reactionEnt", ActiveReaction.Value.Key.Id);
					} else if (AutomatedReaction.HasValue) {
						blob.SetLong("reactionEnt", AutomatedReaction.Value.Key.Id);
					}
				} else {
					blob.Delete("reaction");
					blob.Delete("reactionEnt");
				}
			} else {
				blob.Delete("reaction");
				blob.Delete("reactionEnt");
			}

			blob.SetLong("containerState", (int)GetContainerState());

			blob.SetBool("done", Done);
			blob.SetString("action", _action);
			blob.SetTimestep("linger", _linger);

			if (BottomCentre.HasValue) {
				blob.FetchBlob("center").SetVector3D(BottomCentre.Value);
			} else {
				blob.Delete("center");
			}

			Blob sitesBlob = blob.FetchBlob("dockSites");
			// The site count lets DropItemsInStorageBlob walk the sites by index if restoring
			// fails.
			blob.SetLong("dockSiteCount", _dockSites.Count);
			for (int i = 0; i < _dockSites.Count; ++i) {
				// The persisted layout nests each site under "site", unlike the version 1 layout
				// that Store uses.
				_dockSites[i].StorePersistenceData(sitesBlob.FetchBlob(IntegerStrings.ToString(i)).FetchBlob("site"));
			}
		}

		/// <summary>
		/// Restored is set before Entity.Construct so the spawn action is skipped. The stored
		/// action is re-queued through NextAction so that Update starts it again. Missing site
		/// entries are skipped, and docked players are undocked. The method ends by forcing a full
		/// Store.
		/// </summary>
		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
			base.RestoreFromPersistedData(data, facade);

			Restored = true;

			try {
				Entity.Construct(data.GetBlob("constructData"), facade);

				Done = data.GetBool("done");

				SetContainerState((ContainerState)(int)data.GetLong("containerState", (long)ContainerState.Default));

				ActionFacade.NextAction(data.GetString("action"));
				_lastCraft = Timestep.Null;
				if (data.Contains("lastCraft")) {
					_lastCraft = data.GetTimestep("lastCraft");
				}

				_lastStep = Timestep.Null;
				if (data.Contains("lastStep")) {
					_lastStep = data.GetTimestep("lastStep");
				}
				_linger = data.GetTimestep("linger");

				if (data.Contains("reaction")) {
					_reaction = data.GetString("reaction");
					// A missing reactionEnt reads as id 0. _reactionRestored makes the next
					// PreUpdate replay the missed cycles.
					_restoredEnt = new EntityId(data.GetLong("reactionEnt", 0));
					_reactionRestored = true;
				} else {
					_reaction = "";
					_restoredEnt = EntityId.NullEntityId;
				}

				if (data.Contains("center")) {
					BottomCentre = data.GetBlob("center").GetVector3D();
				} else {
					BottomCentre = null;
				}

				Blob sitesBlob = data.FetchBlob("dockSites");
				for (int i = 0; i < _dockSites.Count; ++i) {
					if (!sitesBlob.Contains(IntegerStrings.ToString(i))) {
						continue;
					}

					Blob siteBlob = sitesBlob.GetBlob(IntegerStrings.ToString(i));
					_dockSites[i].RestoreFromPersistedData(siteBlob.GetBlob("site"));
					_dockSites[i].UnDockPlayer(true);

					if (_dockSites[i].Config.Compact) {
						HasCompact = true;
					}
				}
				NeedsStore();
				Store();
			} catch (Exception e) {
				Logger.WriteLine("Failed to restore dock. Attempting to drop items.");
				try {
					Location = data.GetBlob("constructData").GetBlob("location").GetVector3I();
					DropItemsInStorageBlob((int)data.GetLong("dockSiteCount", -1), data.FetchBlob("dockSites"), facade);
				} catch (Exception) {
					Logger.WriteLine("Failed to drop items for dock.");
				}

				throw new AggregateException("Failed to restore dock: " + e);
			}
		}

		/// <summary>
		/// A count of -1 means dockSiteCount was missing, so every entry in the blob is visited
		/// instead.
		/// </summary>
		protected virtual void DropItemsInStorageBlob(int count, Blob blob, EntityUniverseFacade facade) {
			if (count >= 0) {
				for (int i = 0; i < count; i++) {
					DropStoredItem(blob.FetchBlob(IntegerStrings.ToString(i)), facade);
				}
			} else {
				foreach (var entry in blob.KeyValueIteratable) {
					DropStoredItem(entry.Value.Blob(), facade);
				}
			}
		}

		/// <summary>
		/// A dockedItemsLength of 0 means the site is empty, and -1 means a single "dockedItem"
		/// entry. Any other length drops only the first stacked entry. The length is zeroed
		/// afterwards, so a second pass drops nothing.
		/// </summary>
		private void DropStoredItem(Blob blob, EntityUniverseFacade facade) {
			blob = blob.FetchBlob("site");
			long itemsLength = blob.GetLong("dockedItemsLength", 0);
			if (itemsLength == 0) {
				return;
			}

			Blob dockedItem;
			ItemStack itemToDrop;
			if (itemsLength == -1) {
				dockedItem = blob.GetBlob("dockedItem");
			} else {
				Blob dockedItems = blob.FetchBlob("dockedItems");
				Blob first = dockedItems.GetBlob("0");
				dockedItem = first.GetBlob("dockedItems");
			}

			itemToDrop = new ItemStack(GameContext.ItemDatabase.SpawnItemOrReturnPlaceHolder(dockedItem.GetBlob("item"), null), (int)dockedItem.GetLong("dockCount", 0));
			if (!itemToDrop.IsNull()) {
				ItemEntityBuilder.SpawnDroppedItem(facade, itemToDrop, Location.ToTileCenterVector3D(), Vector3D.Zero, default(Vector3D), SpawnDroppedFlags.SpawnJitter);
				GameContext.DebugGraphics.DrawPoint(Location.ToTileCenterVector3D(), new Vector3D(0.2f), Microsoft.Xna.Framework.Color.Azure, 100000000);
			}

			blob.SetLong("dockedItemsLength", 0);
		}

		/// <summary>
		/// The sites are disposed and the pooled reagent lists go back to the allocator. Both steps
		/// happen only on an explicit dispose.
		/// </summary>
		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
			if (disposing) {
				if (_dockSites != null) {
					foreach (DockSite x in _dockSites) {
						if (x != null)
							x.Dispose();
					}
				}
				_dockSites.Clear();

				_reagents.Clear();
				ItemStackListAllocator.Release(ref _reagents);

				_remainingReagents.Clear();
				ItemStackListAllocator.Release(ref _remainingReagents);
			}
		}

		/// <summary>
		/// Each site is bound to the entity's current step.
		/// </summary>
		public override void Bind() {
			foreach (DockSite dockSite in _dockSites) {
				dockSite.Bind(Entity.Step);
			}
		}

		/// <summary>
		/// The entity is marked dirty only when the code changes, but any code other than none sets
		/// _freshAction. Queuing the current action again therefore restarts it on the next Update.
		/// </summary>
		void IEntityActionFacade.NextAction(string action) {
			if (action != _action) {
				_action = action;
				_needsStore = true;
			}
			_freshAction = action != NoNextEntityAction.KindCode();
		}

		/// <summary>
		/// Clears the queued start as well, so Update will not start the idle action again.
		/// </summary>
		void IEntityActionFacade.NoNextAction() {
			if (_action != NoNextEntityAction.KindCode()) {
				_needsStore = true;
			}
			_action = NoNextEntityAction.KindCode();
			_freshAction = false;
		}

		/// <summary>
		/// Cookies live in the "actionCookie" sub-blob of _blob. Setting one does not by itself
		/// mark the entity dirty for Store.
		/// </summary>
		void IEntityActionFacade.SetActionCookie(string key, bool value) {
			_blob.FetchBlob("actionCookie").SetBool(key, value);
		}

		bool IEntityActionFacade.GetActionCookie(string key, bool @default) {
			return _blob.FetchBlob("actionCookie").GetBool(key, @default);
		}

		void IEntityActionFacade.SetActionCookie(string key, double value) {
			_blob.FetchBlob("actionCookie").SetDouble(key, value);
		}

		double IEntityActionFacade.GetActionCookie(string key, double @default) {
			return _blob.FetchBlob("actionCookie").GetDouble(key, @default);
		}

		void IEntityActionFacade.SetActionCookie(string key, long value) {
			_blob.FetchBlob("actionCookie").SetLong(key, value);
		}

		long IEntityActionFacade.GetActionCookie(string key, long @default) {
			return _blob.FetchBlob("actionCookie").GetLong(key, @default);
		}

		/// <summary>
		/// A Vec3I cookie is a nested blob. When it is missing, the method returns false with val
		/// set to Zero.
		/// </summary>
		public bool GetActionCookieVec3I(string key, out Vector3I val) {
			Blob cookies = _blob.FetchBlob("actionCookie");
			val = Vector3I.Zero;
			if (!cookies.Contains(key)) {
				return false;
			}
			val = cookies.GetBlob(key).GetVector3I();
			return true;
		}

		public override bool Interactable() {
			return true;
		}

		/// <summary>
		/// A tile-level interaction trigger gets the interact cursor colour, and every other tile
		/// gets the plain cursor colour.
		/// </summary>
		public override Vector3F InteractCursorColour() {
			if (!string.IsNullOrEmpty(_configuration.InteractActionTrigger)) {
				return Constants.InteractCursorColour;
			}
			return Constants.CursorColor;
		}

		public void DeleteActionCookie(string key) {
			_blob.FetchBlob("actionCookie").Delete(key);
		}

		public void SetActionCookieVec3I(string key, Vector3I value) {
			_blob.FetchBlob("actionCookie").FetchBlob(key).SetVector3I(value);
		}

		void IEntityActionFacade.SetActionCookie(string key, string value) {
			_blob.FetchBlob("actionCookie").SetString(key, value);
		}

		string IEntityActionFacade.GetActionCookie(string key, string @default) {
			return _blob.FetchBlob("actionCookie").GetString(key, @default);

		}

		/// <summary>
		/// Rethrows any lookup failure with the animation code and the tile code attached.
		/// </summary>
		BoneDefinition IEntityAnimationFacade.BoneDefinition() {
			string animation = null;
			try {
				animation = GetTileConfig().Animation;
				return GameContext.AnimationDatabase.GetBoneDefinition(animation);
			} catch (Exception e) {
				throw new Exception("Cannot fetch BoneDefinition with animation code: '" + animation + "' on dockTSE with tile config code " + GetTileConfig().Code, e);
			}
		}

		CharacterDesign IEntityAnimationFacade.CharacterDesign() {
			throw new Exception("No character design for dock tiles.");
		}

		/// <summary>
		/// Prefers the measured offset from PostUpdate and falls back to the configuration's bottom
		/// centre for this location and variant.
		/// </summary>
		public Vector3D GetBottomCenter() {
			if (BottomCentre != null) {
				return BottomCentre.Value;
			}
			return _configuration.TileCenterBottom(Location, Variant);
		}

		public bool BottomCenterValid() {
			return BottomCentre != null;
		}

		public void InvalidateDockedItemConfigs() {
			foreach (DockSite dockSite in _dockSites) {
				dockSite.InvalidateDockedItemConfig();
			}
		}

		/// <summary>
		/// scratch receives the tool reactions when the item is a CraftItem, followed by the dock's
		/// own reactions. Reactions that need tools count only with a matching tool, and reactions
		/// without tools need at least one craft dock. results is appended to, not cleared, so any
		/// entries the caller passed in also count.
		/// </summary>
		public bool CheckValidCraft(Item item, Item lookingAtDockedItem, Lyst<ReactionDefinition> scratch, Lyst<ReactionDefinition> results) {
			if (!_configuration.DockDefinition.IsCraftDock) {
				return false;
			}

			CraftItem toolItem = item as CraftItem;
			if (toolItem != null) {
				GameContext.ReactionDatabase.GetToolReactionDefinitions(toolItem, scratch);
			}
			GameContext.ReactionDatabase.GetDockCraftReactionDefinitions(this, scratch);

			foreach (ReactionDefinition definition in scratch) {
				if (definition.Tools.Count > 0) {
					if (toolItem == null) {
						continue;
					}
					bool foundTool = false;
					foreach (ReactionItemEntry tool in definition.Tools) {
						if (toolItem.MatchesSpecification(tool.ItemBlob)) {
							foundTool = true;
							break;
						}
					}
					if (!foundTool) {
						continue;
					}
				} else if (_craftDocks.Count < 1) {
					continue;
				}

				if (CheckValidReaction(lookingAtDockedItem, definition)) {
					results.Add(definition);
				}
			}

			return results.Count > 0;
		}

		/// <summary>
		/// Filters the same way as CheckValidCraft. With several candidates it picks the lowest
		/// compatibility score and breaks ties by the smaller craftNum.
		/// </summary>
		public bool CheckValidCraftAndReturnBest(Item item, Item lookingAtDockedItem, Lyst<ReactionDefinition> scratch, Lyst<ReactionDefinition> results, out ReactionDefinition selected) {
			selected = null;
			if (!_configuration.DockDefinition.IsCraftDock) {
				return false;
			}

			CraftItem toolItem = item as CraftItem;
			if (toolItem != null) {
				GameContext.ReactionDatabase.GetToolReactionDefinitions(toolItem, scratch);
			}
			GameContext.ReactionDatabase.GetDockCraftReactionDefinitions(this, scratch);

			foreach (ReactionDefinition definition in scratch) {
				if (definition.Tools.Count > 0) {
					if (toolItem == null) {
						continue;
					}
					bool foundTool = false;
					foreach (ReactionItemEntry tool in definition.Tools) {
						if (toolItem.MatchesSpecification(tool.ItemBlob)) {
							foundTool = true;
							break;
						}
					}
					if (!foundTool) {
						continue;
					}
				} else if (_craftDocks.Count < 1) {
					continue;
				}

				if (CheckValidReaction(lookingAtDockedItem, definition)) {
					results.Add(definition);
				}
			}

			if (results.Count <= 0) {
				return false;
			}

			if (results.Count == 1) {
				selected = results[0];
				return true;
			}

			int best_distance = int.MaxValue;
			int best_distance_num = 0;
			foreach (var reaction in results) {
				int craftNum;
				int distance = GetReactionCompatibilityScore(reaction, out craftNum);
				if (distance < best_distance || (distance == best_distance && craftNum < best_distance_num)) {
					selected = reaction;
					best_distance = distance;
					best_distance_num = craftNum;
				}
			}

			return true;
		}

		/// <summary>
		/// Tries multiples 1, 2, 3 and so on of the recipe until one can no longer be covered, and
		/// returns the gap of the last one that could. Each leftover adds to the gap, and each
		/// exact match subtracts 20. For example, a reagent of 2 with 5 docked gives a gap of 3 at
		/// one craft and 1 at two crafts; at three crafts 6 exceeds 5, so it returns 1 with
		/// craftNum 3. _allDockedItems does not depend on the reaction, so any earlier check has
		/// filled it.
		/// </summary>
		private int GetReactionCompatibilityScore(ReactionDefinition reaction, out int craftNum) {
			craftNum = 0;
			Pair<DockedItemEntry, int> dockedItemEntry;
			int biggest_gap = int.MaxValue;
			while (true) {
				craftNum++;
				int gap = 0;
				bool anyReagent = false;
				foreach (ReactionItemEntry reagentSpec in reaction.Reagents) {
					anyReagent = true;
					ContainsItemMatchingSpecification(reagentSpec.ItemBlob, out dockedItemEntry);
					if (dockedItemEntry.B < (reagentSpec.Quantity * craftNum)) {
						return biggest_gap;
					}
					int dif = dockedItemEntry.B - (reagentSpec.Quantity * craftNum);
					if (dif == 0) {
						gap -= 20;
					} else {
						gap += dif;
					}
				}
				// With no reagents, the first pass returns 0 straight away instead of looping.
				if (!anyReagent) {
					return gap;
				}
				biggest_gap = gap;
			}
		}

		/// <summary>
		/// Rebuilds the docked-item map from the craft docks. Requirements must match their
		/// quantity exactly and reagents need at least their quantity. Counts above one need a
		/// result site, each item's required cookie must hold, and an item craft needs a looked-at
		/// item. Empty docks fail, and every docked item must be used by the reaction.
		/// </summary>
		private bool CheckValidReaction(Item lookingAtDockedItem, ReactionDefinition reaction) {
			_allDockedItems.Clear();
			Pair<DockedItemEntry, int> dockedItemEntry;
			foreach (DockSite site in _craftDocks) {
				site.GetAllDockedItems(_allDockedItems);
			}
			foreach (ReactionItemEntry requirementSpec in reaction.Requirements) {
				if (!ContainsItemMatchingSpecification(requirementSpec.ItemBlob, out dockedItemEntry)
					|| dockedItemEntry.B != requirementSpec.Quantity) {
					return false;
				}
				if (dockedItemEntry.B > 1 && _configuration.DockDefinition.CraftResultSite.IsNullOrEmpty()) {
					return false;
				}
				if (!dockedItemEntry.A.RequiresActionCookie.Key.IsNullOrEmpty() && ActionFacade.GetActionCookie(dockedItemEntry.A.RequiresActionCookie.Key, "") != dockedItemEntry.A.RequiresActionCookie.Value) {
					return false;
				}
				if (reaction.IsItemCraft && lookingAtDockedItem == Item.NullItem) {
					return false;
				}
			}
			foreach (ReactionItemEntry reagentSpec in reaction.Reagents) {
				if (!ContainsItemMatchingSpecification(reagentSpec.ItemBlob, out dockedItemEntry)) {
					return false;
				}
				if (dockedItemEntry.B < reagentSpec.Quantity) {
					return false;
				}
				if (dockedItemEntry.B > 1 && _configuration.DockDefinition.CraftResultSite.IsNullOrEmpty()) {
					return false;
				}
				if (!dockedItemEntry.A.RequiresActionCookie.Key.IsNullOrEmpty() && ActionFacade.GetActionCookie(dockedItemEntry.A.RequiresActionCookie.Key, "") != dockedItemEntry.A.RequiresActionCookie.Value) {
					return false;
				}
				if (reaction.IsItemCraft && lookingAtDockedItem == Item.NullItem) {
					return false;
				}
			}

			if (!(_allDockedItems.Count > 0)) {
				return false;
			}
			foreach (Pair<DockedItemEntry, int> p in _allDockedItems.Values) {
				if (!reaction.UsesItem(p.A.Stack.Item)) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Uses the player's selected reaction. A success is recorded in the redock history under
		/// this tile's code, which CanInteract and Interact read back.
		/// </summary>
		public bool Craft(Item tool, Entity user, EntityUniverseFacade facade) {
			PlayerEntityLogic logic = user.PlayerEntityLogic;
			ReactionDefinition reaction = logic.SelectedReaction;

			if (InnerCraft(tool, user, facade, reaction)) {
				logic.AddToRedockHistory(_configuration.Code, reaction);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Any dock action the reaction triggers first cancels the current action. A timed reaction
		/// is handed to TriggerReactions. An instant one gives its items to the user, plays its
		/// effect, may consume one tool, takes the reagents and spawns the results in one go.
		/// </summary>
		private bool InnerCraft(Item tool, Entity user, EntityUniverseFacade facade, ReactionDefinition reaction) {
			if (reaction != null) {
				if (!reaction.TriggerDockAction.IsNullOrEmpty()) {
					FetchEntityAction().Cancel(Entity);
					ActionFacade.NextAction(reaction.TriggerDockAction);
				}
				if (reaction.CraftDuration != null) {
					TriggerReactions(user, null, true, reaction);
					return true;
				} else {
					foreach (ReactionItemEntry item in reaction.Give) {
						ItemStack stack = new ItemStack(GameContext.ItemDatabase.SpawnItem(item.ItemBlob, null), item.Quantity);
						ItemEntityBuilder.SpawnDroppedItem(user, facade, stack, user.Physics.Position, user.Physics.Velocity, default(Vector3D), SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup);
					}

					if (!reaction.EffectTrigger.IsNullOrEmpty()) {
						DockSite site = GetSite(_configuration.DockDefinition.CraftResultSite);
						site.EffectQueue.Trigger(new EffectTrigger(reaction.EffectTrigger));
					}

					if (reaction.ConsumeTool) {
						user.Inventory.ConsumeItem(new ItemStack(tool, 1), "");
					}

					PopulateReagentList(reaction);
					UndockReagents(reaction);
					SpawnResult(user, reaction, facade);
					if (!reaction.TriggerDockActionOnCompletion.IsNullOrEmpty()) {
						ActionFacade.NextAction(reaction.TriggerDockActionOnCompletion);
					}
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Both lists receive the reagent at the same index with its recipe quantity, and
		/// UndockReagents walks them by that index.
		/// </summary>
		private void PopulateReagentList(ReactionDefinition reaction) {
			_reagents.Clear();
			_remainingReagents.Clear();
			foreach (ReactionItemEntry entry in reaction.Reagents) {
				ItemStack reagent = GameContext.ItemDatabase.SpawnItemStack(entry.ItemBlob, null);
				reagent.Count = entry.Quantity;
				_reagents.Add(reagent);
				_remainingReagents.Add(reagent);
			}
		}

		/// <summary>
		/// Asks every dock site in order to give up the reagent. A partial undock carries its
		/// leftover to the next site, and the walk stops once nothing is left.
		/// </summary>
		private void UndockReagents(ReactionDefinition reaction) {
			for (int i = 0; i < _reagents.Count; i++) {
				ItemStack target = _remainingReagents[i];
				foreach (DockSite dockSite in _dockSites) {
					int leftOver;
					if (dockSite.CraftBasedUndock(target, out leftOver)) {
						if (leftOver > 0) {
							target.Count = leftOver;
						} else {
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Results go to the craft result site, which GetSite requires to exist. A treasure result
		/// keeps the spawned counts, while a plain item uses either the fixed quantity or a random
		/// draw offset by RandomMinMax.Key. A result site that holds a different item explodes
		/// before the new stack is docked.
		/// </summary>
		private void SpawnResult(Entity triggerer, ReactionDefinition reaction, EntityUniverseFacade facade) {
			DockSite resultSite = GetSite(_configuration.DockDefinition.CraftResultSite);
			foreach (ReactionResultItemEntry entry in reaction.Results) {
				List<ItemStack> resultItems = new List<ItemStack>();

				bool wasTreasure = !string.IsNullOrEmpty(entry.ReactionTreasure);
				if (wasTreasure) {
					resultItems.AddRange(GameContext.TreasureDatabase.Spawn(entry.ReactionTreasure));
				} else {
					resultItems.Add(new ItemStack(GameContext.ItemDatabase.SpawnItem(entry.ItemBlob, null), 1));
				}

				foreach (ItemStack stack in resultItems) {
					if (triggerer != null) {
						triggerer.Achievements.RegisterItemCraftProgress(stack);
					}

					ItemStack resultStack = new ItemStack(
						stack.Item,
						!wasTreasure
							? !entry.RandomQuantity
								? entry.Quantity
								: (GameContext.RandomSource.Next(entry.RandomMinMax.Value) + entry.RandomMinMax.Key)
							: stack.Count
					);
					if (resultStack.IsNull()) {
						continue;
					}

					if (!resultSite.IsEmpty() && !resultSite.HasDockedItem(resultStack.Item)) {
						resultSite.Explode(Entity, facade);
					}

					resultSite.AddToDock(triggerer, resultStack);

					// Chained crafting looks for a follow-up reaction from the spawned item
					// without a manual trigger, so timed reactions that need a manual start do not
					// chain.
					if (reaction.DeprecatedChainCraft) {
						TriggerReactions(triggerer, stack.Item, false, null);
					}
				}
			}

			// Sets a village-wide global flag once per completed reaction.
			if (!string.IsNullOrEmpty(reaction.SetsGlobal)) {
				ServerContext.VillageDirector.Village.SetGlobalBool(reaction.SetsGlobal, reaction.SetsGlobalValue);
			}

			if (!reaction.DisplayNotification.IsNullOrEmpty() && triggerer != null) {
				Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode(reaction.DisplayNotification, triggerer.Step, NotificationParams.EmptyParams, false);
				triggerer.PlayerEntityLogic.ShowNotification(notification);
			}
		}

		/// <summary>
		/// Clears the pending automated restart first, so even a call that starts nothing cancels
		/// it. A null reaction is replaced by the best valid craft. Only timed reactions start a
		/// countdown of CraftDuration seconds in steps; an instant reaction returns false.
		/// </summary>
		public bool TriggerReactions(Entity trigerrer, Item item, bool manualTrigger, ReactionDefinition reaction) {
			AutomatedReaction = null;
			Lyst<ReactionDefinition> scratch = new Lyst<ReactionDefinition>();
			Lyst<ReactionDefinition> results = new Lyst<ReactionDefinition>();

			if (reaction == null) {
				if (!CheckValidCraftAndReturnBest(item, Item.NullItem, scratch, results, out reaction)) {
					return false;
				}
			}
			_needsStore = true;

			if (reaction.CraftDuration != null) {
				if (reaction.TriggerDurationCraftManually && !manualTrigger) {
					return false;
				}

				if (_configuration.DockDefinition.RemoveReagentsOnCraftStart) {
					PopulateReagentList(reaction);
					UndockReagents(reaction);
				}

				_reaction = reaction.Code;
				ActiveReaction = new KeyValuePair<EntityId, long>(trigerrer != null ? trigerrer.Id : EntityId.NullEntityId, reaction.CraftDuration.Value * Constants.TimestepsPerSecond);
				if (!reaction.Effect.IsNullOrEmpty()) {
					if (!_configuration.DockDefinition.CraftEffectSite.IsNullOrEmpty()) {
						DockSite site = null;
						// A site lookup that tolerates a missing effect site, unlike GetSite,
						// which would throw.
						foreach (DockSite x in _dockSites) {
							if (x.Config.SiteName == _configuration.DockDefinition.CraftEffectSite) {
								site = x;
								break;
							}
						}
						if (site != null)
							site.EffectQueue.Start(new EffectTrigger(reaction.Effect));
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Passes the tile centre and the triggering entity to the universe's totem update.
		/// </summary>
		public void TriggerVillageTotems(Entity entity, EntityUniverseFacade facade) {
			facade.UpdateTotemsFromDock(Location.ToTileCenterVector3D(), entity);
		}

		/// <summary>
		/// Looks the item up by its "code" key first and then by its "tile" key. With neither key,
		/// it scans for the first docked item that matches the specification. A hit on the key that
		/// fails the full specification match still returns false.
		/// </summary>
		public bool ContainsItemMatchingSpecification(Blob itemSpecification, out Pair<DockedItemEntry, int> dockedItemEntry) {
			string code = itemSpecification.GetString("code", "");
			if (code.IsNullOrEmpty()) {
				code = itemSpecification.GetString("tile", "");
				if (code.IsNullOrEmpty()) {
					foreach (var item in _allDockedItems) {
						if (!item.Value.A.Stack.Item.MatchesSpecification(itemSpecification)) {
							continue;
						}
						dockedItemEntry = item.Value;
						return true;
					}
					dockedItemEntry = default(Pair<DockedItemEntry, int>);
					return false;
				}
			}

			if (!_allDockedItems.TryGetValue(code, out dockedItemEntry) || !dockedItemEntry.A.Stack.Item.MatchesSpecification(itemSpecification)) {
				return false;
			}
			return true;
		}

		public string GetActiveReaction() {
			return _reaction;
		}

		/// <summary>
		/// Looks only at the craft docks. HasAnyDockedItems below checks every site.
		/// </summary>
		public bool HasCraftDockedItems() {
			foreach (DockSite site in _craftDocks) {
				if (!site.IsEmpty()) return true;
			}
			return false;
		}

		public bool HasAnyDockedItems() {
			foreach (DockSite site in _dockSites) {
				if (!site.IsEmpty()) return true;
			}
			return false;
		}

		/// <summary>
		/// The id must belong to this entity and its index must lie within the sites list, matching
		/// how AddSite numbered them.
		/// </summary>
		public DockSite GetDockSite(DockSiteId id) {
			if (id.EntityId != Entity.Id) throw new Exception("Invalid DockSiteId, not associated with this dock");
			if (id.DockId < 0 || id.DockId >= _dockSites.Count) throw new Exception("Invalid DockSiteId, out of range " + id);
			return _dockSites[id.DockId];
		}

		/// <summary>
		/// Lets subclasses force the next Store to write.
		/// </summary>
		protected void NeedsStore() {
			_needsStore = true;
		}
	}
}
