/*
 * Acts as the pet's central decision point, run every tick while the pet is idle. It first checks
 * its follow entity, going to a feeder when hungry or following it, then at night moves to sleep,
 * and by day sometimes follows the owner within the wander radius or takes the next kind from the
 * logic's behaviour queue. When the queue is empty it refills and shuffles it. A single randomised
 * deadline in _idleTimer delays each of these switches. Clicks pick a behaviour from hunger and
 * the held item, fall back to petting, and pass the click on to the chosen behaviour.
 */
using System;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates;
using Constants = Dornenor.Core.Constants;

namespace Dornenor.FarmAnimals.Pets {
    public class IdlePetEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        public static string KindCode = "dornenor.petBehaviour.Idle";

        string IFarmAnimalEntityBehaviourBuilder.Kind() {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance() {
            return new IdlePetEntityBehaviour();
        }

        private class IdlePetEntityBehaviour : IFarmAnimalEntityBehaviour {
            /// <summary>
            /// Deadline before the next switch; it is only set while null, so whichever branch sets
            /// it first fixes the wait that every other branch in this object also honours.
            /// </summary>
            private Timestep _idleTimer;

            string IFarmAnimalEntityBehaviour.Kind() {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                // A non-pet throws under a debugger and otherwise falls back to idle.
                var petLogic = logic as PetEntityLogic;
                if (petLogic == null) {
                    if (System.Diagnostics.Debugger.IsAttached) {
                        throw new System.Exception("Using pet behaviours on a non pet is bad!");
                    }
                    else {
                        logic.GoIdleBehaviour();
                    }
                }
                else {
                    var wanderRadius = petLogic.WanderRadius();
                    var wanderCentre = petLogic.WanderCentre;
                    var wanderDiff = wanderCentre - entity.Physics.Position;

                    Entity followEntity;
                    // Only a follow entity beyond the minimum follow distance triggers a reaction;
                    // a closer one falls through to the night and day logic below.
                    if (petLogic.TryGetFollowEntity(facade, out followEntity)) {
                        var followDistance = (followEntity.Physics.Position - entity.Physics.Position).Length();
                        if (followDistance > Constants.PetFollowMinFollowDistance) {
                            if (_idleTimer.IsNull()) {
                                // Waits a random 300 to 600 ms before reacting, so the pet doesn't
                                // jump the moment the followed entity moves off.
                                _idleTimer = timestep + GameContext.RandomSource.Next(300 * Timestep.MicrosecondsPerMillisecond, 600 * Timestep.MicrosecondsPerMillisecond);
                            }
                            if (_idleTimer > timestep) {
                                return;
                            }
                            // Within reach: a hungry pet goes to a feeder within 10 units that
                            // holds its feed kind, otherwise it follows.
                            if (followDistance < petLogic.MaxFollowDistance()) {
                                // enqueue eatAtBowl
                                if (petLogic.Status.IsHungry()) {
                                    var feedKind = logic.FeedKind();
                                    var tile = facade.FindNearestEntityInRange(entity.Physics.Position, 10f, delegate (Entity p) {
                                        var t = (p.Logic as FeederTileStateEntityLogic);
                                        return t != null && t.HoldsFood(feedKind);
                                    });

                                    if (tile != null) {
                                        logic.SwitchBehaviour(EatAtFeederFarmAnimalEntityBehaviourBuilder.Instance());
                                        return;
                                    }
                                }
                                logic.SwitchBehaviour(FollowPetEntityBehaviourBuilder.Instance());
                                return;
                            }
                            // Out of reach, a followed villager is still followed; any other
                            // follow entity falls through to stop-following below.
                            if (petLogic.IsFollowingVillager()) {
                                Logger.WriteLine("Following Owner. But owner too far.");
                                logic.SwitchBehaviour(FollowPetEntityBehaviourBuilder.Instance());
                                return;
                            }
                            petLogic.StopFollowingPlayer();
                            // Follow owner, can't. The owner is too far, which means they teleported. So just stop following.
                        }

                    }
                    else {
                        // No follow entity is found, so any follow state is cleared before the
                        // idle choices.
                        petLogic.StopFollowingPlayer();
                    }

                    // At night, once the 750 to 3000 ms delay has passed, the pet goes to sleep.
                    if (FarmAnimalEntityLogic.IsNight(facade.DayNightCycle())) {
                        // Go To Sleep
                        if (_idleTimer.IsNull()) {
                            _idleTimer = timestep + GameContext.RandomSource.Next(750 * Timestep.MicrosecondsPerMillisecond, 3000 * Timestep.MicrosecondsPerMillisecond);
                        }
                        if (_idleTimer > timestep) {
                            return;
                        }
                        logic.SwitchBehaviour(SleepFarmAnimalEntityBehaviourBuilder.Instance());
                    }
                    else {
                        if (_idleTimer.IsNull()) {
                            _idleTimer = timestep + GameContext.RandomSource.Next(750 * Timestep.MicrosecondsPerMillisecond, 3000 * Timestep.MicrosecondsPerMillisecond);
                        }
                        if (_idleTimer > timestep) {
                            return;
                        }

                        // By day there is a one-in-five chance to follow the owner, but only if
                        // the pet is inside its wander radius and the owner is closer than both
                        // PetRandomFollowMaxDistance and MaxFollowDistance.
                        if (facade.TryGetEntityByGUID(petLogic.Owner, out Entity e)) {
                            double distanceToPlayer = (e.Physics.Position - entity.Physics.Position).Length();
                            if (wanderDiff.Length() < wanderRadius 
                                && distanceToPlayer < Math.Min(Constants.PetRandomFollowMaxDistance, petLogic.MaxFollowDistance())
                                && GameContext.RandomSource.NextFloat(0, 1) < 0.2f) {
                                logic.SwitchBehaviour(FollowRadiusPetEntityBehaviourBuilder.Instance());
                                return;
                            }
                        }

                        string behaviourKind;
                        // An empty queue is refilled from what this species does. Example: a
                        // player-owned pet that grazes and poops but neither lays eggs nor is
                        // sleepy gets 11 entries, 4 of them wandering, so after shuffling
                        // wandering is the most likely pick.
                        if (!logic.TryGetNextBehaviour(out behaviourKind)) {
                            // Shuffle behaviours
                            if (logic.Specification.Template.Grazes) {
                                logic.EnqueueBehaviour(GrazingFarmAnimalEntityBehaviourBuilder.KindCode);
                            }

                            if (logic.Specification.Poops()) {
                                logic.EnqueueBehaviour(PoopingFarmAnimalEntityBehaviourBuilder.KindCode);
                            }

                            if (logic.Specification.LaysEggs()) {
                                logic.EnqueueBehaviour(EggLayingFarmAnimalEntityBehaviourBuilder.KindCode);
                            }

                            if (logic.Specification.Template.IsSleepy) {
                                logic.EnqueueBehaviour(SleepFarmAnimalEntityBehaviourBuilder.KindCode);
                            }

                            if (petLogic.OwnerIsPlayer) {
                                logic.EnqueueBehaviour(EatAtFeederFarmAnimalEntityBehaviourBuilder.KindCode);
                                logic.EnqueueBehaviour(DrinkWaterFarmAnimalEntityBehaviourBuilder.KindCode);
                            }

                            // These seven kinds are enqueued for every pet, which weights the mix
                            // toward wandering.
                            logic.EnqueueBehaviour(LookAtPlayerFarmAnimalEntityBehaviourBuilder.KindCode);
                            
                            logic.EnqueueBehaviour(SitIdlePetEntityBehaviourBuilder.KindCode);
                            logic.EnqueueBehaviour("dornenor.petBehaviour.BegIdle");

                            logic.EnqueueBehaviour("dornenor.petBehaviour.WanderInRadius");
                            logic.EnqueueBehaviour("dornenor.petBehaviour.WanderInRadius");
                            logic.EnqueueBehaviour("dornenor.petBehaviour.WanderInRadius");
                            logic.EnqueueBehaviour("dornenor.petBehaviour.WanderInRadius");

                            logic.ShuffleBehaviourQueue();

                            // Several kinds were just enqueued unconditionally, so failing to take
                            // one here is treated as an error.
                            if (!logic.TryGetNextBehaviour(out behaviourKind)) {
                                throw new Exception();
                            }
                        }
                        // Kinds are stored as strings and turned into a new behaviour object
                        // through the behaviour database.
                        logic.SwitchBehaviour(GameContext.FarmAnimalBehaviourDatabase.Instance(behaviourKind));
                        // Plays a sound only when a random draw from 0 up to FarmAnimalSoundChance
                        // lands on zero.
                        if (GameContext.RandomSource.NextLong(0, Constants.FarmAnimalSoundChance) == 0) {
                            logic.PlaySound(0.5);
                        }
                    }
                }
            }

            /// <summary>
            /// Chooses, in order of priority, eating from the hand, a play behaviour, or petting,
            /// then makes the chosen behaviour current and lets it handle this same click.
            /// </summary>
            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade) {
                IFarmAnimalEntityBehaviour behaviourToSwitchTo = null;
                bool foundBehaviour = false;

                // Can pet be played?

                ItemStack activeItem = interactor.Inventory.ActiveItem();
                // Without a held item, both item checks are skipped and petting is chosen.
                if (!activeItem.IsNull()) {

                    // Can pet eat?
                    if (logic.Status.IsHungry()) {
                        // Each edible item id is spawned and compared with the held item; the
                        // first match picks eating from the hand and plays the feeding emote.
                        foreach (var playId in logic.Specification.Template.EatsItems) {
                            var item = GameContext.ItemDatabase.SpawnItem(playId, null);
                            if (!item.Same(activeItem.Item)) {
                                continue;
                            }
                            behaviourToSwitchTo = EatFromHandFarmAnimalEntityBehaviourBuilder.Instance();
                            BaseEffects.Emote(interactor, GameContext.EmoteDatabase.Get("dornenor.emote.FeedPet"));
                            foundBehaviour = true;
                            break;
                        }
                    }

                    if (!foundBehaviour) {
                        // A play behaviour qualifies only if its builder is registered, implements
                        // IPetPlayable and accepts the held item; kinds with no builder are
                        // skipped.
                        foreach (var playBehaviour in logic.Specification.Template.PlayBehaviours) {
                            IFarmAnimalEntityBehaviourBuilder behaviour;
                            if (!GameContext.FarmAnimalBehaviourDatabase.TryGetBuilder(playBehaviour, out behaviour)) {
                                continue;
                            }
                            var playable = behaviour as IPetPlayable;
                            if (playable != null && playable.CanActivateBehaviour(activeItem.Item)) {
                                behaviourToSwitchTo = GameContext.FarmAnimalBehaviourDatabase.Instance(playBehaviour);
                                foundBehaviour = true;
                                break;
                            }
                        }
                    }
                }

                // Petting is the fallback; the pet's petting delay is set to the length of the
                // interactor's petting emote animation so the two line up.
                if (!foundBehaviour) {
                    behaviourToSwitchTo = PettingFarmAnimalEntityBehaviourBuilder.Instance();
                    var emote = GameContext.EmoteDatabase.Get("dornenor.emote.Petting");
                    BaseEffects.Emote(interactor, emote);
                    var emoteLength = interactor.Logic.AnimationFacade.BoneDefinition().AnimationDuration(emote.Animation);
                    logic.SetPettingDelayLength(emoteLength);
                }

                // The new behaviour is associated with the interactor before it is made current,
                // and its InteractClick result becomes this method's return value.
                behaviourToSwitchTo.Associate(logic, entity, interactor);
                logic.SwitchBehaviour(behaviourToSwitchTo);
                return behaviourToSwitchTo.InteractClick(logic, entity, interactor, step, facade);

            }

            void IFarmAnimalEntityBehaviour.Store(FarmAnimalEntityLogic logic, Blob blob) { }
            void IFarmAnimalEntityBehaviour.StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob) { }
            void IFarmAnimalEntityBehaviour.Restore(FarmAnimalEntityLogic logic, Blob blob) { }

            public bool IsSwitchable() {
                return true;
            }

            public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor) {
            }

            public void Stop(FarmAnimalEntityLogic farmAnimalEntityLogic) {
            }
        }
    }
}
