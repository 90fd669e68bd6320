/*
 * Runs a farm animal entity: each Update hands control to the current behaviour object, then
 * applies gravity and walking intent and pushes the animal away from overlapping animals, players
 * and doors. A recorded day number lets the status advance once per in-game day after the
 * transition phase, changing health, mood, hunger and produce counts before the animal goes idle.
 * Behaviours are swapped only through SwitchBehaviour, which passes a shared blob from the old
 * behaviour to the new one. Live state goes to the entity's logic blob, guarded by a revision
 * number in Store and Restore; persistence uses a separate blob whose constructData section holds
 * the keys Construct reads.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.Expressions;
using Dornenor.Gfx;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.Sky;
using Dornenor.TileStates;
using Logger = Plukit.Base.Logger;

namespace Dornenor.FarmAnimals {
    /// <summary>
    /// Also serves as the animation facade, so the renderer gets the bone definition and animation
    /// parameters from the animal's current design.
    /// </summary>
    public class FarmAnimalEntityLogic : EntityLogic, IEntityAnimationFacade {

        /// <summary>
        /// The owning entity; its Physics is driven directly by Update, the walking helpers and
        /// Jump.
        /// </summary>
        protected readonly Entity Entity;

        /// <summary>
        /// The "logic" sub-blob of the entity blob, fetched once in the constructor; Store writes
        /// it and Restore reads it back, and SwitchBehaviour uses its "behaviour" child to hand
        /// state between behaviours.
        /// </summary>
        protected readonly Blob Blob;

        /// <summary>
        /// Assigning through the property marks the logic dirty, so any behaviour switch is written
        /// on the next Store.
        /// </summary>
        private IFarmAnimalEntityBehaviour _behaviour;
        protected IFarmAnimalEntityBehaviour Behaviour {
            get {
                return this._behaviour;
            }
            set {

                this._behaviour = value;
                this._needsStore = true;
            }

        }

        /// <summary>
        /// Heading is written on every Store, outside the revision check, so it is not tied to
        /// _needsStore.
        /// </summary>
        private Heading _heading;

        private FarmAnimalSpecification _specification;
        public FarmAnimalSpecification Specification {
            get {
                return this._specification;
            }
            set {

                this._specification = value;
                this._needsStore = true;
            }
        }
        public AnimalStatus Status { get; protected set; }
        public long PettingDelayLength { get; private set; }

        /// <summary>
        /// Used as a stack: EnqueueBehaviour adds at the end and TryGetNextBehaviour takes from the
        /// end.
        /// </summary>
        private readonly List<string> _behaviourQueue = new List<string>();
        /// <summary>
        /// Cleared at the start of each Update and set by WalkTowards, so walking intent lasts only
        /// for the update in which the behaviour asked for it.
        /// </summary>
        private bool _walking;

        /// <summary>
        /// Entity the animal faces on the client; the null id means it keeps its own heading.
        /// </summary>
        private EntityId _lookAtEntityId;

        /// <summary>
        /// Eye model saved before the last face change; StopFaceExpression puts it back.
        /// </summary>
        private string _prevExpression;

        private string _prevNudeExpression;

        /// <summary>
        /// Step at which a timed expression ends; Timestep.Null means none is running.
        /// </summary>
        private Timestep _expressionTimeout;

        public AnimationDatabase.ParamAnimation ParamAnimation;

        /// <summary>
        /// Set by CallbackCollider during the range scan in Update and read by IsWalkingDeflected.
        /// </summary>
        protected bool Pushed;

        /// <summary>
        /// Day number of the last day advance; -1 means none has been recorded yet, so the first
        /// day seen is stored without advancing the status.
        /// </summary>
        private int _prevNightDay = -1;
        /// <summary>
        /// Whether the animal got its once-per-day mood bonus from petting; cleared by
        /// PerformDayAdvance.
        /// </summary>
        private bool _petted;

        /// <summary>
        /// Night lasts until half of the general dawn phase, set once in the static constructor.
        /// </summary>
        private static float AnimalDawnPhase { get; set; }


        /// <summary>
        /// Once set, Update does nothing and every PostUpdate asks the universe to remove the
        /// entity.
        /// </summary>
        private bool _despawn;
        /// <summary>
        /// Chooses the resisted push force from the template instead of the normal one when the
        /// animal is pushed.
        /// </summary>
        private bool _pushResistance;

        /// <summary>
        /// Collision vector for the current update; reset before each range scan.
        /// </summary>
        private Vector3D _summedPushVector;

        /// <summary>
        /// Created once, so each Update passes the same delegate to the range scan instead of
        /// converting the method group again.
        /// </summary>
        private readonly Action<Entity> _callbackCollider;

        static FarmAnimalEntityLogic() {
            AnimalDawnPhase = Constants.DawnPhase / 2f;
        }

        public FarmAnimalEntityLogic(Entity entity) {

            // Uses the "logic" sub-blob of the entity, so this state stays apart from the physics
            // data in the same entity blob.
            this.Blob = entity.Blob.FetchBlob("logic");
            this.Entity = entity;


            // Asks physics to keep chunks within radius 1 of the animal loaded, with the null id
            // as the related entity.
            this.Entity.Physics.PriorityChunkRadius(1, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
            this._callbackCollider = CallbackCollider;
            this.Status = new AnimalStatus();
        }

        internal static bool IsNight(DayNightCycle cycle) {
            // Phase wraps around the day: night is any phase after sundown or before
            // AnimalDawnPhase, so both ends of the cycle count.
            return cycle.Phase > Constants.SundownPhase || cycle.Phase < AnimalDawnPhase;
        }

        /// <summary>
        /// Same day check as in Update, run on demand; here a behaviour that is not switchable
        /// stops the advance before the day is even read, unless the animal is a pet.
        /// </summary>
        public void ForceMidnightBehaviour(EntityUniverseFacade entityUniverseFacade) {
            if (!this.Behaviour.IsSwitchable() && !(this is Pets.PetEntityLogic)) {
                return;
            }

            DayNightCycle dayNightCycle = entityUniverseFacade.DayNightCycle();
            int day = dayNightCycle.Day;
            // Already advanced for this day; repeat calls on the same day do nothing.
            if (day == this._prevNightDay) {
                return;
            }
            // The day number changes before the transition phase, so the advance waits until the
            // phase reaches it.
            if (dayNightCycle.Phase < Constants.TransitionPhase) {
                return;
            }

            // On the first day seen (-1) only the day is recorded; an advance needs a previous
            // day.
            if (this._prevNightDay != -1) {
                this.PerformDayAdvance(entityUniverseFacade.Step, entityUniverseFacade);
            }
            this._prevNightDay = day;
            this._needsStore = true;
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade entityUniverseFacade) {
        }

        /// <summary>
        /// Each step: optional day advance, behaviour update, expression timeout, gravity and
        /// walking intent, then pushes from overlapping entities.
        /// </summary>
        public override void Update(Timestep timestep, EntityUniverseFacade entityUniverseFacade) {
            if (this._despawn) {
                return;
            }

            DayNightCycle dayNightCycle = entityUniverseFacade.DayNightCycle();
            int day = dayNightCycle.Day;
            // Runs at most once per day number: a busy behaviour that is not switchable delays the
            // advance to a later update on the same day, while pets advance regardless of
            // behaviour.
            if (day != this._prevNightDay) {
                if (dayNightCycle.Phase >= Constants.TransitionPhase) {
                    if (this.Behaviour.IsSwitchable() || this is Pets.PetEntityLogic) {
                        if (this._prevNightDay != -1) {
                            this.PerformDayAdvance(entityUniverseFacade.Step, entityUniverseFacade);
                        }
                        this._prevNightDay = day;
                        this._needsStore = true;
                    }
                }
            }

            // Reset before the behaviour runs; WalkTowards inside Behaviour.Update sets it again
            // if the animal should move.
            this._walking = false;
            this.Behaviour.Update(this, this.Entity, timestep, entityUniverseFacade);

            // Ends a timed expression once its step is reached and restores the saved eye models.
            if (this._expressionTimeout != Timestep.Null && timestep >= this._expressionTimeout) {
                this.StopFaceExpression();
            }

            this.Entity.Physics.AddGravity();
            // Without a walk request this update, intent velocity is set to zero so the animal
            // stops instead of sliding on with last update's intent.
            if (!this._walking) {
                this.Entity.Physics.ApplyIntentVelocity2D(Vector2D.Zero);
            }

            this.Pushed = false;

            // The range scan runs only when stuck deflection is not suppressed; while it is, no
            // pushes are applied and Pushed stays false.
            if (!this.Entity.Physics.SuppressStuckDeflection) {
                _summedPushVector = Vector3D.Zero;
                // Visits entities within 4 units; CallbackCollider may set Pushed and the push
                // vector.
                entityUniverseFacade.ForAllEntitiesInRange(Entity.Physics.Position, 4f, _callbackCollider);

                if (this.Pushed) {
                    // Keeps the direction and limits the length to at most 1: a vector of length
                    // 0.4 stays 0.4, one of length 3 becomes a unit vector. Pushed is only set
                    // with a non-zero vector, so Normalized never sees zero here.
                    this._summedPushVector = this._summedPushVector.Normalized() * Math.Min(1, this._summedPushVector.Length());
                    // Force comes from the template, the resisted value while push resistance is
                    // on (set by PushResist or GoDespawnBehaviour).
                    this.Entity.Physics.ApplyPush(this._summedPushVector, this._pushResistance ? this.Specification.Template.ResistedPushedForce : this.Specification.Template.PushedForce);
                }
            }
        }

        /// <summary>
        /// A well-fed animal ignores feeders; otherwise it switches to eating at a feeder unless
        /// already doing so, so repeat notices don't restart the behaviour.
        /// </summary>
        public void NotifyFoodAvailable() {
            if (this.Status.IsWellFed()) {
                return;
            }
            if (this.Behaviour == null || this.Behaviour.Kind() != EatAtFeederFarmAnimalEntityBehaviourBuilder.KindCode) {
                this.SwitchBehaviour(EatAtFeederFarmAnimalEntityBehaviourBuilder.Instance());
            }
        }

        /// <summary>
        /// Only throwables marked for pet fetching switch the animal to fetching; any other item is
        /// ignored.
        /// </summary>
        public void NotifyBallThrown(Entity thrower, Item item) {
            ThrowableComponent throwable = item.Configuration.Components.GetOrDefault<ThrowableComponent>();
            if (throwable != null) {
                if (throwable.WillPetFetch()) {
                    this.SwitchBehaviour(Pets.FetchPetEntityBehaviourBuilder.InteractorInstance(thrower));

                    return;
                }
            }
        }

        /// <summary>
        /// Range-scan callback: skips itself and any entity that is not another animal, a player or
        /// a door.
        /// </summary>
        private void CallbackCollider(Entity collider) {
            if (collider == Entity) {
                return;
            }

            DoorTileStateEntityLogic doorTileStateEntityLogic = collider.DoorTileStateEntityLogic;

            if (collider.FarmAnimalEntityLogic == null && collider.PlayerEntityLogic == null && doorTileStateEntityLogic == null) {
                return;
            }

            Vector3D collidesVector;
            // For animals and players a push happens only on real shape overlap; the vector is the
            // offset from the collider to this animal, passed through X0Z.
            if (doorTileStateEntityLogic == null) {
                if (!Entity.Physics.Collides(collider.Physics.CollisionShape.Translate(collider.Physics.Position))) {
                    return;
                }

                collidesVector = (Entity.Physics.Position - collider.Physics.Position).X0Z();
            } else {
                // The cast is on this animal's own logic, so a pet following someone is not pushed
                // by doors.
                Pets.PetEntityLogic otherPet = (Entity.FarmAnimalEntityLogic as Pets.PetEntityLogic);
                if (otherPet != null && otherPet.IsFollowingSomeone()) {
                    return;
                }
                // Door shapes are placed at the door tile location rather than the entity
                // position; a zero normal means no contact.
                collidesVector = Entity.Physics.CollidesNormal(collider.Physics.CollisionShape.Translate(doorTileStateEntityLogic.Location.ToVector3D()));
                if (collidesVector == Vector3D.Zero) {
                    return;
                }
            }

            if (collidesVector != Vector3D.Zero) {
                // Each hit replaces the vector, so after the scan it holds the last collider found
                // that touches the animal.
                _summedPushVector = collidesVector;
                Pushed = true;
            }
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade entityUniverseFacade) {
            if (this._despawn) {
                entityUniverseFacade.RemoveEntity(Entity.Id);
            }
        }

        /// <summary>
        /// Writes the revisioned state only when something changed, bumping the revision that
        /// Restore compares; heading is written every time.
        /// </summary>
        public override void Store() {
            // Status keeps its own dirty flag; it is folded into _needsStore so a status change
            // alone also bumps the revision.
            if (Status.NeedsStore) {
                Status.NeedsStore = false;
                this._needsStore = true;
            }
            if (this._needsStore) {
                this._needsStore = false;
                this._revision++;
                this.Blob.SetLong("revision", this._revision);

                // Behaviour kind is written before the behaviour's own data, so Restore can build
                // the right behaviour before it reads that data.
                this.Specification.Store(this.Blob.FetchBlob("specification"));
                this.Blob.SetString("name", this.Specification.Name);
                this.Blob.SetString("eyes", this.Specification.CharacterDesign.Eyes.Model);
                this.Blob.SetString("nudeEyes", this.Specification.NudeCharacterDesign.Eyes.Model);
                this.Blob.SetString("behaviourKind", this.Behaviour.Kind());
                this.Behaviour.Store(this, this.Blob.FetchBlob("behaviour"));
                this.Blob.SetLong("lookAtEntityId", this._lookAtEntityId.Id);
                this.Blob.SetLong("prevDay", this._prevNightDay);
                this.Status.Store(this.Blob.FetchBlob("status"));
            }

            this.Blob.SetDouble("headingX", this._heading.X);
            this.Blob.SetDouble("headingY", this._heading.Y);
        }

        /// <summary>
        /// First call builds the specification from the blob and throws if that fails; later calls
        /// re-read the revisioned state only when the stored revision differs from the one last
        /// read.
        /// </summary>
        public override void Restore() {
            if (this.Specification == null) {
                this.RestoreSpecification();
                if (this.Specification == null) {
                    throw new Exception("Failed to restore FarmAnimalEntityLogic: " + this.Entity.Id);
                }

                if (!this.Specification.Template.ParamAnimation.IsNullOrEmpty()) {
                    this.ParamAnimation = GameContext.AnimationDatabase.GetParamAnimation(this.Specification.Template.ParamAnimation);
                }
            }

            // A missing revision reads as -1, which differs from the starting revision of 0, so
            // the block still runs.
            int rev = (int)this.Blob.GetLong("revision", -1);
            if (rev != this._revision) {
                this._revision = rev;

                this.Specification.Name = this.Blob.GetString("name", this.Specification.Name);
                this.Specification.CharacterDesign.Eyes.Model = this.Blob.GetString("eyes", this.Specification.CharacterDesign.Eyes.Model);
                this.Specification.NudeCharacterDesign.Eyes.Model = this.Blob.GetString("nudeEyes", this.Specification.CharacterDesign.Eyes.Model);
                string behaviourKind = this.Blob.GetString("behaviourKind");
                // The behaviour is rebuilt only when the stored kind differs from the current one;
                // otherwise the existing object just restores its data.
                if (this.Behaviour == null || behaviourKind != this.Behaviour.Kind()) {
                    // Both midnight kinds are replaced by the idle behaviour when read back.
                    if (behaviourKind == "dornenor.farmAnimalBehaviour.Midnight" || behaviourKind == "dornenor.petBehaviour.Midnight") {
                        this.Behaviour = GameContext.FarmAnimalBehaviourDatabase.Instance(IdleFarmAnimalEntityBehaviourBuilder.KindCode);
                    } else {
                        this.Behaviour = GameContext.FarmAnimalBehaviourDatabase.Instance(behaviourKind);
                    }
                }
                this.Behaviour.Restore(this, this.Blob.GetBlob("behaviour"));
                this._lookAtEntityId = new EntityId(this.Blob.GetLong("lookAtEntityId"));
                this._prevNightDay = (int)this.Blob.GetLong("prevDay");
                this.Status.Restore(this.Blob.FetchBlob("status"));
            }

            // Heading is read on every Restore, matching Store writing it on every call.
            this._heading.X = (float)this.Blob.GetDouble("headingX", 0);
            this._heading.Y = (float)this.Blob.GetDouble("headingY", 0);
        }

        /// <summary>
        /// Virtual so derived logic can restore a different specification from the same blob key.
        /// </summary>
        protected virtual void RestoreSpecification() {
            this.Specification = FarmAnimalSpecification.Restore(this.Specification, this.Blob.GetBlob("specification"));
        }

        /// <summary>
        /// Builds a new animal from spawn arguments: specification, optional starting stats,
        /// expressions, random heading, physics setup and a spawn behaviour.
        /// </summary>
        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
            this.ConstructSpecification(arguments);
            if (arguments.Contains("stats")) {
                this.Status.Restore(arguments.GetBlob("stats"));
            }

            if (!this.Specification.Template.ParamAnimation.IsNullOrEmpty()) {
                this.ParamAnimation = GameContext.AnimationDatabase.GetParamAnimation(this.Specification.Template.ParamAnimation);
            }

            this._prevExpression = arguments.GetString("prevExpression", "");
            this._prevNudeExpression = arguments.GetString("prevNudeExpression", "");
            // A timeout one step in the past means the first Update normally finds it already
            // reached and calls StopFaceExpression, putting back the eye models saved by the last
            // SetFaceExpression, which is the one in SwitchBehaviour at the end of Construct.
            this._expressionTimeout = entityUniverseFacade.Step - 1;
            // Without both saved expressions, a Normal face is chosen now so that the saved models
            // are filled in.
            if (string.IsNullOrEmpty(this._prevExpression) || string.IsNullOrEmpty(this._prevNudeExpression)) {
                this.SetFaceExpression(GameContext.RandomSource, Moods.Normal);
            }
            // A random 2D vector scaled by pi; X becomes the heading X and Y is shrunk by 0.01, so
            // Y stays close to zero.
            Vector2D headingVector = GameContext.RandomSource.NextVector2D() * Math.PI;
            this._heading = new Heading((float)headingVector.X, (float)headingVector.Y * 0.01f);

            // Position and velocity sub-blobs are required here; StorePersistenceData writes both
            // into constructData.
            this.Entity.Physics.Construct(arguments.GetBlob("position").GetVector3D(), arguments.GetBlob("velocity").GetVector3D());
            this.Entity.Physics.SetFromBodyType(this.Specification.CharacterDesign.ResolveBodyType());
            this.Entity.Physics.AirResistance = this.Specification.Template.AirResistance;
            this.Entity.Physics.StandingResistance = this.Specification.Template.StandingResistance;
            this.Entity.Physics.HasPhysics = true;
            this.Entity.Physics.SuppressStuckDeflection = false;
            // Marks physics for storage after its construction and settings above.
            this.Entity.Physics.NeedsStorage();

            // Starts with a behaviour kind picked at random by the specification.
            this.SwitchBehaviour(GameContext.FarmAnimalBehaviourDatabase.Instance(this.Specification.PickSpawnBehaviourKind(GameContext.RandomSource)));
        }

        /// <summary>
        /// Virtual so derived logic can build its own specification from the arguments.
        /// </summary>
        protected virtual void ConstructSpecification(Blob arguments) {
            this.Specification = FarmAnimalSpecification.Construct(arguments.GetBlob("specification"));
        }

        public override void Bind() {
        }

        public override bool Interactable() {
            return true;
        }

        /// <summary>
        /// Only an alt down-click counts; the current behaviour gets the click first.
        /// </summary>
        public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
            if (!alt.DownClick) {
                return;
            }

            // Stops if the behaviour handled the click, or if it cannot be switched so the animal
            // must not be sent idle.
            if (this.Behaviour.InteractClick(this, this.Entity, entity, entity.Step, facade) || !this.Behaviour.IsSwitchable()) {
                return;
            }

            // Otherwise the animal goes idle and the click is given again to the new idle
            // behaviour.
            this.GoIdleBehaviour();

            this.Behaviour.InteractClick(this, this.Entity, entity, entity.Step, facade);
        }

        /// <summary>
        /// Checks run in a fixed order and the first that matches decides the key, so hunger
        /// outranks health, and health outranks every mood.
        /// </summary>
        public string GetInteractionNotification() {
            if (Status.IsHungry()) {
                return "dornenor.notifications.farmAnimal.Hungry";
            } else if (!this.Status.IsHealthy()) {
                return "dornenor.notifications.farmAnimal.BadHealth";
            } else if (Status.IsInHorribleMood()) {
                return "dornenor.notifications.farmAnimal.HorribleMood";
            } else if (Status.IsInBadMood()) {
                return "dornenor.notifications.farmAnimal.Grumpy";
            } else if (Status.IsInGreatMood()) {
                return "dornenor.notifications.farmAnimal.SuperHappy";
            } else if (Status.IsInGoodMood()) {
                return "dornenor.notifications.farmAnimal.Happy";
            } else {
                return "dornenor.notifications.farmAnimal.Content";
            }
        }

        /// <summary>
        /// Always throws; callers must not ask this of a farm animal.
        /// </summary>
        public override bool CanChangeActiveItem() {
            throw new InvalidOperationException();
        }

        public override Heading Heading() {
            return this._heading;
        }

        /// <summary>
        /// Bone definition follows the current design, so a shorn wool animal uses the nude body
        /// type.
        /// </summary>
        BoneDefinition IEntityAnimationFacade.BoneDefinition() {
            return GameContext.AnimationDatabase.GetBoneDefinition(CharacterDesign().ResolveBodyType().BoneAnimations);
        }

        public CharacterAnimationParameters GetAnimationParameters() {
            return this.Specification.AnimationParameters;
        }

        public string DisplayName() {
            return this.Specification.Name;
        }

        /// <summary>
        /// Marks dirty so the new name is written on the next Store.
        /// </summary>
        public virtual void Rename(string newName, EntityUniverseFacade facade) {
            this.Specification.Name = newName;
            this._needsStore = true;
        }


        /// <summary>
        /// Saves the current eye models before picking a new face, so StopFaceExpression can return
        /// to them; it sets no timeout.
        /// </summary>
        internal void SetFaceExpression(DeterministicRandom random, Moods mood) {
            this._prevExpression = Specification.CharacterDesign.Eyes.Model;
            this._prevNudeExpression = Specification.NudeCharacterDesign.Eyes.Model;
            this.Specification.SetFaceMood(this.Specification.Template, random, mood);
            this._needsStore = true;
        }

        /// <summary>
        /// Sets a timed face for the given mood, then picks a separate expression from the
        /// template's list for that mood and shows it only if the expression database knows it.
        /// </summary>
        internal void PlayPettedExpression(DeterministicRandom random, Moods mood, Timestep step) {
            this._needsStore = true;
            // The face lasts until this step, when Update calls StopFaceExpression.
            this._expressionTimeout = step + Constants.MaxFarmAnimalExpressionTime;
            this._prevExpression = Specification.CharacterDesign.Eyes.Model;
            this._prevNudeExpression = Specification.NudeCharacterDesign.Eyes.Model;
            this.Specification.SetFaceMood(this.Specification.Template, random, mood);

            string expressionGroup;
            string expressionChosen;

            Specification.Template.Expressions.TryPickMood(mood, random, out expressionGroup, out expressionChosen, Specification.CharacterDesign.Model.Model);
            ExpressionDefinition expressionDef;
            if (GameContext.ExpressionDatabase.TryGetExpression(expressionChosen, out expressionDef)) {
                BaseEffects.Expression(Entity, expressionChosen, Constants.DefaultExpressionDisplaySeconds);
            }
        }

        /// <summary>
        /// Like PlayPettedExpression but the mood comes from the status, and the expression shown
        /// is the one returned by SetFaceMood.
        /// </summary>
        internal void StartExprsesion(DeterministicRandom random, Timestep step) {
            this._needsStore = true;
            this._expressionTimeout = step + Constants.MaxFarmAnimalExpressionTime;
            this._prevExpression = Specification.CharacterDesign.Eyes.Model;
            this._prevNudeExpression = Specification.NudeCharacterDesign.Eyes.Model;
            string expression = this.Specification.SetFaceMood(this.Specification.Template, random, this.Status.GetMood());

            ExpressionDefinition expressionDef;

            if (GameContext.ExpressionDatabase.TryGetExpression(expression, out expressionDef)) {
                BaseEffects.Expression(Entity, expression, Constants.DefaultExpressionDisplaySeconds);
            }
        }

        /// <summary>
        /// Puts back the eye models saved before the last face change and clears the timeout so
        /// Update stops checking it.
        /// </summary>
        internal void StopFaceExpression() {
            this._needsStore = true;
            this._expressionTimeout = Timestep.Null;
            Specification.CharacterDesign.Eyes.Model = this._prevExpression;
            Specification.NudeCharacterDesign.Eyes.Model = this._prevNudeExpression;
        }

        /// <summary>
        /// A wool producer without wool uses the nude design; all other animals use the normal one.
        /// </summary>
        public CharacterDesign CharacterDesign() {
            if (this.Specification.ProducesWool() && !this.Status.HasWool()) {
                return this.Specification.NudeCharacterDesign;
            } else {
                return this.Specification.CharacterDesign;
            }
        }

        /// <summary>
        /// Starts true, so the first Store writes the full state even when nothing has been set
        /// yet.
        /// </summary>
        private bool _needsStore = true;
        private long _revision = 0;
        /// <summary>
        /// Stops the old behaviour and stores its state into the shared "behaviour" blob, resets
        /// the face to Normal, then lets the new behaviour restore from that same blob, so it reads
        /// whatever the old one left there.
        /// </summary>
        public void SwitchBehaviour(IFarmAnimalEntityBehaviour behaviour) {
            if (this.Behaviour != null) {
                this.Behaviour.Stop(this);
            }

            if (this.Behaviour != null) {
                this.Behaviour.Store(this, this.Blob.FetchBlob("behaviour"));
            }

            this.SetFaceExpression(GameContext.RandomSource, Moods.Normal);

            this.Behaviour = behaviour;
            this.Behaviour.Restore(this, this.Blob.FetchBlob("behaviour"));
        }

        public void Jump() {
            // Jumps only when not moving upward and standing on something, so no force is stacked
            // mid-air.
            if (this.Entity.Physics.Velocity.Y <= 0 && this.Entity.Physics.StandingPosition.HasValue) {
                this.Entity.Physics.AddForce(new Vector3D(0, this.Specification.Template.JumpForce, 0));
            }
        }

        /// <summary>
        /// Returns the emote's animation duration, or 0 when no happy emote is picked; the happy
        /// sound plays in both cases.
        /// </summary>
        public long DoHappyEffects() {
            string emote = this.Specification.PickHappyEmote(GameContext.RandomSource);

            long time = string.IsNullOrEmpty(emote) ? 0 : this.Emote(emote);

            this.PlayHappySound();
            return time;
        }

        /// <summary>
        /// A volume of -1 is passed on as is to the sound effect.
        /// </summary>
        private void PlayHappySound(double volume = -1) {
            string sound = this.Specification.PickHappySound(GameContext.RandomSource);
            if (!string.IsNullOrEmpty(sound)) {
                BaseEffects.PlaySound(this.Entity, sound, volume);
            }
        }

        /// <summary>
        /// Same as DoHappyEffects with unhappy emote and sound.
        /// </summary>
        public long DoUnhappyEffects() {
            string emote = this.Specification.PickUnhappyEmote(GameContext.RandomSource);

            long time = string.IsNullOrEmpty(emote) ? 0 : this.Emote(emote);

            this.PlaySadSound();

            return time;
        }

        /// <summary>
        /// Animals not in a good mood play the unhappy sound.
        /// </summary>
        public void PlaySound(double volume = -1) {
            if (this.Status.IsInGoodMood()) {
                this.PlayHappySound(volume);
            } else {
                this.PlaySadSound(volume);
            }
        }

        private void PlaySadSound(double volume = -1) {
            string sound = this.Specification.PickUnhappySound(GameContext.RandomSource);
            if (!string.IsNullOrEmpty(sound)) {
                BaseEffects.PlaySound(this.Entity, sound, volume);
            }
        }

        /// <summary>
        /// The postfix is added only when an emote was picked; with no emote the duration falls
        /// back to 100 milliseconds' worth of timesteps.
        /// </summary>
        public long DoEatingEffects(string postfix = null) {
            string emote = this.Specification.PickEatingEmote(GameContext.RandomSource);

            if (!string.IsNullOrEmpty(emote) && !string.IsNullOrEmpty(postfix)) {
                emote += postfix;
            }

            long time = string.IsNullOrEmpty(emote) ? (Constants.TimestepsPerMilliSecond * 100) : this.Emote(emote);

            return time;
        }

        /// <summary>
        /// Duration is read from the bone definition of the current design's body type, so shorn
        /// and woolly forms can give different lengths.
        /// </summary>
        public long Emote(string emote) {
            EmoteConfiguration emoteConfiguration = GameContext.EmoteDatabase.Get(emote);
            long time = GameContext.AnimationDatabase.GetBoneDefinition(CharacterDesign().ResolveBodyType().BoneAnimations).AnimationDuration(emoteConfiguration.Animation);
            BaseEffects.Emote(this.Entity, emoteConfiguration);
            return time;
        }

        /// <summary>
        /// Clears the look target and push resistance before switching to a random idle kind;
        /// returns the new behaviour.
        /// </summary>
        public virtual IFarmAnimalEntityBehaviour GoIdleBehaviour() {
            this.SetHeading(this.Heading().X_());
            this.SetLookAt(EntityId.NullEntityId);
            _pushResistance = false;
            this.SwitchBehaviour(GameContext.FarmAnimalBehaviourDatabase.Instance(this.Specification.PickIdleBehaviourKind(GameContext.RandomSource)));
            return this.Behaviour;
        }

        public void WalkTowards(Heading heading) {
            // Intent velocity is the heading's XZ direction times the template speed; it stays in
            // effect only for the current Update.
            this.Entity.Physics.ApplyIntentVelocity2D(heading.ToVector().XZ() * this.Specification.Template.MovementVelocity);
            this._walking = true;
        }

        /// <summary>
        /// Scales the template speed by the factor, e.g. 0.5 walks at half speed.
        /// </summary>
        public void WalkTowards(Heading heading, double speed) {
            this.Entity.Physics.ApplyIntentVelocity2D(heading.ToVector().XZ() * this.Specification.Template.MovementVelocity * speed);
            this._walking = true;
        }

        public void SetHeading(Heading heading) {
            this._heading = heading;
        }

        /// <summary>
        /// Marks dirty only on a real change, so repeat calls with the same id don't bump the
        /// revision.
        /// </summary>
        public void SetLookAt(EntityId entity) {
            if (this._lookAtEntityId != entity) {
                this._lookAtEntityId = entity;
                this._needsStore = true;
            }
        }

        /// <summary>
        /// On the client, faces the look target when it is found; for the local player it uses the
        /// player position from the player facade when one is known.
        /// </summary>
        public override bool DetermineClientSideHeading(EntityUniverseFacade facade, out Heading heading) {
            if (!this._lookAtEntityId.IsNull()) {
                if (facade.TryGetEntity(this._lookAtEntityId, out Entity entity)) {
                    if (ClientContext.PlayerFacade != null && ClientContext.PlayerFacade.IsLocalPlayer(entity) && ClientContext.PlayerFacade.PlayerPosition.HasValue) {
                        Vector3D distance = ClientContext.PlayerFacade.PlayerPosition.Value - this.Entity.Physics.Position;
                        heading = Core.Heading.FromVector(distance);
                    } else {
                        Vector3D distance = entity.Physics.Position - this.Entity.Physics.Position;
                        heading = Core.Heading.FromVector(distance);
                    }
                    return true;
                }
            }

            // With no target, or the target not found, returns the stored heading and false.
            heading = this.Heading();
            return false;
        }

        /// <summary>
        /// Milkable needs a milk producer with milk in stock and a switchable behaviour.
        /// </summary>
        public bool IsMilkable() {
            if (!this.Specification.ProducesMilk()) {
                return false;
            } else if (!Status.HasMilk()) {
                return false;
            } else if (!this.Behaviour.IsSwitchable()) {
                return false;
            } else {
                return true;
            }
        }

        /// <summary>
        /// Only valid when the animal is not milkable, otherwise it throws; a busy behaviour is
        /// reported first, then hunger, health and mood in that order.
        /// </summary>
        public string GetNotMilkableNotification() {
            if (this.IsMilkable()) {
                throw new Exception();
            }

            if (!this.Behaviour.IsSwitchable()) {
                if (this.Behaviour.Kind() == SleepFarmAnimalEntityBehaviourBuilder.KindCode) {
                    return "dornenor.notifications.farmAnimal.Sleeping";
                } else if (this.Behaviour.Kind() == CatatonicFarmAnimalEntityBehaviourBuilder.KindCode) {
                    return "dornenor.notifications.farmAnimal.Catatonic";
                } else {
                    return "dornenor.notifications.farmAnimal.Busy";
                }
            } else if (this.Status.IsHungry()) {
                return "dornenor.notifications.farmAnimal.Hungry";
            } else if (!this.Status.IsHealthy()) {
                return "dornenor.notifications.farmAnimal.BadHealth";
            } else if (Status.IsInHorribleMood()) {
                return "dornenor.notifications.farmAnimal.HorribleMood";
            } else if (this.Status.IsInGoodMood() || this.Status.IsInIndifferentMood()) {
                return "dornenor.notifications.farmAnimal.HasNoMilk";
            } else {
                return "dornenor.notifications.farmAnimal.Grumpy";
            }
        }

        /// <summary>
        /// Throws unless IsMilkable; the link to the milker is made after the switch, so it reaches
        /// the new milking behaviour.
        /// </summary>
        public void StartMilking(Entity entity) {
            if (!this.IsMilkable()) {
                throw new Exception();
            }

            this.SwitchBehaviour(GameContext.FarmAnimalBehaviourDatabase.Instance(this.Specification.PickMilkingBehaviourKind(GameContext.RandomSource)));
            this.Behaviour.Associate(this, this.Entity, entity);
        }

        /// <summary>
        /// Takes one milk from the status before spawning, so it is spent even when no item is
        /// spawned.
        /// </summary>
        public void SpawnMilk(Entity entity, EntityUniverseFacade facade) {
            this.Status.AdjustMilks(-1);

            Item item = GameContext.ItemDatabase.SpawnItem(this.Specification.PickMilkItem(GameContext.RandomSource), Item.NullItem);
            if (item != Item.NullItem) {
                bool entityIsLucky = entity.PlayerEntityLogic != null && entity.PlayerEntityLogic.StatusManager.HasEffect(PlayerStatusEffects.Lucky);
                bool entityIsUnlucky = entity.PlayerEntityLogic != null && entity.PlayerEntityLogic.StatusManager.HasEffect(PlayerStatusEffects.Unlucky);
                // Random.Next(100) gives 0 to 99, so each roll succeeds with the constant as a
                // percent chance. Lucky adds one to the stack, unlucky takes one away so the count
                // becomes 0, and with both effects only the bonus roll is made at half the chance
                // by integer division, e.g. 25 becomes 12.
                int adjustedAmount = 0;
                if (entityIsLucky && entityIsUnlucky) {
                    if (GameContext.RandomSource.Next(100) < Constants.LuckyUnluckyDropChancePercent / 2) {
                        adjustedAmount++;
                    }
                } else {
                    if (entityIsLucky && GameContext.RandomSource.Next(100) < Constants.LuckyUnluckyDropChancePercent) {
                        adjustedAmount++;
                    } else if (entityIsUnlucky && GameContext.RandomSource.Next(100) < Constants.LuckyUnluckyDropChancePercent) {
                        adjustedAmount--;
                    }
                }

                ItemEntityBuilder.SpawnDroppedItem(entity, facade, new ItemStack(item, 1 + adjustedAmount), this.Entity.Physics.Position, this.Entity.Physics.Velocity, Vector3D.Zero, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.AttemptPickup);
            }
        }

        /// <summary>
        /// Shearable needs a wool producer with wool and a switchable behaviour.
        /// </summary>
        public bool IsShearable() {
            if (!this.Specification.ProducesWool()) {
                return false;
            } else if (!Status.HasWool()) {
                return false;
            } else if (!this.Behaviour.IsSwitchable()) {
                return false;
            } else {
                return true;
            }
        }

        /// <summary>
        /// Only valid when the animal is not shearable, otherwise it throws; the order of checks
        /// matches GetNotMilkableNotification.
        /// </summary>
        public string GetNotShearableNotification() {
            if (this.IsShearable()) {
                throw new Exception();
            }

            if (!this.Behaviour.IsSwitchable()) {
                if (this.Behaviour.Kind() == SleepFarmAnimalEntityBehaviourBuilder.KindCode) {
                    return "dornenor.notifications.farmAnimal.Sleeping";
                } else if (this.Behaviour.Kind() == CatatonicFarmAnimalEntityBehaviourBuilder.KindCode) {
                    return "dornenor.notifications.farmAnimal.Catatonic";
                } else {
                    return "dornenor.notifications.farmAnimal.Busy";
                }
            } else if (Status.IsHungry()) {
                return "dornenor.notifications.farmAnimal.Hungry";
            } else if (!this.Status.IsHealthy()) {
                return "dornenor.notifications.farmAnimal.BadHealth";
            } else if (Status.IsInHorribleMood()) {
                return "dornenor.notifications.farmAnimal.HorribleMood";
            } else if (this.Status.IsInGoodMood() || this.Status.IsInIndifferentMood()) {
                return "dornenor.notifications.farmAnimal.HasNoWool";
            } else {
                return "dornenor.notifications.farmAnimal.Grumpy";
            }
        }

        /// <summary>
        /// Throws unless IsShearable; the shearer is linked after the switch, so it reaches the
        /// shearing behaviour.
        /// </summary>
        public void StartShearing(Entity entity) {
            if (!this.IsShearable()) {
                throw new Exception();
            }

            this.SwitchBehaviour(GameContext.FarmAnimalBehaviourDatabase.Instance(this.Specification.PickShearingBehaviourKind(GameContext.RandomSource)));
            this.Behaviour.Associate(this, this.Entity, entity);
        }

        /// <summary>
        /// Returns without effect when there is no wool; otherwise takes one and drops it with the
        /// same luck rules as SpawnMilk.
        /// </summary>
        public void SpawnWool(Entity entity, EntityUniverseFacade facade) {
            if (!Status.HasWool()) {
                return;
            }

            this.Status.AdjustWools(-1);

            Item item = GameContext.ItemDatabase.SpawnItem(this.Specification.PickWoolItem(GameContext.RandomSource), Item.NullItem);
            if (item != Item.NullItem) {
                bool entityIsLucky = entity.PlayerEntityLogic != null && entity.PlayerEntityLogic.StatusManager.HasEffect(PlayerStatusEffects.Lucky);
                bool entityIsUnlucky = entity.PlayerEntityLogic != null && entity.PlayerEntityLogic.StatusManager.HasEffect(PlayerStatusEffects.Unlucky);
                int adjustedAmount = 0;
                if (entityIsLucky && entityIsUnlucky) {
                    if (GameContext.RandomSource.Next(100) < Constants.LuckyUnluckyDropChancePercent / 2) {
                        adjustedAmount++;
                    }
                } else {
                    if (entityIsLucky && GameContext.RandomSource.Next(100) < Constants.LuckyUnluckyDropChancePercent) {
                        adjustedAmount++;
                    } else if (entityIsUnlucky && GameContext.RandomSource.Next(100) < Constants.LuckyUnluckyDropChancePercent) {
                        adjustedAmount--;
                    }
                }

                ItemEntityBuilder.SpawnDroppedItem(entity, facade, new ItemStack(item, 1 + adjustedAmount), this.Entity.Physics.Position, this.Entity.Physics.Velocity, Vector3D.Zero, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.AttemptPickup);
            }
        }

        /// <summary>
        /// True only for animals whose specification poops and whose status holds at least one.
        /// </summary>
        public bool HasPoop() {
            return this.Specification.Poops() && this.Status.HasPoop();
        }

        public bool HasEgg() {
            return this.Specification.LaysEggs() && this.Status.HasEgg();
        }

        /// <summary>
        /// Only a switchable behaviour is interrupted; the unhappy behaviour is linked to the
        /// trigger before the switch, unlike StartMilking, which links after it.
        /// </summary>
        public void FailEmoteIfIdle(Entity trigger) {
            if (this.Behaviour.IsSwitchable()) {
                IFarmAnimalEntityBehaviour unhappyBehaviour = GameContext.FarmAnimalBehaviourDatabase.Instance(this.Specification.PickUnhappyBehaviourKind(GameContext.RandomSource));
                unhappyBehaviour.Associate(this, this.Entity, trigger);
                this.SwitchBehaviour(unhappyBehaviour);
            }
        }

        /// <summary>
        /// Writes and marks physics for storage only on a real change.
        /// </summary>
        public void SetSuppressStuckDeflection(bool b) {
            if (this.Entity.Physics.SuppressStuckDeflection != b) {
                this.Entity.Physics.SuppressStuckDeflection = b;
                this.Entity.Physics.NeedsStorage();
            }
        }

        /// <summary>
        /// Deflected when pushed during this Update or when the physics deviation X exceeds the
        /// wander limit in either direction.
        /// </summary>
        public virtual bool IsWalkingDeflected() {
            if (this.Pushed) {
                return true;
            } else if (Math.Abs(this.Entity.Physics.Deviation.X) > Constants.FarmAnimalWanderDeviationMaxAngle) {
                return true;
            } else {
                return false;
            }
        }

        public bool IsPettedToday() {
            return this._petted;
        }

        /// <summary>
        /// Mood rises by one only on the first petting of the day; later pettings just keep the
        /// flag set.
        /// </summary>
        public virtual void SetPettedToday(Entity interactor) {
            if (!this._petted) {
                this.Status.AdjustMood(1);
            }
            this._petted = true;
        }

        public void ClearPettedToday() {
            this._petted = false;
        }

        /// <summary>
        /// Despawn waits until the behaviour is switchable and the status asks for it.
        /// </summary>
        public bool IsDespawnable() {
            return this.Behaviour.IsSwitchable() && this.Status.ShouldDespawn();
        }

        /// <summary>
        /// Like GoIdleBehaviour but turns push resistance on, so the animal is harder to shove
        /// while leaving.
        /// </summary>
        public void GoDespawnBehaviour() {
            this.SetHeading(this.Heading().X_());
            this.SetLookAt(EntityId.NullEntityId);
            _pushResistance = true;
            this.SwitchBehaviour(GameContext.FarmAnimalBehaviourDatabase.Instance(this.Specification.PickDespawnBehaviourKind(GameContext.RandomSource)));
        }

        /// <summary>
        /// Only sets a flag; Update stops running and PostUpdate removes the entity.
        /// </summary>
        public void Despawn() {
            this._despawn = true;
        }

        public override bool IsPersistent() {
            return true;
        }

        /// <summary>
        /// The constructData section holds the keys Construct reads (specification, position,
        /// velocity, expressions); behaviour, heading, day, petting and status are saved beside it.
        /// </summary>
        public override void StorePersistenceData(Blob data) {
            Blob constructBlob = data.FetchBlob("constructData");
            this.Specification.StorePersistenceData(constructBlob.FetchBlob("specification"));
            constructBlob.FetchBlob("position").SetVector3D(this.Entity.Physics.Position);
            constructBlob.FetchBlob("velocity").SetVector3D(this.Entity.Physics.Velocity);
            constructBlob.SetString("prevExpression", this._prevExpression);
            constructBlob.SetString("prevNudeExpression", this._prevNudeExpression);

            data.SetString("behaviourKind", this.Behaviour.Kind());
            this.Behaviour.StorePersistenceData(this, data.FetchBlob("behaviour"));
            this._heading.ToBlob(data.FetchBlob("heading"));
            data.SetLong("prevDay", this._prevNightDay);
            data.SetBool("petted", this._petted);
            Status.StorePersistenceData(data.FetchBlob("status"));
        }

        /// <summary>
        /// Rebuilds the entity from constructData, then restores the rest from the persisted blob.
        /// </summary>
        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
            this.Entity.Construct(data.FetchBlob("constructData"), facade);
            // A model not in the template's list is replaced with the first entry; nude models are
            // checked only when the template has any.
            if (!this.Specification.Template.Models.Contains(this.Specification.CharacterDesign.Model.Model)) {
                this.Specification.CharacterDesign.Model.Model = this.Specification.Template.Models[0]; // If the model somehow isn't in the template, just pick the first;
            }
            if (this.Specification.Template.NudeModels.Count > 0) if (!this.Specification.Template.NudeModels.Contains(this.Specification.NudeCharacterDesign.Model.Model)) {
                    this.Specification.NudeCharacterDesign.Model.Model = this.Specification.Template.NudeModels[0]; // If the model somehow isn't in the template, just pick the first;
                }
            string behaviourKind = data.GetString("behaviourKind");
            IFarmAnimalEntityBehaviour behaviour;
            // An unknown behaviour kind makes the database throw; the animal falls back to a
            // random idle behaviour.
            try {
                behaviour = GameContext.FarmAnimalBehaviourDatabase.Instance(behaviourKind);
            } catch (Exception) {
                Logger.WriteLine("Missing farm animal behaviour with code: " + behaviourKind + ". Setting farm animal back to idle.");
                behaviour = GameContext.FarmAnimalBehaviourDatabase.Instance(this.Specification.PickIdleBehaviourKind(GameContext.RandomSource));
            }
            this.SwitchBehaviour(behaviour);
            // SwitchBehaviour has already restored from the logic blob; this second Restore
            // applies the persisted behaviour data over it.
            this.Behaviour.Restore(this, data.GetBlob("behaviour"));
            this._heading = Core.Heading.FromBlob(data.GetBlob("heading"));
            // A missing day reads as -1, so the first day after loading is recorded without a
            // status advance.
            this._prevNightDay = (int)data.GetLong("prevDay", -1);
            this._petted = data.GetBool("petted", false);
            this.Status.Restore(data.FetchBlob("status"));
            this.Entity.Physics.SuppressStuckDeflection = false;
            // Forces the next Store to write the full restored state.
            this._needsStore = true;
        }

        public override bool IsCollidable() {
            return true;
        }

        /// <summary>
        /// Sets the flag read in Update to use the resisted push force; GoIdleBehaviour and
        /// StopPushResist clear it.
        /// </summary>
        public void PushResist() {
            _pushResistance = true;
        }
        public void StopPushResist() {
            _pushResistance = false;
        }

        public string GetBehaviourKind() {
            return this.Behaviour.Kind();
        }

        /// <summary>
        /// Takes one poop from the status first, so the count drops even when the specification
        /// doesn't poop and no item is returned.
        /// </summary>
        public Item ExpelPoop() {
            if (!Status.HasPoop()) {
                return Item.NullItem;
            }

            this.Status.AdjustPoops(-1);

            if (!this.Specification.Poops()) {
                return Item.NullItem;
            }
            return GameContext.ItemDatabase.SpawnItem(this.Specification.PickPoopItem(GameContext.RandomSource), null);
        }

        /// <summary>
        /// Same order as ExpelPoop: the egg count drops before the specification is checked.
        /// </summary>
        public Item ExpelEgg() {
            if (!Status.HasEgg()) {
                return Item.NullItem;
            }

            this.Status.AdjustEggs(-1);

            if (!this.Specification.LaysEggs()) {
                return Item.NullItem;
            }
            return GameContext.ItemDatabase.SpawnItem(this.Specification.PickEggItem(GameContext.RandomSource), null);
        }

        public string FeedKind() {
            return this.Specification.Template.FeedKind;
        }

        /// <summary>
        /// Runs once per day. Hungry: health -1 and mood -1, plus another mood -1 if now unhealthy,
        /// so a hungry animal that turns unhealthy loses 2 mood. Fed: health +1, and mood +1 if
        /// healthy, hunger is 0 and mood not bad.
        /// </summary>
        public virtual void PerformDayAdvance(Timestep timestep, EntityUniverseFacade facade) {
            if (this.Status.IsHungry()) {
                this.Status.AdjustHealth(-1);

                this.Status.AdjustMood(-1);
                if (!this.Status.IsHealthy()) {
                    this.Status.AdjustMood(-1);
                }
            } else {
                this.Status.AdjustHealth(1);
                if (this.Status.IsHealthy() && this.Status.Hunger == 0 && !Status.IsInBadMood()) {
                    this.Status.AdjustMood(1);
                }
            }

            // Hunger grows every day; feeding elsewhere must lower it to avoid the hungry branch
            // next day.
            this.Status.AdjustHunger(1);

            // Only good mood adds produce. Each of milk, wool and eggs makes its own roll in great
            // mood: a 10% chance of +2, else +1. Poop always gets +1.
            if (this.Status.IsInGoodMood()) {
                bool isGreat = this.Status.IsInGreatMood();
                if (isGreat && GameContext.RandomSource.NextDouble() < 0.1) {
                    this.Status.AdjustMilks(2);
                } else {
                    this.Status.AdjustMilks(1);
                }

                if (isGreat && GameContext.RandomSource.NextDouble() < 0.1) {
                    this.Status.AdjustWools(2);
                } else {
                    this.Status.AdjustWools(1);
                }

                if (isGreat && GameContext.RandomSource.NextDouble() < 0.1) {
                    this.Status.AdjustEggs(2);
                } else {
                    this.Status.AdjustEggs(1);
                }

                this.Status.AdjustPoops(1);
            }

            this.ClearPettedToday();

            // Every day advance ends by sending the animal idle, which also clears its look target
            // and push resistance.
            this.GoIdleBehaviour();
        }

        /// <summary>
        /// Stores a length for later use by petting code; nothing here reads it.
        /// </summary>
        public void SetPettingDelayLength(long animTime) {
            this.PettingDelayLength = animTime;
        }

        /// <summary>
        /// Pops the most recently added kind, so the queue runs last-in-first-out unless shuffled;
        /// returns false with null when empty.
        /// </summary>
        public bool TryGetNextBehaviour(out string behaviour) {
            behaviour = null;
            if (this._behaviourQueue.Count == 0) {
                return false;
            }

            behaviour = this._behaviourQueue.Last();
            this._behaviourQueue.RemoveAt(this._behaviourQueue.Count - 1);

            return true;
        }

        public void EnqueueBehaviour(string behaviour) {
            this._behaviourQueue.Add(behaviour);
        }

        /// <summary>
        /// Randomizes order with the shared random source, so the next pop is random.
        /// </summary>
        public void ShuffleBehaviourQueue() {
            this._behaviourQueue.Shuffle(GameContext.RandomSource);
        }

        public override string AltInteractVerb() {
            return "controlHint.verb.Check";
        }
    }
}
