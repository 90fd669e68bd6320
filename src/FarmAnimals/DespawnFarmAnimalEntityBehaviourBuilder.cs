/*
 * Builds a behaviour that plays a farm animal's unhappy effects and then either removes it or, if
 * it was clicked in the meantime, returns it to idle. The first Update sets the deadline to the
 * current timestep plus the duration returned by DoUnhappyEffects, and InteractClick only sets a
 * flag. Once the deadline has strictly passed, that flag decides between GoIdleBehaviour and
 * Despawn, so a click at any moment before then keeps the animal.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals
{
    public class DespawnFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        // KindCode must match 'farmAnimalBehaviour.Kind'
        public static string KindCode = "dornenor.farmAnimalBehaviour.Despawn";

        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new DespawnFarmAnimalEntityBehaviour();
        }

        private class DespawnFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            private bool _interacted;
            private bool _initialized;
            private Timestep _timeout;

            string IFarmAnimalEntityBehaviour.Kind()
            {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (!_initialized)
                {
                    _initialized = true;
                    _timeout = timestep + logic.DoUnhappyEffects();
                }

                // The strict > makes the decision wait for an update after the deadline, so even a
                // zero duration allows at least one more update for a click.
                if (timestep > _timeout)
                {
                    if (_interacted)
                    {
                        logic.GoIdleBehaviour();
                    }
                    else logic.Despawn();
                }
            }

            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade)
            {
                // Returns false every time; the click only changes the outcome chosen at the
                // deadline.
                _interacted = true;
                return false;
            }

            void IFarmAnimalEntityBehaviour.Store(FarmAnimalEntityLogic logic, Blob blob)
            {
            }

            void IFarmAnimalEntityBehaviour.StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob)
            {
            }

            void IFarmAnimalEntityBehaviour.Restore(FarmAnimalEntityLogic logic, Blob blob)
            {
            }

            public bool IsSwitchable()
            {
                return false;
            }

            public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor)
            {
            }

            /// <summary>
            /// Nothing to undo, because this behaviour sets no look-at target and no push
            /// resistance.
            /// </summary>
            public void Stop(FarmAnimalEntityLogic farmAnimalEntityLogic)
            {
            }
        }
    }
}
