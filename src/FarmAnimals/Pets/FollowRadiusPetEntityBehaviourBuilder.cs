/*
 * Drives a pet toward its owner while the pet stays inside its wander radius, and hands back to
 * the idle behaviour when the owner can't be found, the pet leaves the radius, the owner gets too
 * far, walking stays blocked, or the pet waits beside the owner too long. The builder creates a
 * new behaviour object on every Instance call, so the heading, timers and follow flag belong to
 * one pet's current run. Update runs once per tick and picks one branch by the pet's distance to
 * its owner.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Constants = Dornenor.Core.Constants;

namespace Dornenor.FarmAnimals.Pets {
    public class FollowRadiusPetEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder {
        /// <summary>
        /// Both the builder and the behaviour return this string from Kind(), so it is the single
        /// key that ties the two together.
        /// </summary>
        public static string KindCode = "dornenor.petBehaviour.FollowInRadius";

        string IFarmAnimalEntityBehaviourBuilder.Kind() {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance() {
            return new FollowRadiusPetEntityBehaviour();
        }

        /// <summary>
        /// Lets other behaviours switch straight to this one without a lookup by kind string, as
        /// the idle behaviour does.
        /// </summary>
        public static IFarmAnimalEntityBehaviour Instance() {
            return new FollowRadiusPetEntityBehaviour();
        }

        private class FollowRadiusPetEntityBehaviour : IFarmAnimalEntityBehaviour {

            /// <summary>
            /// Target heading, recomputed from the direction to the owner at most every 500 ms and
            /// nudged each walking tick by the physics deviation.
            /// </summary>
            private Core.Heading _heading;
            /// <summary>
            /// Each Timestep field holds the time a condition began, or Null while that condition
            /// is not in effect.
            /// </summary>
            private Timestep _deflectionTimeStep;
            private Timestep _actionTimeStep;
            private Timestep _waitNextToPlayerTimeOut;

            /// <summary>
            /// Set once the pet has walked toward its owner; while it is false, the pet can sit out
            /// the bored wait inside the minimum follow distance without moving.
            /// </summary>
            private bool _following;

            string IFarmAnimalEntityBehaviour.Kind() {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                // Pet behaviours need PetEntityLogic for the owner and radius data; under a
                // debugger a misuse throws, otherwise the animal just goes idle.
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
                    Vector3D wanderCentre = petLogic.WanderCentre;

                    // Offset from the pet to its wander centre; its length is compared against the
                    // wander radius below.
                    Vector3D wanderDiff = wanderCentre - entity.Physics.Position;

                    Entity followEntity;
                    if (!facade.TryGetEntityByGUID(petLogic.Owner, out followEntity)) {
                        logic.GoIdleBehaviour();
                    }
                    else if (wanderDiff.Length() >= wanderRadius) {
                        logic.GoIdleBehaviour();
                    }
                    else {
                        Vector3D followDiff = followEntity.Physics.Position - entity.Physics.Position;
                        double followLength = followDiff.Length();

                        // Branches run from farthest to nearest: beyond the maximum follow
                        // distance the pet gives up, and nearer cases either wait or walk.
                        if (followLength >= petLogic.MaxFollowDistance()) {
                            logic.GoIdleBehaviour();
                        }
                        else if (!_following && followLength < Constants.PetFollowMinFollowDistance) {
                            // A null timestamp marks the start of the wait; it is reset
                            // whenever the pet walks toward its owner again.
                            if (_waitNextToPlayerTimeOut.IsNull()) {
                                _waitNextToPlayerTimeOut = timestep;
                            }
                            // Example: if the wait started at time T, idle is chosen on the first
                            // tick later than T plus PetFollowBoredTimeout.
                            if (timestep - _waitNextToPlayerTimeOut > Constants.PetFollowBoredTimeout) {
                                Logger.WriteLine("Temp ending following because bored.");
                                logic.GoIdleBehaviour();
                                logic.SetLookAt(EntityId.NullEntityId);
                            }
                        }
                        else if (followLength < Constants.PetFollowStopDistance) {
                            if (_waitNextToPlayerTimeOut.IsNull()) {
                                _waitNextToPlayerTimeOut = timestep;
                            }
                            if (timestep - _waitNextToPlayerTimeOut > Constants.PetFollowBoredTimeout) {
                                Logger.WriteLine("Temp ending following because bored.");
                                logic.GoIdleBehaviour();
                                logic.SetLookAt(EntityId.NullEntityId);
                            }
                            else {
                                logic.SetLookAt(followEntity.Id);
                                _following = false;
                            }
                        }
                        else {
                            // Walking toward the owner ends any wait, so the bored timer starts
                            // again from scratch the next time the pet stops.
                            _following = true;
                            _waitNextToPlayerTimeOut = Timestep.Null;
                            // Throttles retargeting; with timesteps in microseconds this means a
                            // new heading is taken from the owner's direction at most once every
                            // 500 ms.
                            if (timestep - _actionTimeStep >= 500 * Timestep.MicrosecondsPerMillisecond) {
                                _actionTimeStep = timestep;
                                _heading = Core.Heading.FromVector(followDiff);
                            }

                            // Blends the current heading toward the target by the template's
                            // smoothing factor so the pet turns gradually instead of snapping.
                            var turnedTo = Core.Heading.Lerp(logic.Heading(), _heading, logic.Specification.Template.TurnSmoothingFactor);
                            logic.SetHeading(turnedTo);
                            logic.WalkTowards(turnedTo);

                            // If walking stays deflected for more than one second in a row, the
                            // pet gives up; the return also skips the heading nudge below.
                            if (logic.IsWalkingDeflected()) {
                                if (_deflectionTimeStep.IsNull()) {
                                    _deflectionTimeStep = timestep;
                                }
                                if (timestep - _deflectionTimeStep > 1 * Timestep.MicrosecondsPerSecond) {
                                    logic.GoIdleBehaviour();
                                    return;
                                }
                            } else {
                                _deflectionTimeStep = Timestep.Null;
                            }

                            // Adds the X part of the physics deviation, scaled, to the target
                            // heading so the next tick's turn accounts for sideways drift.
                            _heading += entity.Physics.Deviation.X_() * Constants.PetWanderDeviationFactor;
                        }
                    }
                }
            }


            /// <summary>
            /// Clicks are not handled here and report false.
            /// </summary>
            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade) {
                return false;
            }

            /// <summary>
            /// Nothing is stored or restored, so a reloaded pet starts this behaviour with null
            /// timers and _following false.
            /// </summary>
            void IFarmAnimalEntityBehaviour.Store(FarmAnimalEntityLogic logic, Blob blob) { }
            void IFarmAnimalEntityBehaviour.StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob) { }
            void IFarmAnimalEntityBehaviour.Restore(FarmAnimalEntityLogic logic, Blob blob) { }

            /// <summary>
            /// Reports that other behaviours may replace this one at any time.
            /// </summary>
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
