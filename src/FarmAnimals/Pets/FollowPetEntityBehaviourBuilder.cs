/*
 * Keeps a pet walking after the entity it follows, matching its pace to the followee's smoothed
 * speed. It returns to idle when the followee is lost, too far away, blocking the path for too
 * long, or when the pet gets bored. Each Update samples the followee's position to estimate speed,
 * and GetTimingAdjustments squashes that speed into a 0 to 1 factor. The factor both slows the
 * boredom timer and sets how close a resting pet must be before it starts walking again. Villagers
 * that fall too far behind are teleported rather than abandoned. No state is persisted.
 */
using System;
using System.Diagnostics;
using Dornenor.Core;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Entities;

namespace Dornenor.FarmAnimals.Pets
{
    public class FollowPetEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new FollowPetEntityBehaviour();
        }

        public static IFarmAnimalEntityBehaviour Instance()
        {
            return new FollowPetEntityBehaviour();
        }

        public static string KindCode = "dornenor.petBehaviour.Follow";

        private class FollowPetEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            /// <summary>
            /// Target heading, recalculated every 500000 timesteps and nudged by deviation in
            /// between.
            /// </summary>
            private Heading _heading;
            private Timestep _deflectionTimeStep;
            private Timestep _actionTimeStep;
            /// <summary>
            /// True while the pet was walking after the followee; false while it rests nearby.
            /// </summary>
            private bool _following;

            private Vector3D _lastFolloweePosition;
            private Timestep _lastFolloweeStep;
            private bool _hasFolloweeSample;
            /// <summary>
            /// Accumulates scaled timesteps spent resting near the followee; a negative value
            /// blocks the resting branch below.
            /// </summary>
            private long _boredTimer;
            private double _playerSpeed;

            string IFarmAnimalEntityBehaviour.Kind()
            {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                var petLogic = logic as PetEntityLogic;

                if (petLogic == null) {
                    if (Debugger.IsAttached) {
                        throw new Exception("Using pet behaviours on a non pet is bad!");
                    } else {
                        logic.GoIdleBehaviour();
                        return;
                    }
                }

                Entity followee;
                if (!petLogic.TryGetFollowEntity(facade, out followee))
                {
                    petLogic.StopFollowingPlayer();
                    _following = false;
                    logic.GoIdleBehaviour();
                    return;
                }

                var delta = followee.Physics.Position - entity.Physics.Position;
				var distance = delta.Length();

				// A villager followee more than 2.5 times the minimum follow distance away causes
				// a teleport, and the rest of the tick is skipped.
				if(petLogic.IsFollowingVillager() && distance > Constants.PetFollowMinFollowDistance * 2.5f) {
					Logger.WriteLine("Villager too far. Teleporting.");
					entity.Physics.Teleport(followee.Physics.Position);
					return;
				}
                else if (distance >= petLogic.MaxFollowDistance())
                {
                    petLogic.StopFollowingPlayer();
                    _following = false;
                    logic.GoIdleBehaviour();
                    return;
                }

                // Work out the player's speed
                Vector3D feelingDelta = followee.Physics.Position - _lastFolloweePosition;
                // The first sample has no previous position, so speed is taken as 0 instead of
                // being measured from the default position.
                var stepDelta = _hasFolloweeSample ? timestep - _lastFolloweeStep : 0;
                double playerSpeed;
                if (stepDelta <= 0)
                {
                    playerSpeed = 0;
                }
                else
                {
                    playerSpeed = feelingDelta.Length() / (stepDelta * Constants.SecondsPerTimestep);
                }
                // Blends each new sample into the running average with a factor of 0.1, smoothing
                // out spikes.
                _playerSpeed = Interpolation.Linear(0.1f, _playerSpeed, playerSpeed);

                _lastFolloweePosition = followee.Physics.Position;
                _lastFolloweeStep = timestep;
                _hasFolloweeSample = true;

                // Resting near the followee. Boredom grows by (1 − speedTiming) of the elapsed
                // time, so at speedTiming 0.75 it grows at a quarter rate. Below 0.25 the pet
                // stays put; otherwise it continues only when distance is under stop + (min −
                // stop) × (speedTiming − 0.25).
                if (!_following && !petLogic.HeadTowardsFollowee && _boredTimer >= 0 && distance < Constants.PetFollowMinFollowDistance)
                {
                    // Slow down grace for 'following' the player
                    double speedTiming = GetTimingAdjustments(logic, _playerSpeed);
                    _boredTimer += (long)((1 - speedTiming) * stepDelta);
                    if (_boredTimer > Constants.PetFollowBoredTimeout)
                    {
                        logic.GoIdleBehaviour();
                        logic.SetLookAt(EntityId.NullEntityId);
                        return;
                    }
                    if (speedTiming < 0.25) return;
                    speedTiming -= 0.25;
                    if (distance >= Constants.PetFollowStopDistance + (Constants.PetFollowMinFollowDistance - Constants.PetFollowStopDistance) * speedTiming) return;
                }

                if (distance < Constants.PetFollowStopDistance)
                {
                    double speedTiming = GetTimingAdjustments(logic, _playerSpeed);
                    _boredTimer += (long)((1 - speedTiming) * stepDelta);
                    if (_boredTimer > Constants.PetFollowBoredTimeout)
                    {
                        logic.GoIdleBehaviour();
                        logic.SetLookAt(EntityId.NullEntityId);
                        return;
                    }
                    logic.SetLookAt(followee.Id);
                    _following = false;
                    if (petLogic.HeadTowardsFollowee)
                    {
                        petLogic.HeadTowardsFollowee = false;
                        // Consuming a head-towards request subtracts five seconds' worth of
                        // timesteps, which can push the timer negative and postpone boredom.
                        _boredTimer -= 5 * Constants.TimestepsPerSecond;
                    }
                }
                else
                {
                    _following = true;
                    _boredTimer = 0;

                    if (!(timestep - _actionTimeStep < 500000L))
                    {
                        _actionTimeStep = timestep;
                        _heading = Heading.FromVector(delta);
                    }

                    var head = Heading.Lerp(logic.Heading(), _heading, logic.Specification.Template.TurnSmoothingFactor);
                    // walkSpeed is the followee's speed as a fraction of the pet's
                    // MovementVelocity, clamped to 0.5..1. speedMod ramps from the stop distance
                    // to the minimum follow distance and is clamped between walkSpeed and 1; for
                    // example, halfway with walkSpeed 0.8 gives 0.8.
                    var walkSpeed = Math.Min(Math.Max(0.5, _playerSpeed / logic.Specification.Template.MovementVelocity), 1);
                    var speedMod = Extensions.Clamp((distance - Constants.PetFollowStopDistance)/(Constants.PetFollowMinFollowDistance-Constants.PetFollowStopDistance), walkSpeed, 1);

                    logic.SetHeading(head);
                    logic.WalkTowards(head, speedMod);

                    if (logic.IsWalkingDeflected())
                    {
                        if (_deflectionTimeStep.IsNull())
                        {
                            logic.Jump();
                            _deflectionTimeStep = timestep;
                        }
                        // Blocked for more than 1000000 timesteps after the first jump ends
                        // following entirely.
                        if (timestep - _deflectionTimeStep > 1000000L)
                        {
                            petLogic.StopFollowingPlayer();
                            logic.GoIdleBehaviour();
                            return;
                        }
                    }
                    else
                    {
                        _deflectionTimeStep = Timestep.Null;
                    }

                    _heading += entity.Physics.Deviation.X_()*Constants.PetWanderDeviationFactor;
                }
            }

            /// <summary>
            /// Speed is divided by half the pet's MovementVelocity and mapped through x/(1+|x|).
            /// For example, a speed equal to MovementVelocity gives x = 2 and a factor of 0.667.
            /// </summary>
            private double GetTimingAdjustments(FarmAnimalEntityLogic logic, double speed)
            {
                // Scale the speed by walking speed
                speed /= logic.Specification.Template.MovementVelocity*0.5;

                // Squash the speed into the range 0 to 1.
                var ret = speed/(1+Math.Abs(speed));
                if (ret < 0) ret = 0;

                return ret;
            }

            /// <summary>
            /// Switches to the idle behaviour, binds the interactor to it and forwards the click,
            /// so the click is always consumed.
            /// </summary>
            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade)
            {
                var replacement = logic.GoIdleBehaviour();
                replacement.Associate(logic, entity, interactor);
                logic.SwitchBehaviour(replacement);
                replacement.InteractClick(logic, entity, interactor, step, facade);
                return true;
            }

            void IFarmAnimalEntityBehaviour.Store(FarmAnimalEntityLogic logic, Blob blob) { }
            void IFarmAnimalEntityBehaviour.StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob) { }
            void IFarmAnimalEntityBehaviour.Restore(FarmAnimalEntityLogic logic, Blob blob) { }

            public bool IsSwitchable()
            {
                return true;
            }

            public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor) { }

            public void Stop(FarmAnimalEntityLogic farmAnimalEntityLogic) { }
        }
    }
}
