/*
 * Keeps a pet sitting as a step-by-step state machine. The pet plays ".begin", then repeats
 * ".loop" a random number of times, ends with ".end" and goes idle. While sitting it may play a
 * sound or, now and then, turn to look at a nearby player, villager, merchant or farm animal.
 * Sitting ends early when the follow entity moves away or someone clicks the pet. A click is only
 * recorded in _interactor at first; when the end effects finish, it is passed on to the idle
 * behaviour that takes over.
 */
using System;
using System.Diagnostics;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals.Pets {
    public class SitIdlePetEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        public const string KindCode = "dornenor.petBehaviour.SitIdle";

        string IFarmAnimalEntityBehaviourBuilder.Kind() {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance() {
            return new SitIdlePetEntityBehaviour();
        }

        public static IFarmAnimalEntityBehaviour Instance() {
            return new SitIdlePetEntityBehaviour();
        }

        private class SitIdlePetEntityBehaviour : IFarmAnimalEntityBehaviour {
            /// <summary>
            /// Current step; returning true runs the newly stored step within the same tick.
            /// </summary>
            private Func<PetEntityLogic, Entity, Timestep, EntityUniverseFacade, bool> _state;
            private Timestep _timeout;
            /// <summary>
            /// Set by InteractClick; a non-null id makes the next step cut sitting short and later
            /// forwards the click.
            /// </summary>
            private EntityId _interactor;

            private Entity _lookAtTarget;

            /// <summary>
            /// Loops left before the pet may stop; on zero it stops with a chance of one in three,
            /// or draws a new count.
            /// </summary>
            private float _loopsBeforeNextChange;

            private const int MinIdleLoops = 4;
            private const int MaxIdleLoops = 9;

            /// <summary>
            /// One buffer shared by every instance for the nearby-entity search; the lock stops two
            /// pets from filling it at once.
            /// </summary>
            private static Lyst<Entity> _spareEntities = new Lyst<Entity>();

            string IFarmAnimalEntityBehaviour.Kind() {
                return KindCode;
            }

            /// <summary>
            /// The first call starts at StartUpdate, and a non-pet throws under a debugger and
            /// otherwise goes idle.
            /// </summary>
            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                if (_state == null) {
                    _state = StartUpdate;
                }

                var petlLogic = logic as PetEntityLogic;
                if (petlLogic == null) {
                    if (System.Diagnostics.Debugger.IsAttached) {
                        throw new System.Exception("Attempting to call pet behaviour on a non pet!");
                    }
                    else {
                        logic.GoIdleBehaviour();
                    }
                }
                else {
                    while (_state(petlLogic, entity, timestep, facade)) { }
                }
            }

            private bool StartUpdate(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                _timeout = timestep + logic.DoSittingEffects(".begin");
                _state = SitBegin;
                return true;
            }

            private bool SitBegin(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                if (timestep <= _timeout) {
                    return false;
                }

                // A click during the begin effects skips looping and goes to the end effects,
                // returning false so the end wait is checked from the next tick.
                if (!_interactor.IsNull()) {
                    _timeout = timestep + logic.DoSittingEffects(".end");
                    _state = SittingEnd;
                    return false;
                }
                
                _timeout = timestep + logic.DoSittingEffects(".loop");
                _loopsBeforeNextChange = GameContext.RandomSource.Next(MinIdleLoops, MaxIdleLoops);
                _state = SittingLoop;
                return true;
            }

            private bool SittingLoop(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                Entity followEntity;
                if (logic.TryGetFollowEntity(facade, out followEntity)) {
                    // A follow entity beyond the minimum follow distance ends sitting so the idle
                    // behaviour can go after it; this check runs before the loop timeout.
                    if ((followEntity.Physics.Position - entity.Physics.Position).Length() > Constants.PetFollowMinFollowDistance) {
                        _timeout = timestep + logic.DoSittingEffects(".end");
                        _state = SittingEnd;
                        return true;
                    }
                }
                if (!_interactor.IsNull()) {
                    _timeout = timestep + logic.DoSittingEffects(".end");
                    _state = SittingEnd;
                    return false;
                }
                // Until the current loop effect finishes, nothing else happens this tick.
                if (timestep <= _timeout) {
                    return false;
                }
                
                if (GameContext.RandomSource.NextLong(0, Constants.FarmAnimalSoundChance) == 0) {
                    logic.PlaySound(0.5);
                }

                // Example: starting at 4, four finished loops count down to 0, and the next
                // finished loop either ends sitting or draws a new count between MinIdleLoops and
                // MaxIdleLoops.
                if (_loopsBeforeNextChange <= 0) {
                    if (GameContext.RandomSource.Next(3) == 0) {
                        _timeout = timestep + logic.DoSittingEffects(".end");
                        _state = SittingEnd;
                        return false;
                    }

                    _loopsBeforeNextChange = GameContext.RandomSource.Next(MinIdleLoops, MaxIdleLoops);
                }
                else
                {
                    _loopsBeforeNextChange--;
                }
                
                // Roughly one loop in five rescans the surroundings for a random player, villager,
                // merchant or other farm animal to look at, never the pet itself.
                if (GameContext.RandomSource.Next(5) == 0) {
                    lock (_spareEntities) {
                        _spareEntities.Clear();
                        facade.FindAllEntitiesInRange(_spareEntities, entity.Physics.Position, Constants.FarmAnimalPlayerSearchDistance, searchEntity => {
                            if (searchEntity.PlayerEntityLogic == null && searchEntity.VillagerEntityLogic == null && searchEntity.MerchantEntityLogic == null && searchEntity.FarmAnimalEntityLogic == null) {
                                return false;
                            }
                            return searchEntity.Id != entity.Id;
                        });
                        if (_spareEntities.Count > 0) {
                            _lookAtTarget = GameContext.RandomSource.Pick(_spareEntities);
                        }
                        else {
                            _lookAtTarget = null;
                        }
                    }
                }
                if (_lookAtTarget != null) {
                    // A target that was disposed or has lost its physics is dropped and the
                    // look-at is cleared.
                    if (_lookAtTarget.IsDisposed || _lookAtTarget.Physics == null) {
                        _lookAtTarget = null;
                        logic.SetLookAt(EntityId.NullEntityId);
                    }
                    else {
                        // The pet looks at its target only while it is within 5 units, compared as
                        // squared distance against 25.
                        logic.SetLookAt((_lookAtTarget.Physics.Position - entity.Physics.Position).LengthSquared() < 5 * 5 ? _lookAtTarget.Id : EntityId.NullEntityId);
                    }
                }

                // Returning true re-runs this step, which then stops at the timeout check because
                // the new deadline is not before the current timestep.
                _timeout = timestep + logic.DoSittingEffects(".loop");
                return true;
            }
            
            private bool SittingEnd(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                if (timestep <= _timeout) {
                    return false;
                }
                
                // Going idle returns the new idle behaviour, which is kept so a recorded click can
                // be passed on to it.
                IFarmAnimalEntityBehaviour nextBehaviour = logic.GoIdleBehaviour();

                if (_interactor.IsNull()) {
                    return false;
                }
                // The clicking entity may have left since the click, in which case the click is
                // dropped.
                var interactor = facade.TryGetEntity(_interactor, out Entity iEnt) ? iEnt : null;
                if (interactor == null) {
                    return false;
                }

                // The idle behaviour is associated and made current, then handles the recorded
                // click, which is how a click during sitting leads to petting, feeding or play.
                nextBehaviour.Associate(logic, entity, interactor);
                logic.SwitchBehaviour(nextBehaviour);
                nextBehaviour.InteractClick(logic, entity, interactor, timestep, facade);
                return false;
            }

            /// <summary>
            /// Only records who clicked; the sit steps act on it, so the click itself reports
            /// false.
            /// </summary>
            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade) {
                _interactor = interactor.Id;

                return false;
            }

            void IFarmAnimalEntityBehaviour.Store(FarmAnimalEntityLogic logic, Blob blob) { }
            void IFarmAnimalEntityBehaviour.StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob) { }
            void IFarmAnimalEntityBehaviour.Restore(FarmAnimalEntityLogic logic, Blob blob) { }

            /// <summary>
            /// Reports that sitting cannot be replaced directly; it ends only through its own end
            /// step.
            /// </summary>
            public bool IsSwitchable() {
                return false;
            }

            public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor) {
            }

            public void Stop(FarmAnimalEntityLogic farmAnimalEntityLogic) {
            }
        }

    }
}
