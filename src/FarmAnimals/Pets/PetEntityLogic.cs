/*
 * Logic for a pet entity, adding to farm animal logic an owning totem, an owner that is a player
 * or a villager, and an optional followed player. Construct reads the blob written at spawn, while
 * Store/Restore and StorePersistenceData save these fields. On the first Update, a pet whose
 * specification is not NpcPet despawns if its totem entity cannot be found. Villager-owned pets
 * have their status pushed to the extremes on construction and on each day advance. Player pets
 * lose affection on days they are not petted and are sent back to their totem. Behaviours use the
 * follow, wander and emote helpers here.
 */
using System;
using System.Linq;
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Rendering;

namespace Dornenor.FarmAnimals.Pets
{
    public class PetEntityLogic : FarmAnimalEntityLogic
    {
        /// <summary>
        /// Id of the pet's totem entity. Update checks once that it still exists.
        /// </summary>
        private EntityId _totem = EntityId.NullEntityId;

        private Vector3D _wanderCentre = Vector3D.Zero;

        public EntityId Totem { get { return this._totem; } }
        public Vector3D WanderCentre { get { return this._wanderCentre; } set { this._wanderCentre = value; } }

        public string Owner;
        public bool OwnerIsPlayer { get; private set; }
        public bool AlwaysFollowOwner { get; private set; }

        /// <summary>
        /// Player the pet follows on request, where the null id means none. This is separate from
        /// AlwaysFollowOwner, which makes a villager-owned pet follow its villager.
        /// </summary>
        private EntityId _followingPlayer = EntityId.NullEntityId;
        /// <summary>
        /// Set to true each time a player newly becomes the followee.
        /// </summary>
        public bool HeadTowardsFollowee = false;

        /// <summary>
        /// Makes the totem existence check run only on the first update.
        /// </summary>
        private bool _checkedForPetHouse;

        public PetEntityLogic(Entity entity) : base(entity)
        {
            Status = new PetStatus();
        }

        public override void Update(Timestep timestep, EntityUniverseFacade entityUniverseFacade)
        {
            if (!_checkedForPetHouse)
            {
                Entity totem;
                if (!Specification.NpcPet && !entityUniverseFacade.TryGetEntity(this._totem, out totem))
                {
                    Despawn();
                }

                _checkedForPetHouse = true;
            }
            base.Update(timestep, entityUniverseFacade);
        }

        public override void Store()
        {
            Blob.SetLong("totemId", this._totem.Id);

            Blob.SetString("owner", this.Owner);
            // Store writes AlwaysFollowOwner under "followingOwner", while construction and
            // persistence use "alwaysFollowOwner". Restore reads the same "followingOwner" key.
            Blob.SetBool("followingOwner", this.AlwaysFollowOwner);
            Blob.SetBool("ownerIsPlayer", this.OwnerIsPlayer);

            base.Store();
        }

        public override void Restore()
        {
            // The stored long is assigned straight to the EntityId field.
            this._totem = Blob.GetLong("totemId");

            this.Owner = Blob.GetString("owner");
            this.AlwaysFollowOwner = Blob.GetBool("followingOwner");
            this.OwnerIsPlayer = Blob.GetBool("ownerIsPlayer");

            base.Restore();
        }

        protected override void RestoreSpecification()
        {
            // Reuses the existing specification object when there is one, and constructs a new one
            // otherwise.
            Specification = PetSpecification.Restore((PetSpecification)Specification, Blob.GetBlob("specification"));
        }

        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
        {
            base.Construct(arguments, entityUniverseFacade);

            this._totem = arguments.GetLong("totemId");

            this.Owner = arguments.GetString("owner");

            
            // Blobs that carry ownerIsPlayer take the flag directly. alwaysFollowOwner defaults to
            // true for villager owners and to false for player owners.
            if (arguments.Contains("ownerIsPlayer"))
            {
                this.OwnerIsPlayer = arguments.GetBool("ownerIsPlayer");
                this.AlwaysFollowOwner = arguments.GetBool("alwaysFollowOwner", !this.OwnerIsPlayer);
            }
            else // Backwards compat
            {
                // Blobs without the flag infer ownership: an owner code found in the villager
                // definition database means a villager owner, and anything else a player.
                VillagerDefinition villagerDefinition;
                this.OwnerIsPlayer = !ServerContext.VillagerDefinitionDatabase.TryGet(this.Owner, out villagerDefinition);
                AlwaysFollowOwner = arguments.GetBool("alwaysFollowOwner", !this.OwnerIsPlayer);
            }

            // Falls back to the entity's current physics position when no wander centre was
            // stored.
            this._wanderCentre = arguments.Contains("wanderCentre") ? arguments.GetBlob("wanderCentre").GetVector3D() : Entity.Physics.Position;
            // Villager-owned pets get +999 to mood, health and affection and -999 to hunger and
            // poops.
            if (!this.OwnerIsPlayer)
            {
                this.Status.AdjustMood(999);
                this.Status.AdjustHealth(999);
                this.Status.AdjustHunger(-999);
                this.Status.AdjustPoops(-999);
                ((PetStatus)Status).AdjustAffection(999);
            }
        }

        protected override void ConstructSpecification(Blob arguments)
        {
            Specification = PetSpecification.Construct(arguments.FetchBlob("specification"));
        }

        public override void StorePersistenceData(Blob data)
        {
            var constructData = data.FetchBlob("constructData");
            constructData.SetLong("totemId", this._totem.Id);
            constructData.SetString("owner", this.Owner);
            constructData.FetchBlob("wanderCentre").SetVector3D(this._wanderCentre);
            // Writes a version number of 2 and both owner flags, under the keys Construct checks
            // for.
            constructData.SetLong("version", 2);
            constructData.SetBool("ownerIsPlayer", OwnerIsPlayer);
            constructData.SetBool("alwaysFollowOwner", AlwaysFollowOwner);
            base.StorePersistenceData(data);
        }

        public override void SetPettedToday(Entity interactor)
        {
            // Affection rises by one only on the first petting of a day, checked before the base
            // marks the pet as petted.
            if (!this.IsPettedToday())
                ((PetStatus)Status).AdjustAffection(1);
            base.SetPettedToday(interactor);
        }


        /// <summary>
        /// Does nothing for pets that always follow their owner, or for interactors without player
        /// logic. A pet with no followee starts following the interactor, and the current followee
        /// toggles following off. Another player takes over only if they are the owner. For
        /// example, if player A is followed and owner B interacts, B becomes the followee. If
        /// non-owner C interacts instead, nothing changes.
        /// </summary>
        public void ToggleFollowingPlayer(Entity interactor)
        {
            if (this.AlwaysFollowOwner)
                return;

            var logic = interactor.PlayerEntityLogic;

            if (logic != null)
            {
                if (this._followingPlayer.IsNull())
                {
                    this._followingPlayer = interactor.Id;
                    this.HeadTowardsFollowee = true;
                }
                else if (this._followingPlayer == interactor.Id)
                {
                    this._followingPlayer = EntityId.NullEntityId;
                }
                else if (logic.Uid() == Owner)
                {
                    this._followingPlayer = interactor.Id;
                    this.HeadTowardsFollowee = true;
                }

                // When following stops, the wander area is recentred on where the pet stands.
                if (this._followingPlayer.IsNull())
                    this._wanderCentre = Entity.Physics.Position;
            }
        }

#region Api

        public override bool IsWalkingDeflected()
        {
            // Being pushed always counts as deflection. Otherwise the X deviation must exceed the
            // pet wander angle limit.
            if (Pushed)
                return true;
            return Math.Abs(Entity.Physics.Deviation.X) > Constants.PetWanderDeviationMaxAngle;
        }

        public float WanderRadius()
        {
            return ((PetSpecificationTemplate)this.Specification.Template).WanderRadius;
        }

        public float MaxFollowDistance()
        {
            return ((PetSpecificationTemplate)this.Specification.Template).MaxFollowDistance;
        }

        public bool IsAtHome(Entity home)
        {
            // The pet counts as at home when within WanderRadius of the home entity, boundary
            // included.
            return (home.Physics.Position - Entity.Physics.Position).Length() <= this.WanderRadius();
        }

        public bool IsFollowingSomeone()
        {
            // The first part reduces to !OwnerIsPlayer && AlwaysFollowOwner, so this is true for
            // villager pets that always follow, or whenever a player followee is set.
            return !(this.OwnerIsPlayer || !this.AlwaysFollowOwner) || this._followingPlayer.IsNull() == false;
        }

        public bool IsFollowingVillager()
        {
            return (!this.OwnerIsPlayer && this.AlwaysFollowOwner);
        }

        /// <summary>
        /// Pets that always follow a villager look up their owner in the village by code and never
        /// fall back to a player. Other pets look up the stored player id, and an id that no longer
        /// resolves is cleared before returning false.
        /// </summary>
        public bool TryGetFollowEntity(EntityUniverseFacade facade, out Entity entity)
        {
            if (!this.OwnerIsPlayer && this.AlwaysFollowOwner)
            {
                Villager villager;
                if (ServerContext.VillageDirector.Village.TryGetVillagerByCode(this.Owner, out villager))
                {
                    entity = villager.Entity();
                    return true;
                }
                else
                {
                    entity = null;
                    return false;
                }
            }

            if (this._followingPlayer.IsNull())
            {
                entity = null;
                return false;
            }
            else if (facade.TryGetEntity(this._followingPlayer, out entity))
            {
                return true;
            }

            this._followingPlayer = EntityId.NullEntityId;
            return false;
        }

        /// <summary>
        /// Ends a follow only when the interactor is the current followee, and returns whether it
        /// did.
        /// </summary>
        public bool TryEndFollowingPlayer(Entity interactor)
        {
            var logic = interactor.PlayerEntityLogic;
            if (logic != null && (logic.PlayerEntity.Id == this._followingPlayer))
            {
                this._followingPlayer = EntityId.NullEntityId;
                return true;
            }
            return false;
        }

        public void StopFollowingPlayer()
        {
            this._followingPlayer = EntityId.NullEntityId;
        }

        /// <summary>
        /// Switches to a new follow behaviour instance and hands it back to the caller.
        /// </summary>
        public IFarmAnimalEntityBehaviour GoFollowBehaviour()
        {
            var behaviour = FollowPetEntityBehaviourBuilder.Instance();
            this.SwitchBehaviour(behaviour);
            return behaviour;
        }

        /// <summary>
        /// Picks a random begging emote and appends the postfix only when both are non-empty.
        /// Returns the emote id, or 0 when the template lists no begging emotes. The rolling,
        /// sitting and pick-up variants below follow the same steps.
        /// </summary>
        public long DoBeggingEffects(string postfix = null)
        {
            var emote = ((PetSpecification)this.Specification).PickBeggingEmote(GameContext.RandomSource);
            if (!string.IsNullOrEmpty(emote) && !string.IsNullOrEmpty(postfix))
                emote += postfix;
            var emoteId = string.IsNullOrEmpty(emote) ? 0 : this.Emote(emote);
            return emoteId;
        }

        public long DoRollingEffects(string postfix = null)
        {
            var emote = ((PetSpecification)this.Specification).PickRollingEmote(GameContext.RandomSource);
            if (!string.IsNullOrEmpty(emote) && !string.IsNullOrEmpty(postfix))
                emote += postfix;
            var emoteId = string.IsNullOrEmpty(emote) ? 0 : this.Emote(emote);
            return emoteId;
        }

        public long DoSittingEffects(string postfix = null)
        {
            var emote = ((PetSpecification)this.Specification).PickSittingEmote(GameContext.RandomSource);
            if (!string.IsNullOrEmpty(emote) && !string.IsNullOrEmpty(postfix))
                emote += postfix;
            var emoteResult = string.IsNullOrEmpty(emote) ? 0 : this.Emote(emote);
            return emoteResult;
        }

        public long DoPickUpEffects(string postfix = null)
        {
            var emote = ((PetSpecification)this.Specification).PickPickUpEmote(GameContext.RandomSource);
            if (!string.IsNullOrEmpty(emote) && !string.IsNullOrEmpty(postfix))
                emote += postfix;
            var emoteResult = string.IsNullOrEmpty(emote) ? 0 : this.Emote(emote);
            return emoteResult;
        }

        /// <summary>
        /// Only a player pet that follows no one and whose status wants to give a gift can succeed,
        /// and then only when the roll from Next(4) is below 1.
        /// </summary>
        public bool FoundGift()
        {
            if (!this.OwnerIsPlayer) // Villager pets should never bring gifts
                return false;

            if (IsFollowingSomeone()) // Don't go off and find presents if they're following you, that sounds shady
                return false;

            if (!((PetStatus)Status).WantsToGiveGift())
                return false;

            int roll = GameContext.RandomSource.Next(4);
            return (roll < 1);
        }

        public string GetPetTreasure()
        {
            return ((PetSpecification) this.Specification).GetTreasurePool();
        }
        
        public void DropItem(ItemStack stack, EntityUniverseFacade facade, Vector3D velocity)
        {
            // Spawns the stack as a dropped item at the pet's position with the given velocity,
            // pointed along the pet's heading, then plays the drop effect.
            ItemEntityBuilder.SpawnDroppedItem(Entity, facade, stack, this.Entity.Physics.Position, velocity, this.Heading().ToVector(), SpawnDroppedFlags.None);
            BaseEffects.DropItemEffect(Entity);
        }

        public override void PerformDayAdvance(Timestep timestep, EntityUniverseFacade facade)
        {
            // Villager pets are reset to the extreme status values each day. They skip the base
            // day advance, the petting check and the return home.
            if (!this.OwnerIsPlayer)
            {
                this.Status.AdjustMood(999);
                this.Status.AdjustHealth(999);
                this.Status.AdjustPoops(-999);
                this.Status.AdjustHunger(-999);
                ((PetStatus)Status).AdjustAffection(999);
                
            }
            else
            {
                // Affection drops by one on any day the pet was not petted, and the flag is then
                // cleared for the next day.
                if (!this.IsPettedToday())
                    ((PetStatus)Status).AdjustAffection(-1);
                this.ClearPettedToday();
                base.PerformDayAdvance(timestep, facade);
                Entity home;
                // A pet away from its totem and not following anyone is teleported to the totem,
                // with its wander area recentred there. If the totem is not found, the pet stays
                // where it is.
                if (facade.TryGetEntity(this.Totem, out home))
                {
                    if (!this.IsAtHome(home) && !this.IsFollowingSomeone())
                    {
                        this.Entity.Physics.Teleport(home.Physics.Position);
                        WanderCentre = home.Physics.Position;
                    }
                }
                // Every player-owned pet ends the day in idle behaviour.
                GoIdleBehaviour();
            }
        }

        #endregion
    }
}
