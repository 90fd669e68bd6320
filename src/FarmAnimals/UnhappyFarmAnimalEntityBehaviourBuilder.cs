/*
 * Plays a farm animal's unhappy effects and, until they end, slowly turns it toward the entity it
 * was associated with, as long as that entity stays close. It then returns to idle behaviour.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals
{
    public class UnhappyFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        public static string KindCode = "dornenor.farmAnimalBehaviour.Unhappy";

        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new UnhappyFarmAnimalEntityBehaviour();
        }

        private class UnhappyFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            private bool _initialized;
            /// <summary>
            /// Id of the entity to face, stored by Associate; null when none was associated.
            /// </summary>
            private EntityId _lookAtId;

            private Timestep _timeout;

            string IFarmAnimalEntityBehaviour.Kind()
            {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                Entity lookAtEntity = null;


                // The entity is looked up by id on every update, so no entity reference is held
                // between updates.
                if (!_lookAtId.IsNull())
                    facade.TryGetEntity(_lookAtId, out lookAtEntity);

                if (!_initialized)
                {
                    _initialized = true;
                    // The effects run once; the value they return, added to the current timestep,
                    // fixes when the behaviour ends.
                    _timeout = timestep + logic.DoUnhappyEffects();
                }

                if (lookAtEntity != null)
                {
                    var toLookAtEntity = lookAtEntity.EyesPosition() - entity.EyesPosition();
                    var distance = toLookAtEntity.Length();

                    // Only an entity whose eyes are less than 16 units from the animal's eyes is
                    // faced. Each update moves the heading 30% of the rest of the way toward it,
                    // so after five updates about 17% of the turn remains (0.7 to the fifth
                    // power).
                    if (distance < 16)
                    {
                        var lookAtHeading = Heading.FromVector(toLookAtEntity);
                        var heading = Heading.Lerp(logic.Heading(), lookAtHeading, 0.3f);
                        logic.SetHeading(heading);
                    }
                }

                if (timestep > _timeout)
                    logic.GoIdleBehaviour();
            }

            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade)
            {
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
                _lookAtId = interactor.Id;
            }

            public void Stop(FarmAnimalEntityLogic farmAnimalEntityLogic)
            {
            }
        }
    }
}
