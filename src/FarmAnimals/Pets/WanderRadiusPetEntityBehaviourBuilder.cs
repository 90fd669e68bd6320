/*
 * Builder and implementation of the wander-in-radius pet behaviour. The pet walks in a random
 * direction, or back toward its wander centre once it is at or beyond the wander radius, until a
 * random timeout runs out. The behaviour hands over to idle on timeout, when a follow target is
 * beyond the minimum follow distance, or when the pet leaves the radius after a direction was
 * already picked. It also hands over after more than 1000 * 1000 timestep units of deflection. Its
 * state lives only in memory: its store and restore methods write nothing.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals.Pets
{
    public class WanderRadiusPetEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        public const string KindCode = "dornenor.petBehaviour.WanderInRadius";

        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new WanderRadiusPetEntityBehaviour();
        }
        
        public static IFarmAnimalEntityBehaviour Instance()
        {
            return new WanderRadiusPetEntityBehaviour();
        }

        #region client v server

        private class WanderRadiusPetEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            private bool _pickedDirection;
            private Timestep _timeout;
            private Heading _heading;
            private Timestep _deflectionTimeStep;
            private bool _headingHome;

            #region Api

            string IFarmAnimalEntityBehaviour.Kind()
            {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                var pet = logic as PetEntityLogic;
                if (pet == null)
                    throw new Exception("Using pet behaviours on a non pet is bad!");

                var wanderRadius = pet.WanderRadius();
                var wanderCentre = pet.WanderCentre;
                // Once a direction has been chosen, passing the timeout ends the wander.
                if (this._pickedDirection && timestep > this._timeout)
                {
                    logic.GoIdleBehaviour();
                    return;
                }

                Entity followEntity;
                if (pet.TryGetFollowEntity(facade, out followEntity))
                {
                    // Being too far from the follow target ends the wander.
                    if ((followEntity.Physics.Position - entity.Physics.Position).Length() >
                        Constants.PetFollowMinFollowDistance)
                    {
                        logic.GoIdleBehaviour();
                        return;
                    }
                }

                var wanderDelta = wanderCentre - entity.Physics.Position;
                // At or beyond the radius, the first time, the pet turns straight back toward the
                // centre. If a random direction was already being walked, the wander ends instead.
                // While the pet is already heading home, nothing changes.
                if (wanderDelta.Length() >= wanderRadius)
                {
                    if (!this._headingHome)
                    {
                        if (this._pickedDirection)
                        {
                            logic.GoIdleBehaviour();
                            return;
                        }
                        this._headingHome = true;
                        this._pickedDirection = true;
                        // The timeout falls between 450000 and 2500000 timestep units after now.
                        this._timeout = timestep + GameContext.RandomSource.Next(450000, 2500000);
                        this._heading = Heading.FromVector(wanderDelta);
                    }
                }

                if (!this._pickedDirection)
                {
                    this._headingHome = false;
                    this._pickedDirection = true;
                    this._timeout = timestep + GameContext.RandomSource.Next(450000, 2500000);
                    // Random horizontal direction: a random 2D vector, normalised, whose Y becomes
                    // the world Z.
                    var vector = GameContext.RandomSource.NextVector2DInSphere().Normalized();
                    this._heading = Heading.FromVector(new Vector3D(vector.X, 0.0f, vector.Y));
                }

                // The heading turns gradually toward the target, blended by the template's turn
                // smoothing factor on each update.
                var nextHeading = Heading.Lerp(logic.Heading(), this._heading, logic.Specification.Template.TurnSmoothingFactor);
                logic.SetHeading(nextHeading);
                logic.WalkTowards(nextHeading);

                if (logic.IsWalkingDeflected())
                {
                    // Deflection time counts from the first deflected update and resets whenever
                    // the pet walks undeflected.
                    if (this._deflectionTimeStep.IsNull()) this._deflectionTimeStep = timestep;
                    if (timestep - this._deflectionTimeStep > 1000 * 1000)
                    {
                        logic.GoIdleBehaviour();
                        return;
                    }
                }
                else this._deflectionTimeStep = Timestep.Null;


                // The target heading drifts by the physics X deviation, scaled by the farm animal
                // wander deviation factor.
                var deviation = entity.Physics.Deviation.X_() * Constants.FarmAnimalWanderDeviationFactor;
                this._heading += deviation;
            }

            /// <summary>
            /// Clicks are not handled by this behaviour.
            /// </summary>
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

            #endregion

            /// <summary>
            /// The behaviour can always be switched away from.
            /// </summary>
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

        #endregion

    }
}
