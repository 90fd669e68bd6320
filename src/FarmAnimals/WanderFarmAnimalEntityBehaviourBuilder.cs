/*
 * Walks a farm animal toward a random horizontal direction for a random time, easing its heading
 * toward that direction on each update. It returns the animal to idle behaviour when the time runs
 * out or when its walking stays deflected for too long. The target heading is also adjusted by the
 * physics deviation on each update.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals
{
    public class WanderFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        public static string KindCode = "dornenor.farmAnimalBehaviour.Wander";

        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new WanderFarmAnimalEntityBehaviour();
        }

        public static IFarmAnimalEntityBehaviour Instance()
        {
            return new WanderFarmAnimalEntityBehaviour();
        }

        private class WanderFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            private bool _pickedDirection;
            private Timestep _timeout;
            private Heading _heading;
            private Timestep _deflectionTimeStep;

            string IFarmAnimalEntityBehaviour.Kind()
            {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (!_pickedDirection)
                {
                    _pickedDirection = true;
                    // Direction and duration are picked once. The walk lasts 200,000 to 2,000,000
                    // timestep units, and the random 2D direction is laid flat, with its Y
                    // becoming the Z axis.
                    _timeout = timestep + GameContext.RandomSource.Next(200 * 1000, 2000 * 1000);
                    var direction = GameContext.RandomSource.NextVector2DInSphere().Normalized();
                    _heading = Heading.FromVector(new Vector3D(direction.X, 0.0, direction.Y));
                }

                // The heading eases toward the target by the template's TurnSmoothingFactor on
                // each update rather than snapping to it.
                var effectiveHeading = Heading.Lerp(logic.Heading(), _heading, logic.Specification.Template.TurnSmoothingFactor);

                logic.SetHeading(effectiveHeading);

                logic.WalkTowards(effectiveHeading);

                // Deflection must last without a break. The start time is kept while the walk is
                // deflected and cleared on any undeflected update, so only more than 1,000,000
                // units of continuous deflection end the walk.
                if (logic.IsWalkingDeflected())
                {
                    if (_deflectionTimeStep.IsNull())
                    {
                        _deflectionTimeStep = timestep;
                    }

                    if (timestep - _deflectionTimeStep > 1 * 1000 * 1000)
                    {
                        logic.GoIdleBehaviour();
                        return;
                    }
                }
                else
                {
                    _deflectionTimeStep = Timestep.Null;
                }

                // The target heading absorbs the X_ part of the physics deviation, scaled by
                // FarmAnimalWanderDeviationFactor, so the deviation feeds into the target used on
                // later updates.
                _heading += entity.Physics.Deviation.X_() * Constants.FarmAnimalWanderDeviationFactor;
                if (timestep > _timeout) logic.GoIdleBehaviour();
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
                return true;
            }

            public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor)
            {
            }

            public void Stop(FarmAnimalEntityLogic farmAnimalEntityLogic)
            {
            }
        }
    }
}
