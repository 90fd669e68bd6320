/*
 * Server and client logic for a merchant entity. It builds the merchant from construct arguments,
 * hands behaviour to an IMerchantEntityInstinct, and serves as the conversation speaker and the
 * animation facade. Update runs the instinct, applies gravity, checks registration once a minute
 * and steps queued dialogue coroutines; PostUpdate then removes the entity once it is flagged
 * done. A version number read in Construct chooses between a raw dialogue code (below 2) and a
 * merchant definition from the database (2 and above), and the same version steers persistence and
 * instinct rebuilding.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Activities;
using Dornenor.Characters;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Gfx;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Merchants;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Reputation;
using Dornenor.Rendering;

namespace Dornenor.Behavior.Entities {
	public class MerchantEntityLogic : EntityLogic, IEntityAnimationFacade, Conversation.ISpeaker {
		internal readonly Entity _entity;
		private readonly Dornenor.Player.CharacterDesign _characterDesign = new Dornenor.Player.CharacterDesign();
		private readonly Blob _blob;
		private string _displayName;
		private string _nameCode;
		private string _dialogue;
		private IMerchantEntityInstinct _instinct;
		/// <summary>
		/// Fixed facing set at construction. Heading returns it unchanged; only the client-side
		/// look-at heading overrides it.
		/// </summary>
		internal Heading InitialHeading;
		/// <summary>
		/// Dialogue state owned by the instinct, cleared to null whenever the instinct is replaced
		/// or rebuilt.
		/// </summary>
		internal object InstinctData;
		public bool CompleteCurrentLine { get; private set; }
		private float _animationJitterFactor;
		private readonly bool _serverMode;
		private EntityId _lookAtEntityId;
		/// <summary>
		/// Dialogue coroutines, each yielding the timestep at which it wants to be resumed.
		/// </summary>
		private readonly LinkedList<IEnumerator<Timestep>> _coroutines = new LinkedList<IEnumerator<Timestep>>();
		/// <summary>
		/// Ids of entities that alt-clicked this merchant, consumed by PollWasInteracted.
		/// </summary>
		private readonly EntityIdSet _interactedBy = new EntityIdSet();

		/// <summary>
		/// Format version: 0 and 1 keep a dialogue code in _dialogue, while 2 and above use
		/// _merchant instead.
		/// </summary>
		private int _version;

		/// <summary>
		/// Next timestep at which registration with the merchant database is rechecked.
		/// </summary>
		private Timestep _checkIfShouldExistTimestep;
		private MerchantDefinition _merchant;
		/// <summary>
		/// Marks the merchant for removal, which happens in PostUpdate after the update pass.
		/// </summary>
		private bool _done;

		public MerchantEntityLogic(Entity entity, bool serverMode) {
			this._entity = entity;
			this._blob = entity.Blob.FetchBlob("logic");
			this._serverMode = serverMode;
			entity.Controller = new EntityController();
			entity.Inventory = new EntityInventory(entity);
			this._entity.Physics.PriorityChunkRadius(1, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
			this.AnimationFacade = this;
			this.InstinctData = null;
			this._done = false;
		}

		public void Notify(MerchantNotificationType notification, Entity player) {
			this._instinct.Notify(this, player, notification);
		}

		public override void Update(Timestep timestep, EntityUniverseFacade entityUniverseFacade) {
			if(!this._serverMode) {
				throw new Exception();
			}
			this._instinct.Update(this, this._entity, timestep, entityUniverseFacade);
			this._entity.Physics.AddGravity();

			// The recheck runs at most once per 60 seconds of timesteps. The first Update runs it
			// at once because the stored timestep starts null.
			if(this._checkIfShouldExistTimestep.IsNull() || this._checkIfShouldExistTimestep < timestep) {
				this._checkIfShouldExistTimestep = timestep + Constants.TimestepsPerSecond * 60;
				if(!entityUniverseFacade.IsMerchantEntityRegistered(this._entity.Id)) {
					Logger.WriteLine("Removing entity with Id: " + this._entity.Id + " as they were not registered to the merchant database.");
					this._done = true;
				}
			}

			// The iterator moves on before the node is processed, so removing that node does not
			// break the walk.
			var it = this._coroutines.First;
			while(it != null) {
				var node = it;
				it = it.Next;
				// Steps a coroutine repeatedly within one Update until it yields a timestep later
				// than the entity's step or finishes. For example, at step 100, yields of 100 then
				// 130 run two steps now and resume the coroutine at step 130.
				while(true) {
					try {
						if(node.Value.Current > this._entity.Step) {
							break;
						}
						if(!node.Value.MoveNext()) {
							node.Value.Dispose();
							this._coroutines.Remove(node);
							break;
						}
					} catch(Exception e) {
						Logger.LogException("Exception processing merchant coroutine.", e);
						node.Value.Dispose();
						this._coroutines.Remove(node);
						break;
					}
				}
			}
		}

		public override bool DetermineClientSideHeading(EntityUniverseFacade facade, out Heading heading) {
			if(!this._lookAtEntityId.IsNull()) {
				Entity entity;
				if(facade.TryGetEntity(this._lookAtEntityId, out entity)) {
					// For the local player, the client's own eye position is used instead of the
					// synced entity position, so the merchant follows the player without waiting
					// for sync.
					if(ClientContext.PlayerFacade != null && ClientContext.PlayerFacade.IsLocalPlayer(entity) && ClientContext.PlayerFacade.HasPlayerPosition) {
						var dif = ClientContext.PlayerFacade.PlayerEyesPosition - this._entity.EyesPosition();
						heading = Dornenor.Core.Heading.FromVector(dif);
					} else {
						var dif = entity.EyesPosition() - this._entity.EyesPosition();
						heading = Dornenor.Core.Heading.FromVector(dif);
					}
					return true;
				}
			}
			// With no target it returns the fixed heading and false, and the painter then keeps
			// the historical heading.
			heading = Heading();
			return false;
		}

		public override void PostUpdate(Timestep timestep, EntityUniverseFacade entityUniverseFacade) {
			// Removal waits until here, after every entity has run Update.
			if(_done) {
				entityUniverseFacade.RemoveEntity(this._entity.Id);
				Console.WriteLine("Merchantlogic removing entity: " + this._entity.Id);
			}
		}

		public override void Store() {
			if(!this._serverMode) {
				throw new Exception();
			}
			this._blob.SetString("displayName", this._displayName);
			this._blob.SetString("dialogue", this._dialogue);
			this._characterDesign.Store(this._blob.FetchBlob("characterDesign"));
			this._instinct.Store(this, this._blob.FetchBlob("instinct"));
			this.InitialHeading.ToBlob(this._blob.FetchBlob("lookHeading"));
			this._blob.SetDouble("animationJitterFactor", this._animationJitterFactor);
			this._blob.SetLong("lookAtEntityId", this._lookAtEntityId.Id);
			this._blob.SetBool("completeLine", this.CompleteCurrentLine);
		}

		public override void Restore() {
			this._displayName = this._blob.GetString("displayName");
			// The name code is derived rather than stored, e.g. a display name "bob" gives
			// "dornenor.merchant.bob.name".
			this._nameCode = "dornenor.merchant." + this._displayName + ".name";
			this._dialogue = this._blob.GetString("dialogue");
			this._characterDesign.Restore(this._blob.FetchBlob("characterDesign"));
			if(this._serverMode) {
				var instinctBlob = this._blob.FetchBlob("instinct");
				var kindCode = instinctBlob.GetString("kind");
				// When the stored kind differs from the current instinct's kind, the instinct is
				// rebuilt and its state dropped. The version chooses the constructor, as in
				// Construct.
				if(kindCode != this._instinct.Kind()) {

					if((_version < 2)) {
						this._instinct = new MerchantDefaultInstinct(this._dialogue);
					} else {
						this._instinct = new MerchantDefaultInstinct(this._merchant);
					}

					this.InstinctData = null;
				}
				this._instinct.Restore(this, instinctBlob);
			}
			this.InitialHeading = Dornenor.Core.Heading.FromBlob(this._blob.FetchBlob("lookHeading"));
			this._animationJitterFactor = (float)this._blob.GetDouble("animationJitterFactor");
			this._lookAtEntityId = new EntityId(this._blob.GetLong("lookAtEntityId"));
			this.CompleteCurrentLine = this._blob.GetBool("completeLine");
		}

		public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
			this._entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
			// Standing position is optional and only set when the arguments carry it.
			if(arguments.Contains("standingPosition")) this._entity.Physics.StandingPosition = arguments.GetBlob("standingPosition").GetVector3I();

			var heading = arguments.FetchBlob("heading");
			this.InitialHeading = new Heading((float)heading.GetDouble("x", 0.0), (float)heading.GetDouble("y", 0.0));
			this._displayName = arguments.GetString("displayName");
			this._nameCode = "dornenor.merchant." + this._displayName + ".name";

			// A missing version reads as 0, the oldest format.
			_version = (int)arguments.GetLong("version", 0);
			if((_version < 2)) {
				this._dialogue = arguments.GetString("dialogue");
			} else {
				this._dialogue = "";
				this._merchant = GameContext.MerchantDatabase.Get(arguments.GetString("merchantCode"));
			}

			if(this._serverMode) {
				if((_version < 2)) {
					this._instinct = new MerchantDefaultInstinct(this._dialogue);

					//Old instincts had a dialogue code within the yarn file, need to convert.
					//New instincts are either paths to yarn files or raw yarn content.
					if((_version == 0)) {
						// Afterwards the version becomes 1, so a later save stores the converted
						// code and the conversion is not repeated.
						this._dialogue = GameContext.DialogueDatabase.GetDialogueCodeFromFile(this._dialogue);
						_version = 1;
					}
				} else {
					this._instinct = new MerchantDefaultInstinct(this._merchant);
				}
			}

			this._characterDesign.Restore(arguments.FetchBlob("characterDesign"));

			var bodyType = this._characterDesign.ResolveBodyType();
			this._entity.Physics.SetFromBodyType(bodyType);
			this._entity.Physics.AirResistance = Constants.PlayerAirResistance;
			this._entity.Physics.StandingResistance = Constants.PlayerStandingResistance;
			this._entity.Physics.HasPhysics = true;
			this._entity.Physics.PriorityChunkRadius(1, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
			// Random animation speed factor between 0.95 and 1.05, so merchants' animations differ
			// slightly.
			this._animationJitterFactor = GameContext.RandomSource.NextFloat(0.95f, 1.05f);
		}

		public void SetLookAt(EntityId entity) {
			this._lookAtEntityId = entity;
		}

		public Vector3D MouthLocation() {
			// Point on the collision radius in front of the merchant along its heading.
			// ButtLocation is the same point mirrored behind it.
			return this._entity.Physics.Position + this.Heading().ToVector() * this._entity.Physics.CollisionShape.Radius.X;
		}

		public Vector3D ButtLocation() {
			return this._entity.Physics.Position + -this.Heading().ToVector() * this._entity.Physics.CollisionShape.Radius.X;
		}

		public override void Bind() {

		}

		public override bool Interactable() {
			return true;
		}

		public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			// Only a fresh alt press starts dialogue, and the clicker is then recorded for
			// PollWasInteracted.
			if(alt.DownClick) {
				this._instinct.InteractClick(this, entity, entity.Step, facade);
				this._interactedBy.Add(entity.Id);
			}
		}

		public override bool CanChangeActiveItem() {
			return true;
		}

		public override Heading Heading() {
			return this.InitialHeading;
		}

		public CharacterAnimationParameters GetAnimationParameters() {
			return new CharacterAnimationParameters {
				WalkingStrideCycleLength = Constants.PlayerAnimationWalkingStrideCycleLength,
				SwimmingStrideCycleLength = Constants.PlayerAnimationSwimmingStrideCycleLength,
				MaxWalkingSpeed = Constants.PlayerAnimationMaxWalkingSpeed,
				RunningStrideCycleLength = Constants.PlayerAnimationRunningStrideCycleLength,
				MinRunningSpeed = Constants.PlayerAnimationMinRunningSpeed,
				AnimationJitterFactor = this._animationJitterFactor
			};
		}

		public string DisplayName() {
			return this._displayName;
		}

		public Dornenor.Player.CharacterDesign CharacterDesign() {
			return this._characterDesign;
		}

		public Vector3D Position() {
			return this._entity.Physics.Position;
		}

		public Vector3I TileGridPosition() {
			// Floors the lowest corner of the bounding shape onto the tile grid.
			return Vector3I.QhFloor(this._entity.Physics.Position + this._entity.Physics.BoundingShape.Center - this._entity.Physics.BoundingShape.Radius);
		}

		public Vector3D TileGridCornerOffset() {
			var corner = this._entity.Physics.BoundingShape.Radius - this._entity.Physics.BoundingShape.Center;
			// Half the gap between the radius rounded up and the radius itself. For example, a
			// radius X of 0.3 gives (1 - 0.3) / 2 = 0.35; Y is then zeroed so only horizontal
			// centring applies.
			var offset = (Vector3I.QhCeil(this._entity.Physics.BoundingShape.Radius).ToVector3D() - this._entity.Physics.BoundingShape.Radius) / 2.0;
			offset.Y = 0;
			corner += offset;
			return corner;
		}

		public void SetInstinct(IMerchantEntityInstinct instinct, Blob config) {
			this.InstinctData = null;
			this._instinct = instinct;
			this._instinct.Bind(this, config);
		}

		public BoneDefinition BoneDefinition() {
			return GameContext.AnimationDatabase.GetBoneDefinition(this.CharacterDesign().ResolveBodyType().BoneAnimations);
		}

		public double BodyRadius() {
			return this.CharacterDesign().ResolveBodyType().BodyRadius;
		}

		public double ShoulderHeight() {
			return this.CharacterDesign().ResolveBodyType().ShoulderHeight;
		}

		public Vector3I FeetPosition() {
			// Uses the standing tile when known, otherwise the tile one shoulder height below the
			// position.
			if(this._entity.Physics.StandingPosition.HasValue) return this._entity.Physics.StandingPosition.Value;
			else return Vector3I.QhFloor(this._entity.Physics.Position + new Vector3D(0.0, -this.ShoulderHeight(), 0.0));
		}

		public override bool IsPersistent() {
			return true;
		}

		/// <summary>
		/// Mirrors Construct's argument layout under "constructData" so a restore can rebuild
		/// through construction. merchantCode is written only when version exceeds 1, matching
		/// Construct's version 2 branch.
		/// </summary>
		public override void StorePersistenceData(Blob data) {
			var constructData = data.FetchBlob("constructData");
			constructData.FetchBlob("position").SetVector3D(this._entity.Physics.Position);
			constructData.FetchBlob("velocity").SetVector3D(this._entity.Physics.Velocity);
			if(this._entity.Physics.StandingPosition.HasValue) constructData.FetchBlob("standingPosition").SetVector3I(this._entity.Physics.StandingPosition.Value);
			constructData.SetString("displayName", this._displayName);
			constructData.SetString("dialogue", this._dialogue);
			constructData.SetLong("version", this._version);
			if(this._version > 1) constructData.SetString("merchantCode", this._merchant.Code);
			this._characterDesign.StorePersistenceData(constructData.FetchBlob("characterDesign"));
			this._instinct.StorePersistenceData(this, data.FetchBlob("instinct"));
			this.InitialHeading.ToBlob(data.FetchBlob("lookHeading"));
			data.SetDouble("animationJitterFactor", this._animationJitterFactor);
		}

		public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
			// The instinct choice below reads _version and _merchant, so it must come after this
			// construction step.
			this._entity.Construct(data.FetchBlob("constructData"), facade);
			var instinctBlob = data.FetchBlob("instinct");
			if((_version < 2)) {
				this._instinct = new MerchantDefaultInstinct(this._dialogue);
			} else {
				this._instinct = new MerchantDefaultInstinct(this._merchant);
			}
			this.InstinctData = null;
			this._instinct.Restore(this, instinctBlob);
			this.InitialHeading = Dornenor.Core.Heading.FromBlob(data.FetchBlob("lookHeading"));
			this._animationJitterFactor = (float)data.GetDouble("animationJitterFactor");
		}

		public override bool IsCollidable() {
			return true;
		}

		public override void PreUpdate(Timestep timestep, EntityUniverseFacade entityUniverseFacade) {

		}

		public EntityPhysics Physics() {
			return this._entity.Physics;
		}

		public Entity Entity() {
			return this._entity;
		}

		public Timestep GetStep() {
			return this._entity.Step;
		}

		public void Stop() {

		}

		public void ClearInteractions() {
			this._interactedBy.Clear();
		}

		public void Say(string line, NotificationParams args, bool typeWriter, EntityId dialogueTarget) {
			this._entity.SayTranslation(line, args, typeWriter, dialogueTarget);
		}

		public bool PollWasInteracted(EntityId id) {
			// Removes the id, so each recorded click is reported once; PeekWasInteracted checks
			// without consuming it.
			return this._interactedBy.Remove(id);
		}

		public bool PeekWasInteracted(EntityId entityId) {
			return this._interactedBy.Contains(entityId);
		}

		public long Emote(string emote) {
			var config = GameContext.EmoteDatabase.Get(emote);
			// Returns the emote animation's length from the bone definition so a caller can wait
			// that long.
			var duration = this.AnimationFacade.BoneDefinition().AnimationDuration(config.Animation);
			BaseEffects.Emote(this._entity, config);
			return duration;
		}

		public void StartCoroutine(IEnumerator<Timestep> coroutine) {
			this._coroutines.AddLast(coroutine);
		}

		public void RestartCoroutine(IEnumerator<Timestep> coroutine) {
			// Drops all queued coroutines so that only the new one runs.
			this._coroutines.Clear();
			this._coroutines.AddLast(coroutine);
		}

		public string GetNameCode() {
			return this._nameCode;
		}

		public void CompleteDialogueLine() {
			this.CompleteCurrentLine = true;
		}

		public void ClearCompleteDialogueLine() {
			this.CompleteCurrentLine = false;
		}

		public void EngageInPlayerConversation() {
		}

		public void ConcludePlayerConversation() {
			
		}

		public QuestDefinition GetActiveQuest() {
			// Always throws, because merchants give no quests.
			throw new Exception("Merchants currently do not give quests.");
		}

		public IDirectorUniverseFacade GetFacade() {
			return ServerContext.VillageDirector.UniverseFacade;
		}

		public Vector3D NextPathTarget() {
			// Both path targets point at the entity's own mouth location, so there is nowhere to
			// walk.
			return this._entity.MouthLocation();
		}

		public Vector3D PathEndTarget() {
			return this._entity.MouthLocation();
		}

		public Village GetVillage() {
			return ServerContext.VillageDirector.Village;
		}

		public string GetName() {
			return this._nameCode;
		}

		public override string AltInteractVerb() {
			return "controlHint.verb.Talk";
		}

		public string GetCode() {
			return this._nameCode;
		}

		public bool WasViaArrivalQuest() {
			return false;
		}

		public bool HasRequiredQuestsForReputationLevel(ReputationLevel rep, out string[] quests) {
			quests = null;
			return false;
		}

		public bool IsExpired() {
			return this._entity.IsDisposed;
		}

		public bool GetStayingStill() {
			return false;
		}

		public void ResistPushing() {

		}

		public void StopResisting() {

		}

		public void SetHighestReputation(int rep) {
		}

		public void Expire() {
			_done = true;
		}

		public void IgnoreInteractions() {
			_instinct.IgnoreInteractions();
		}

		public void ResumeInteractions() {
			_instinct.ResumeInteractions();
		}

		public bool AcceptsGifts() {
			return false;
		}

		public bool IsVip() {
			// VIP only when a merchant definition exists and has a VIP tile.
			if(this._merchant != null) return this._merchant.VIPMerchantTile != null;
			return false;
		}
	}
}
