/*
 * Drives one villager NPC entity on the server and carries its state to clients and to saved data.
 * Each server Update binds the entity to its village record, runs the current instinct, then
 * applies wandering or walk-to movement, gravity, look heading and sideways pushes from
 * overlapping villagers and players. Store and Restore keep the "logic" sub-blob in step.
 * Construct, StorePersistenceData and RestoreFromPersistedData carry position, name, design and
 * instinct across saves. Interact turns player clicks into talking, tool-driven definition
 * replacement, watering or gift giving. A transformation swaps in another outfit and design and
 * keeps backups so they can be put back.
 */
using System;
using System.Text.RegularExpressions;
using Plukit.Base;
using Dornenor.Characters;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Gfx;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.Sky;

namespace Dornenor.Behavior.Entities {
	public class VillagerEntityLogic : EntityLogic, IEntityAnimationFacade {

		internal readonly Entity _entity;
		/// <summary>
		/// Sub-blob "logic" of the entity blob; Store writes it and Restore reads the same keys
		/// back.
		/// </summary>
		private readonly Blob _blob;
		private string _displayName;
		private bool _pickedDirection = false;
		private bool _jumped = false;
		/// <summary>
		/// Outfit and design backups from before a transformation; a non-null outfit backup with
		/// _transformed false makes Update revert the transformation.
		/// </summary>
		CharacterOutfit _characterOutfitBackup;
		CharacterDesign _characterDesignBackup;
		private bool _transformed;
	    private Vector3D? _teleportReturnPosition;
		/// <summary>
		/// Per-tick behaviour driver; the constructor assigns it only in server mode, and Restore
		/// replaces it only in server mode.
		/// </summary>
		private IVillagerEntityInstinct _instinct;
		internal Heading LookHeading;
		/// <summary>
		/// Scratch data for the current instinct, reset to null every time the instinct object is
		/// replaced.
		/// </summary>
		internal object InstinctData;
		/// <summary>
		/// Random factor between 0.95 and 1.05, set in Construct and passed to the animation
		/// parameters.
		/// </summary>
		private float _animationJitterFactor;
		private readonly bool _serverMode;
		/// <summary>
		/// Entity the villager turns toward; the null id leaves LookHeading unchanged.
		/// </summary>
		private EntityId _lookAtEntityId;
	    private Villager _villager;
	    private bool _pushed;
	    /// <summary>
	    /// Summed push directions from overlapping entities, rebuilt each Update by
	    /// CallbackCollider.
	    /// </summary>
	    private Vector3D _summedPushVector;
		readonly Action<Entity> _callbackCollider;
		/// <summary>
		/// Chooses NpcPushForceResisted over NpcPushForce when the summed push is applied.
		/// </summary>
		bool _pushResistance;
        public bool CompleteCurrentLine { get; private set; }
		public bool HideFromMap { get; private set; }
		public const int Version = 1;
		/// <summary>
		/// Data format of the display name; 0 marks a plain name that Construct converts to a
		/// translation key.
		/// </summary>
		private int _version;
		bool _walkTo;
		private bool _wandering;
		Vector3D _walkToTarget;
		WalkParameters _walkToParameters;
		/// <summary>
		/// Where the last walk-to jump started, so the villager does not jump again within
		/// RejumpSuppressionArea of it.
		/// </summary>
		Vector3D? _walkToPreviousJumpPosition;
		Vector3D _walkToLookTarget;
		/// <summary>
		/// Multiplies both walking speed and the vertical part of the look heading.
		/// </summary>
		private double _walkToSmoothing;
		/// <summary>
		/// Lerp factor from villager speed (0) to player speed (1); StopWalking resets it to 0.
		/// </summary>
		private double _speedBoost;
		/// <summary>
		/// Timestep at which wandering next switches between moving and pausing.
		/// </summary>
		private Timestep _wanderTimeout;
		/// <summary>
		/// Set when no live villager record exists; PostUpdate then removes the entity.
		/// </summary>
		bool _done;
		bool frozen;
		bool _requiresNameTagUpdate;
		bool _lastNameTagUpdate;
		/// <summary>
		/// Update ticks left after a tool replacement during which Interact ignores input.
		/// </summary>
		int _definitionSwitchCounter;
		/// <summary>
		/// Day number plus day phase when the villager was first bound or restored.
		/// </summary>
		internal double? SpawnDayPhase;
		private readonly CharacterDesign _characterDesign = new CharacterDesign();
		/// <summary>
		/// Client copy of gift acceptance, read from "clientSideNpcGiftable" with a default of
		/// true.
		/// </summary>
		public bool _clientSideNPCGiftable;

		public double GetSpeedBoost() {
			return _speedBoost;
		}

		public void TriggerNameTagUpdate() {
			this._requiresNameTagUpdate = true;
		}

		public bool RequiresNameTagUpdate() {
			return this._requiresNameTagUpdate;
		}

		public VillagerEntityLogic(Entity entity, bool serverMode) {
			_entity = entity;
			_blob = entity.Blob.FetchBlob("logic");
			_serverMode = serverMode;
			// Controller and inventory are created before the outfit is set because
			// SetInitialOutfit goes through the inventory; Construct later replaces this random
			// outfit with the stored one.
			entity.Controller = new EntityController();
			entity.Inventory = new EntityInventory(entity);

			var initalOutfit = GameContext.CharacterDesignDatabase.RandomOutfit(false);
			entity.Inventory.SetInitialOutfit(initalOutfit);

			_entity.Physics.PriorityChunkRadius(1, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);

			_entity.Physics.ImproveStandingPosition = true;

			if (_serverMode) {
				// Clients get no instinct here, which is why Update, Store and Interact require
				// server mode.
				_instinct = ServerContext.VillagerLogicDatabase.GetNoopInstinct();
			}
			
			this.AnimationFacade = this;

			InstinctData = null;
			
			// Caching the method group as a delegate hands ForAllEntitiesInRange the same object
			// each Update instead of a new one.
			_callbackCollider = CallbackCollider;

		}

		public override void PreUpdate(Timestep timestep, EntityUniverseFacade entityUniverseFacade) {
		}

		public override void Update(Timestep timestep, EntityUniverseFacade entityUniverseFacade) {
			// Server only: movement and instinct logic run on the server, and clients only restore
			// the stored state.
			if (!_serverMode) throw new Exception();
			// Binds lazily on the first Update; if the director has no villager for this id, the
			// entity is marked done and removed in PostUpdate.
			if (_villager == null) {
				_villager = ServerContext.VillageDirector.GetVillagerForEntity(_entity.Id);
				if (_villager == null) {
					_done = true;
					return;
				}
				_villager.BindVillagerEntityLogic(this);
				// Keeps a phase restored from saved data and stamps the current day plus phase
				// only for new villagers.
				if (!SpawnDayPhase.HasValue) {
					DayNightCycle cycle = entityUniverseFacade.DayNightCycle();
					SpawnDayPhase = cycle.Day + cycle.Phase;
				}
			}
			if (_villager.Expired) {
				_done = true;
				return;
			}

			// Extended actions are drained and freed each tick so the queue does not grow; they
			// are logged, not executed.
			while(this._entity.Controller.PopExtendedAction(out Blob action))
			{
				var action2 = action.GetString("action");
				Logger.WriteLine($"Villager Entity Commands no longer in use: {action2}");
				Blob.Deallocate(ref action);
			}

			// The instinct runs before movement so any walk, wander or freeze it sets takes effect
			// in this same tick.
			_instinct.Update(this, _entity, timestep, entityUniverseFacade);
			
			// Wandering wins over walk-to; velocity is zeroed only when frozen and not wandering.
			if (_wandering) {
				this.WanderUpdate(timestep);
			} else if (_walkTo && !frozen) {
				UpdateWalking(timestep);
			} else if (frozen) {
				_entity.Physics.Velocity = new Vector3D(0, 0, 0);
			}
			
			_entity.Physics.AddGravity();

			// Overwrites LookHeading only when a look-at target was found, so walking and
			// wandering headings stay otherwise.
			if (DetermineClientSideHeading(entityUniverseFacade, out Heading heading)) {
				this.LookHeading = heading;
			}
			
	
			// Pushes are gathered fresh each tick and skipped entirely while physics suppresses
			// stuck deflection.
			_pushed = false;
			if (!_entity.Physics.SuppressStuckDeflection) {
				_summedPushVector = Vector3D.Zero;
				entityUniverseFacade.ForAllEntitiesInRange(_entity.Physics.Position, 8.0f, _callbackCollider);
				if (_pushed) {
					_entity.Physics.ApplyPush(_summedPushVector, _pushResistance ? Constants.NpcPushForceResisted : Constants.NpcPushForce);
				}
			}

			// A request Stores once and clears the flag; the next Update sees the flag false but
			// _lastNameTagUpdate true, Stores again and records false, so one request gives two
			// consecutive Stores and then none.
			if (this._requiresNameTagUpdate) {
				this.Store();
				this._lastNameTagUpdate = this._requiresNameTagUpdate;
				this._requiresNameTagUpdate = false;
			} else if (this._requiresNameTagUpdate != this._lastNameTagUpdate) {
				this._lastNameTagUpdate = this._requiresNameTagUpdate;
				this.Store();
			}
            // Counts down the post-replacement cooldown; 10 set in Interact means ten Updates of
            // ignored clicks.
            if (this._definitionSwitchCounter > 0) {
                this._definitionSwitchCounter--;
            }
            // Reverts a transformation whose flag was cleared while a backup remains, such as one
            // built with "transformed" false but a persisted backup.
            if (this._characterOutfitBackup != null && !_transformed) RemoveTransformation();
		}

		public void SetWandering(bool state) {
			this._wandering = state;
		}

		void WanderUpdate(Timestep timestep) {
			// A moving phase that has timed out becomes a pause of a new random length; the next
			// check fails because the timeout was just pushed forward.
			if (this._pickedDirection && timestep > this._wanderTimeout) {
				this._wanderTimeout = timestep + GameContext.RandomSource.Next(2000000, 4000000);
				this._pickedDirection = false;
				this._jumped = false;
			}
			// After a pause, picks a random unit direction in the XZ plane and sets a new moving
			// period of 2,000,000 to 4,000,000 timestep units.
			if (!this._pickedDirection && timestep > this._wanderTimeout) {
				this._jumped = false;
				this._pickedDirection = true;
				this._wanderTimeout = timestep + GameContext.RandomSource.Next(2000000, 4000000);
				Vector2D direction = GameContext.RandomSource.NextVector2DInSphere().Normalized();
				this.LookHeading = Dornenor.Core.Heading.FromVector(new Vector3D(direction.X, 0.0, direction.Y));
			}
			if (this._pickedDirection) {
				// Moves at speed 3 along the chosen heading for the whole moving period.
				this._entity.Physics.ApplyIntentVelocity2D(this.LookHeading.ToVector().XZ() * 3);
			}
			// Jumps at most once per direction or pause when the physics deviation angle exceeds
			// the farm animal wander limit.
			if (!this._jumped && Math.Abs(this._entity.Physics.Deviation.X) > Constants.FarmAnimalWanderDeviationMaxAngle) {
				this._entity.Physics.AddForce(new Vector3D(0.0, Constants.PlayerJumpForce, 0.0));
				this._jumped = true;
			}
		}

		private void UpdateWalking(Timestep timestep) {
			// Speed is lerp(VillagerVelocity, PlayerVelocity, speedBoost) times smoothing along
			// the unit horizontal direction to the target.
			Vector3D offset = _walkToTarget - Position();
			Vector2D facing = new Vector2D(offset.X, offset.Z).Normalized();
			facing *= Plukit.Base.Extensions.Lerp((double)Constants.VillagerVelocity, (double)Constants.PlayerVelocity, this._speedBoost) * this._walkToSmoothing;
			// The stop test is on the scaled vector, whose length is speed times smoothing, so a
			// small enough smoothing ends the walk.
			if (facing.LengthSquared() < 0.1) {
				_walkTo = false;
				return;
			}
			if (_walkToParameters.Slow) {
				facing *= 0.7;
			}
			this.LookHeading = Dornenor.Core.Heading.FromVector(this._walkToLookTarget - Position());
			// Scaling pitch by smoothing flattens the gaze when smoothing is below 1.
			this.LookHeading.Y *= (float)this._walkToSmoothing;
			// Jumps when within 2 units and the target rises more than it lies away horizontally,
			// only while standing and not within RejumpSuppressionArea of the previous jump.
			if (offset.Length() < 2.0 && offset.Y > offset.XZ().Length()) {
				if (_entity.Physics.StandingPosition.HasValue) {
					bool recentlyJumped = _walkToPreviousJumpPosition.HasValue && (Position() - _walkToPreviousJumpPosition.Value).X0Z().Length() < Constants.RejumpSuppressionArea;
					if (!recentlyJumped) {
						_entity.Physics.AddForce(new Vector3D(0.0, Constants.PlayerJumpForce, 0.0));
						_walkToPreviousJumpPosition = Position();
					}
				}
			} else {
				// Leaving the jump zone clears the last jump position, so a later approach may
				// jump again.
				_walkToPreviousJumpPosition = new Vector3D?();
			}
			this._entity.Physics.ApplyIntentVelocity2D(facing);
		}

		/// <summary>
		/// Adds a horizontal push away from each villager or player whose collision shape overlaps
		/// this one.
		/// </summary>
		private void CallbackCollider(Entity collider) {
			if (collider == this._entity) {
				return;
			}
			if (!(collider.Logic is VillagerEntityLogic) && !(collider.Logic is PlayerEntityLogic)) {
				return;
			}
			if (!this._entity.Physics.Collides(collider.Physics.CollisionShape.Translate(collider.Physics.Position))) {
				return;
			}
			Vector3D pushVector = (this._entity.Physics.Position - collider.Physics.Position).X0Z();
			double sumRadii = this._entity.Physics.CollisionShape.Radius.X + collider.Physics.CollisionShape.Radius.X;
			double pushout = sumRadii - pushVector.Length();
			if (pushout > 0.0) {
				// Strength is min(1, pushout / sumRadii * 8); with radii summing to 0.8 at
				// distance 0.75, pushout 0.05 gives 0.5, and at 0.7 it caps at 1.
				this._summedPushVector += pushVector.Normalized() * Math.Min(1.0, pushout / sumRadii * 8.0);
				this._pushed = true;
			}
		}

		/// <summary>
		/// Faces the look-at entity's eyes; for the local player on the client, the player facade's
		/// eye position is used instead.
		/// </summary>
		public override bool DetermineClientSideHeading(EntityUniverseFacade facade, out Heading heading) {
			if (!this._lookAtEntityId.IsNull()) {
                if(facade.TryGetEntity(this._lookAtEntityId, out Entity entity)) {
					if (ClientContext.PlayerFacade != null && ClientContext.PlayerFacade.IsLocalPlayer(entity) && ClientContext.PlayerFacade.HasPlayerPosition) {
						Vector3D vector = ClientContext.PlayerFacade.PlayerEyesPosition - this._entity.EyesPosition();
						heading = Dornenor.Core.Heading.FromVector(vector);
						return true;
					}
					Vector3D difference = entity.EyesPosition() - this._entity.EyesPosition();
					heading = Dornenor.Core.Heading.FromVector(difference);
					return true;
				}
			}
			// With no target, or one that no longer exists, returns the current heading and false
			// so Update leaves it alone.
			heading = this.Heading();
			return false;
		}

		public override void PostUpdate(Timestep timestep, EntityUniverseFacade entityUniverseFacade) {
			if (_done) {
				entityUniverseFacade.RemoveEntity(_entity.Id);
				Console.WriteLine("VillagerLogic removing entity: " + _entity.Id);
			}
		}

		/// <summary>
		/// Writes every key Restore reads; gift acceptance is computed from the bound villager and
		/// read on clients as _clientSideNPCGiftable.
		/// </summary>
		public override void Store() {
			if (!_serverMode) throw new Exception();
			_blob.SetString("displayName", _displayName);
			_characterDesign.Store(_blob.FetchBlob("characterDesign"));
			_instinct.Store(this, _blob.FetchBlob("instinct"));
			LookHeading.ToBlob(_blob.FetchBlob("lookHeading"));
			_blob.SetDouble("animationJitterFactor", _animationJitterFactor);
			_blob.SetLong("lookAtEntityId", _lookAtEntityId.Id);
			_blob.SetLong("version", _version);
			_blob.SetBool("completeLine", CompleteCurrentLine);
			_blob.SetBool("hideFromMap", HideFromMap);
			_blob.SetBool("transformed", _transformed);
			if (_villager != null) _blob.SetBool("clientSideNpcGiftable", _villager.AcceptsGifts());
		}

		public override void Restore() {
			_displayName = _blob.GetString("displayName");
			_characterDesign.Restore(_blob.FetchBlob("characterDesign"));
			// Replaces the instinct only when the stored kind differs, so an instinct of the same
			// kind keeps its InstinctData across restores.
			if(_serverMode) {
				var instinctBlob = _blob.FetchBlob("instinct");
				var instinctKind = instinctBlob.GetString("kind");
				if(instinctKind != this._instinct.Kind()) {
					this._instinct = ServerContext.VillagerLogicDatabase.GetInstinct(instinctKind);
					this.InstinctData = null;
				}
				this._instinct.Restore(this, instinctBlob);
			}
			LookHeading = Dornenor.Core.Heading.FromBlob(_blob.FetchBlob("lookHeading"));
			_animationJitterFactor = (float)_blob.GetDouble("animationJitterFactor");
			_lookAtEntityId = new EntityId(_blob.GetLong("lookAtEntityId"));
			// Missing versions read as 0, the old plain-name format.
			_version = (int)_blob.GetLong("version", 0);
			CompleteCurrentLine = _blob.GetBool("completeLine");
			HideFromMap = _blob.GetBool("hideFromMap", false);
			_transformed = _blob.GetBool("transformed", false);
			_clientSideNPCGiftable = _blob.GetBool("clientSideNpcGiftable", true);
		}

		/// <summary>
		/// Builds the villager from construction arguments; the design must be restored before
		/// SetFromBodyType reads its body type.
		/// </summary>
		public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
			_entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
			Blob blob = arguments.FetchBlob("heading");
			LookHeading = new Heading((float)blob.GetDouble("x", 0.0), (float)blob.GetDouble("y", 0.0));
			_displayName = arguments.GetString("displayName");
			_version = (int)arguments.GetLong("version", 0L);
			HideFromMap = arguments.GetBool("hideFromMap", false);
			// Version 0 data holds a plain name. It is turned into a translation key with all
			// whitespace removed, so "Old Oak" becomes "dornenor.villager.OldOak.name", and the data
			// is marked current so this runs once.
			if (_version == 0) {
				// The name goes into the key before whitespace is stripped, so spaces inside the
				// name are removed too.
				this._displayName = "dornenor.villager." + this._displayName + ".name";
				this._displayName = Regex.Replace(this._displayName, "\\s+", "");
				this._version = Version;
			}
			_characterDesign.Restore(arguments.FetchBlob("characterDesign"));
			CharacterOutfit characterOutfit = new CharacterOutfit();
			characterOutfit.Restore(arguments.FetchBlob("characterOutfit"));
			_entity.Inventory.SetInitialOutfit(characterOutfit);
			CharacterBodyType resolveBodyType = _characterDesign.ResolveBodyType();
			_entity.Physics.SetFromBodyType(resolveBodyType);
			_entity.Physics.AirResistance = Constants.PlayerAirResistance;
			_entity.Physics.StandingResistance = Constants.PlayerStandingResistance;
			_entity.Physics.HasPhysics = true;
			_entity.Physics.PriorityChunkRadius(1, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
			_animationJitterFactor = GameContext.RandomSource.NextFloat(0.95f, 1.05f);
			_transformed = arguments.GetBool("transformed", false);
			// Backups exist only when a transformation was saved; the design backup key is read
			// only alongside the outfit backup.
			if(arguments.Contains("persistedTransformationOutfitBackup")) {
				_characterOutfitBackup = new CharacterOutfit();
				_characterDesignBackup = new CharacterDesign();
				this._characterOutfitBackup.Restore(arguments.FetchBlob("persistedTransformationOutfitBackup"));
				this._characterDesignBackup.Restore(arguments.FetchBlob("persistedTransformationDesignBackup"));
			}
		}

		public void SetLookAt(EntityId entity) {
			_lookAtEntityId = entity;
		}

        /// <summary>
        /// Point one collision radius in front of the villager along its heading; ButtLocation
        /// mirrors it behind.
        /// </summary>
        public Vector3D MouthLocation() {
			return this._entity.Physics.Position + this.Heading().ToVector() * (double)this._entity.Physics.CollisionShape.Radius.X;
		}

		public Vector3D ButtLocation() {
			return this._entity.Physics.Position + -this.Heading().ToVector() * (double)this._entity.Physics.CollisionShape.Radius.X;
		}

		public override void Bind() { }

		public override bool Interactable() {
			return true;
		}


		/// <summary>
		/// Alt-click talks; a main click replaces the definition with a tool, waters Vorlen or
		/// gives the active item, checked in that order.
		/// </summary>
		public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			if (IsDisposed) throw new Exception("_disposed is true");
			if (_instinct == null) throw new Exception("_instinct is null");
			if (_entity == null) throw new Exception("_entity is null");
			if (entity == null) throw new Exception("entity is null");
			if(entity.PlayerEntityLogic == null) throw new Exception("Interaction with non player.");
			// Ignores all input during the post-replacement cooldown.
			if (_definitionSwitchCounter > 0) return;
			// Players beyond the dialogue distance are ignored unless already talking to this
			// villager.
			if(entity.PlayerEntityLogic.ConversationPartner != _entity.Id && (entity.PlayerEntityLogic.PlayerEntity.Physics.Position - _entity.Physics.Position).LengthSquared() > Constants.VillagerDialogueMinSquaredDistance) return;
			if(alt.DownClick && (!entity.PlayerEntityLogic.LockedInConversation || entity.PlayerEntityLogic.ConversationPartner == _entity.Id)) {
				// A fresh conversation clears any pending gift item and tool flag so they do not
				// carry over from before.
				if (!entity.PlayerEntityLogic.LockedInConversation) {
					entity.PlayerEntityLogic.SetItemToGive(Item.NullItem);
					entity.PlayerEntityLogic.SetToolInteractWithVillager(false);
				}
				_instinct.InteractClick(this, _entity, entity.Step, facade);
				ServerContext.DirectorFacade.VillagerInteract(_entity.Id, entity.Id);
			} else {
				if(_villager == null) throw new NullReferenceException("_villager");
				if(_villager.Definition == null) throw new NullReferenceException("_villager.Definition");
				ItemStack activeItem = entity.Inventory.ActiveItem();
				if (!activeItem.IsNull()) {
					if(activeItem.Item == null) throw new NullReferenceException("activeItem.Item");
					if(activeItem.Item.Configuration == null) throw new NullReferenceException("activeItem.Item.Configuration");
				}
				// Tool replacement needs the definition to allow it, a free player, a main click
				// and an active item whose code matches the replacer tool.
				if(
					_villager.DefinitionCanBeReplacedWithTool() &&
					!entity.PlayerEntityLogic.LockedInConversation &&
					main.DownClick &&
					!activeItem.IsNull() &&
					activeItem.Item.Configuration.Code == _villager.Definition.ReplacerToolCode)
				{
					if(!_villager.Definition.ToolReplacementVillagerCode.IsNullOrEmpty()) {
						entity.Logic.ActionFacade.NextAction(_villager.Definition.ReplacingEntityAction);
						// Read before ChangeDefinition, which swaps Definition to the new one.
						bool empass = _villager.Definition.ImmediatelyInteractUponChanging;
						_villager.ChangeDefinition(ServerContext.VillagerDefinitionDatabase.Get(_villager.Definition.ToolReplacementVillagerCode));
						_villager.OverrideOutfit(GameContext.CharacterDesignDatabase.GetCharacterOutfit(_villager.Definition.InitialOutfit));
						_entity.Effects.Trigger(new EffectTrigger("dornenor.effect.generic.Transformation"));
						_displayName = "dornenor.villager." + _villager.Definition.Name + ".name";
						this.TriggerNameTagUpdate();
						this._definitionSwitchCounter = 10;
						_villager.SetDefinitionCanBeReplacedWithTool(false);
						if(empass) {
							ServerContext.DirectorFacade.VillagerInteract(_entity.Id, entity.Id);
						}
					} else {
						// An empty replacement code just disables replacement without changing
						// anything.
						_villager.SetDefinitionCanBeReplacedWithTool(false);
					}
				} else if (main.DownClick && !entity.PlayerEntityLogic.LockedInConversation && this.CanWaterVorlen(entity)) {
					entity.PlayerEntityLogic.SetToolInteractWithVillager(true);
					ServerContext.DirectorFacade.VillagerInteract(_entity.Id, entity.Id);
				} else if (_villager.AcceptsGifts() && main.DownClick && entity.Inventory.ActiveItem().Item.CanBeGifted() && !entity.PlayerEntityLogic.LockedInConversation) {
					entity.Inventory.ActiveItem().Item.RequestGiveItemAction(entity, facade);
					entity.PlayerEntityLogic.SetItemToGive(entity.Inventory.ActiveItem().Item);
				}
			}
		}

		/// <summary>
		/// True only for the Vorlen definition, with the village global "VorlenWatering" set and
		/// the weed killer as the active item; a missing global reads as false.
		/// </summary>
		public bool CanWaterVorlen(Entity entity) {
			if (this._villager.Definition.Code != "dornenor.village.character.Vorlen") return false;
			this._villager.Village.Globals.TryGetValue("VorlenWatering", out bool waterStatus);
			if (!waterStatus) return false;
			if (waterStatus && entity.Inventory.ActiveItem().Item.GetItemCode() == "dornenor.item.tool.WeedKiller") return true;
			return false;
		}

        public void InitiateGiveItem(Entity entity, EntityUniverseFacade facade) {
			// Starts the same interaction as alt-click talking but keeps the player's pending gift
			// item.
			_instinct.InteractClick(this, _entity, entity.Step, facade);
			ServerContext.DirectorFacade.VillagerInteract(_entity.Id, entity.Id);
		}

		public override bool CanChangeActiveItem() {
			return true;
		}

		public override Heading Heading() {
			return LookHeading;
		}

		public CharacterAnimationParameters GetAnimationParameters() {
			// Uses the player stride and speed constants, varied per villager only by the jitter
			// factor.
			return new CharacterAnimationParameters { WalkingStrideCycleLength = Constants.PlayerAnimationWalkingStrideCycleLength, SwimmingStrideCycleLength = Constants.PlayerAnimationSwimmingStrideCycleLength, MaxWalkingSpeed = Constants.PlayerAnimationMaxWalkingSpeed, RunningStrideCycleLength = Constants.PlayerAnimationRunningStrideCycleLength, MinRunningSpeed = Constants.PlayerAnimationMinRunningSpeed, AnimationJitterFactor = _animationJitterFactor };
		}

		public string DisplayName() {
			return _displayName;
		}

		public CharacterDesign CharacterDesign() {
			return _characterDesign;
		}

		public Vector3D Position() {
			return _entity.Physics.Position;
		}

		public void SetInstinct(IVillagerEntityInstinct instinct, Blob config) {
			// Data is cleared before Bind so the new instinct can set its own.
			InstinctData = null;
			_instinct = instinct;
			_instinct.Bind(this, config);
		}

		public BoneDefinition BoneDefinition() {
			return GameContext.AnimationDatabase.GetBoneDefinition(CharacterDesign().ResolveBodyType().BoneAnimations);
		}

		public double BodyRadius() {
			return CharacterDesign().ResolveBodyType().BodyRadius;
		}

		public double ShoulderHeight() {
			return CharacterDesign().ResolveBodyType().ShoulderHeight;
		}

		public Vector3I FeetPosition() {
			// Uses the physics standing block when there is one, otherwise the floored point one
			// shoulder height below the position.
			if (_entity.Physics.StandingPosition.HasValue) {
				return _entity.Physics.StandingPosition.Value;
			}
			return Vector3I.QhFloor(_entity.Physics.Position + new Vector3D(0.0, -ShoulderHeight(), 0.0));
		}

		public override bool IsPersistent() {
			return true;
		}

		public override void StorePersistenceData(Blob data) {
			// constructData holds what Construct reads back; instinct, heading, jitter, spawn
			// phase and teleport return sit at the top level for RestoreFromPersistedData.
			Blob constructData = data.FetchBlob("constructData");
			constructData.FetchBlob("position").SetVector3D(_entity.Physics.Position);
			constructData.FetchBlob("velocity").SetVector3D(_entity.Physics.Velocity);
			constructData.SetString("displayName", _displayName);
			constructData.SetBool("hideFromMap", HideFromMap);
			constructData.SetLong("version", _version);
			_characterDesign.StorePersistenceData(constructData.FetchBlob("characterDesign"));
			_instinct.StorePersistenceData(this, data.FetchBlob("instinct"));
			LookHeading.ToBlob(data.FetchBlob("lookHeading"));
			data.SetDouble("animationJitterFactor", _animationJitterFactor);
			constructData.SetBool("requiresNameTagUpdate", _requiresNameTagUpdate);
			if (SpawnDayPhase.HasValue) data.SetDouble("spawnDayPhase", SpawnDayPhase.Value);
			constructData.SetBool("transformed", _transformed);
			if (_characterOutfitBackup != null) {
				this._characterOutfitBackup.StoreFull(constructData.FetchBlob("persistedTransformationOutfitBackup"));
				this._characterDesignBackup.Store(constructData.FetchBlob("persistedTransformationDesignBackup"));
			}
			if (_teleportReturnPosition.HasValue) data.FetchBlob("teleportReturnPosition").SetVector3D(_teleportReturnPosition.Value);
		}

		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
			// Construct runs first and sets position, name, design and backups; the top-level keys
			// are applied after it.
			_entity.Construct(data.FetchBlob("constructData"), facade);
			var instinctBlob = data.FetchBlob("instinct");
			var instinctKind = instinctBlob.GetString("kind");
			// Unlike Restore, the instinct is always replaced here, since no earlier instinct data
			// applies.
			_instinct = ServerContext.VillagerLogicDatabase.GetInstinct(instinctKind);
			InstinctData = null;
			_instinct.Restore(this, instinctBlob);
			LookHeading = Dornenor.Core.Heading.FromBlob(data.FetchBlob("lookHeading"));
			_animationJitterFactor = (float)data.GetDouble("animationJitterFactor");
			_requiresNameTagUpdate = data.GetBool("requiresNameTagUpdate", false);
			DayNightCycle cycle = facade.DayNightCycle();
			// Saves without a spawn phase get the current day plus phase.
			SpawnDayPhase = data.GetDouble("spawnDayPhase", cycle.Day + cycle.Phase);
			if (data.Contains("teleportReturnPosition")) _teleportReturnPosition = data.GetBlob("teleportReturnPosition").GetVector3D();
		}

		public void ResistPushing() {
			_pushResistance = true;
		}

		public void StopResisting() {
			_pushResistance = false;
		}

		public override bool IsCollidable() {
			return true;
		}

		public void SetOutfit(CharacterOutfit outfit) {
			// Ignored while transformed so the transformation outfit is not overwritten.
			if (!_transformed) _entity.Inventory.SetInitialOutfit(outfit);
		}

		public bool IsLookingAtEntity(EntityId id) {
			return _lookAtEntityId == id;
		}

		public void CompleteDialogueLine() {
			CompleteCurrentLine = true;
		}

		public void ClearCompleteDialogueLine() {
			CompleteCurrentLine = false;
		}

		/// <summary>
		/// Leaves the speed boost and last jump position as they are; WalkQuickly and StopWalking
		/// manage the boost.
		/// </summary>
		public void WalkTo(Vector3D position, Vector3D lookTarget, double smoothing, WalkParameters parameters) {
			_walkTo = true;
			_walkToTarget = position;
			_walkToLookTarget = lookTarget;
			_walkToSmoothing = smoothing;
			_walkToParameters = parameters;
		}

		public void StopWalking() {
			_walkTo = false;
			_speedBoost = 0.0;
		}

		public bool IsWalking() {
			return _walkTo;
		}

		public void EquipItem(ItemStack itemStack) {
			_entity.Inventory.ReplaceActiveItem(itemStack);
		}

		public bool Teleport(Vector3D target) {
			// Clears walking intent first so no leftover velocity carries over to the new spot.
			_entity.Physics.ApplyIntentVelocity2D(Plukit.Base.Vector2D.Zero);
			return _entity.Physics.Teleport(target);
		}

		public long Emote(string emote) {
			EmoteConfiguration configuration = GameContext.EmoteDatabase.Get(emote);
			// Returns the emote animation length from the bone definition so callers can wait for
			// it.
			long length = AnimationFacade.BoneDefinition().AnimationDuration(configuration.Animation);
			_entity.Effects.Trigger(EmoteEffectBuilder.BuildTrigger(configuration));
			return length;
		}

		public void StopEmotes() {
			_entity.Effects.Trigger(EmoteEffectBuilder.BuildTrigger("dornenor.emote.None"));
		}

		public void Say(string line, NotificationParams sayParams, bool typeWriter, EntityId dialogueTarget) {
			_entity.SayTranslation(line, sayParams, typeWriter, dialogueTarget);
		}

		public void Stop() {
			StopWalking();
			// Also hands the no-op instinct a null config, ending any scripted behaviour.
			SetInstinct(ServerContext.VillagerLogicDatabase.GetNoopInstinct(), null);
		}

		public Vector3I TileGridPosition() {
			// Rounds the position shifted by the Y of the bounding shape's lower corner.
			return Vector3I.Round(_entity.Physics.Position + (_entity.Physics.BoundingShape.Center - _entity.Physics.BoundingShape.Radius)._0Y0());
		}

		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, ItemStack activeItem, out string verb) {
			// Offers "Give" only within dialogue distance, when the villager accepts gifts and the
			// active item can be gifted.
			if (entity != null && entity.Physics != null && (entity.Physics.Position - _villager.Physics().Position).LengthSquared() <= Constants.VillagerDialogueMinSquaredDistance) {
				if (!_villager.AcceptsGifts()) {
				} else if (activeItem.Item.CanBeGifted()) {
					verb = "controlHint.verb.Give";
					return true;
				}
			}
			return base.TryResolveMainInteractVerb(entity, facade, activeItem, out verb);
		}
		
		public override bool SuppressInteractVerb(Entity interacter) {
			// Hides interaction hints for players beyond the dialogue distance.
			if(interacter != null && interacter.Physics != null && (interacter.Physics.Position - _villager.Physics().Position).LengthSquared() > Constants.VillagerDialogueMinSquaredDistance) return true;
			return base.SuppressInteractVerb(interacter);
		}

		public override string AltInteractVerb() {
			return "controlHint.verb.Talk";
		}

		public void WalkQuickly(double speedBoost) {
			_speedBoost = speedBoost;
		}

		public void SetShowOnMap() {
			HideFromMap = false;
		}

		public void SetHiddenOnMap() {
			HideFromMap = true;
		}

		public bool ToggleFrozen() {
			frozen = !frozen;
			return frozen;
		}

		public void SetTransformation(string outfit, CharacterDesign design) {
			// A transformation already active or still awaiting revert is never stacked.
			if (_transformed || this._characterOutfitBackup != null) return;
			this._characterOutfitBackup = this._entity.Inventory.GetOutfit().Clone();
			this._characterDesignBackup = this._characterDesign.Clone();
			this._characterDesign.AssignFrom(design);
			this._entity.Inventory.SetOutfit(GameContext.CharacterDesignDatabase.GetCharacterOutfit(outfit));
			this._transformed = true;
			this._entity.Effects.Trigger(new EffectTrigger("dornenor.effect.generic.Transformation"));
		}

		public void RemoveTransformation() {
			// The effect fires only when a backup existed, so clearing a transformation that never
			// happened shows nothing.
			this._transformed = false;
			if (this._characterOutfitBackup != null) {
				this._entity.Inventory.SetOutfit(this._characterOutfitBackup.Clone());
				if (this._characterDesignBackup != null) this._characterDesign.AssignFrom(this._characterDesignBackup.Clone());
				this._characterOutfitBackup = null;
				this._characterDesignBackup = null;
				this._entity.Effects.Trigger(new EffectTrigger("dornenor.effect.generic.Transformation"));
			}
		}

		public void SetTeleportReturnPosition(Vector3D position) {
            this._teleportReturnPosition = position;
        }

        public Vector3D GetTeleportReturnPosition(Vector3D defaultPosition) {
            // Falls back to the caller's position when no return point was set or persisted.
            if (!_teleportReturnPosition.HasValue) return defaultPosition;
            return _teleportReturnPosition.Value;
        }

		public bool AcceptsGifts() {
			// Needs the bound villager record, so it works on the server; clients use
			// AcceptsGiftsClient.
			return this._villager.AcceptsGifts();
		}

		public bool AcceptsGiftsClient() {
			return this._clientSideNPCGiftable;
		}
	}
}
