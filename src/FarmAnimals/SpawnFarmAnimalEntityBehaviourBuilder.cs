/*
 * Plays a happy emote and a sound when a farm animal spawns, and walks it along its current
 * heading while jumping for the first half of that emote. Once the emote ends it hands the animal
 * to idle behaviour.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals
{
    public class SpawnFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        public static string KindCode = "dornenor.farmAnimalBehaviour.Spawn";

        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new SpawnFarmAnimalEntityBehaviour();
        }

        private class SpawnFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            /// <summary>
            /// _timeout is the end of the emote and _stopJumpingTimeout its midpoint; both are null
            /// until the first Update sets them.
            /// </summary>
            private Timestep _timeout;
            private Timestep _stopJumpingTimeout;

            string IFarmAnimalEntityBehaviour.Kind()
            {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (_timeout.IsNull())
                {
                    var duration = logic.Emote("dornenor.emote.farmAnimals.Happy_1");
                    _timeout = timestep + duration;
                    // The midpoint is half the emote value truncated to a long; for example, a
                    // value of 1001 gives 500.
                    _stopJumpingTimeout = timestep + (long) (duration / 2.0f);

                    logic.PlaySound();
                    logic.SetSuppressStuckDeflection(false);
                }

                if (timestep < _stopJumpingTimeout)
                {
                    // Walking and jumping repeat on every update until the midpoint, along the
                    // heading the animal already has.
                    logic.WalkTowards(logic.Heading());
                    logic.Jump();
                }

                if (_timeout <= timestep)
                {
                    logic.SetSuppressStuckDeflection(false);
                    logic.GoIdleBehaviour();
                }
            }

            bool IFarmAnimalEntityBehaviour.InteractClick(
                FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade)
            {
                // Clicks change nothing here and return true, whereas sleep, unhappy and wander
                // return false.
                return true;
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

            public void Stop(FarmAnimalEntityLogic logic)
            {
                // Sets SuppressStuckDeflection to false, as Update does.
                logic.SetSuppressStuckDeflection(false);
            }
        }
    }
}
