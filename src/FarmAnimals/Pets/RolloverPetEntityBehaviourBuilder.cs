/*
 * Plays a one-off roll-over as a small state machine. _state points at the current step, and
 * Update keeps calling it until a step returns false. The pet plays the ".begin" effects and waits
 * for them to finish, then plays ".end" and waits again, and finally goes idle. Each wait is a
 * deadline in _timeout, built from the effect length that DoRollingEffects returns. The behaviour
 * reports itself as not switchable.
 */
using System;
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals.Pets {
    public sealed class RolloverPetEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        public const string KindCode = "dornenor.petBehaviour.Rollover";

        string IFarmAnimalEntityBehaviourBuilder.Kind() {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance() {
            return new RolloverPetEntityBehaviour();
        }

        public static IFarmAnimalEntityBehaviour Instance() {
            return new RolloverPetEntityBehaviour();
        }

        private class RolloverPetEntityBehaviour : IFarmAnimalEntityBehaviour {
            /// <summary>
            /// The current step; returning true asks Update to run whichever step is now stored
            /// within the same tick.
            /// </summary>
            private Func<PetEntityLogic, Entity, Timestep, EntityUniverseFacade, bool> _state;
            private Timestep _timeout;

            string IFarmAnimalEntityBehaviour.Kind() {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                // The first Update starts at StartUpdate, since a new object has no step yet.
                if (_state == null) {
                    _state = StartUpdate;
                }

                // A non-pet throws under a debugger and otherwise falls back to idle.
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
                // Sets the deadline to the current time plus the length of the begin effects, then
                // moves straight on so BegBegin checks it in the same tick.
                _timeout = timestep + logic.DoRollingEffects(".begin");
                _state = BegBegin;
                return true;
            }

            private bool BegBegin(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                // Waits until the timestep has passed the deadline, returning false so Update
                // stops for this tick.
                if (timestep <= _timeout) {
                    return false;
                }

                _timeout = timestep + logic.DoRollingEffects(".end");
                _state = BegEnd;
                return true;
            }

            private bool BegEnd(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                if (timestep <= _timeout) {
                    return false;
                }

                // Once the end effects are over, the pet returns to idle and the loop stops.
                logic.GoIdleBehaviour();
                return false;
            }


            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade) {
                return false;
            }

            void IFarmAnimalEntityBehaviour.Store(FarmAnimalEntityLogic logic, Blob blob) { }
            void IFarmAnimalEntityBehaviour.StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob) { }
            void IFarmAnimalEntityBehaviour.Restore(FarmAnimalEntityLogic logic, Blob blob) { }

            /// <summary>
            /// Reports that this behaviour must not be replaced by another while the roll-over
            /// plays.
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
