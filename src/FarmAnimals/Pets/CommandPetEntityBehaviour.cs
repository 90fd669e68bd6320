/*
 * Lets a player holding a whistle call a pet over, have it sit and wait, and react when the
 * whistle is blown. The builder accepts only a WhistleTool as the activating item. Update walks a
 * three-stage command state. None sets up the sit state machine and a 20 second deadline. Facing
 * chases the interactor until it is closer than 2.5. Waiting runs one sit step per update while
 * watching the whistle and turning to look at the interactor. The sit steps chain ".begin", one
 * ".loop", up to four more loops and ".end". The pet goes idle after that, or earlier on a lost or
 * distant interactor or a blocked walk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals.Pets
{
    public sealed class CommandPetEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder, IPetPlayable
    {
        public const string KindCode = "dornenor.petBehaviour.Command";

        public bool CanActivateBehaviour(Item item)
        {
            // The matched tool is discarded; only whether the item is a whistle matters.
            WhistleTool stickItem;
            return CanItemActivateBehaviour(item, out stickItem);
        }

        internal static bool CanItemActivateBehaviour(Item item, out WhistleTool whistleTool)
        {
            // An as cast, so a null or non-whistle item gives false and a null tool.
            whistleTool = item as WhistleTool;
            return whistleTool != null;
        }

        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new CommandPetEntityBehaviour();
        }

        /// <summary>
        /// Each call builds a fresh behaviour with its own state.
        /// </summary>
        public static IFarmAnimalEntityBehaviour Instance()
        {
            return new CommandPetEntityBehaviour();
        }

        private class CommandPetEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            /// <summary>
            /// The outer stages of Update: None moves to Facing on the first update, and Facing
            /// moves to Waiting once the interactor is close.
            /// </summary>
            private enum CommandState
            {
                None,
                Facing,
                Waiting
            };

            /// <summary>
            /// The sit step delegate. It is set in the None stage but only invoked from Waiting.
            /// </summary>
            private Func<PetEntityLogic, Entity, Timestep, EntityUniverseFacade, bool> _state;
            /// <summary>
            /// Set by Associate. Update goes idle whenever this id does not resolve to an entity.
            /// </summary>
            private EntityId _interactor;
            private Timestep _timeout;
            /// <summary>
            /// SittingLoop adds loops while _sitCount is below this. After the first loop from
            /// SitBegin, counts 0 to 3 add four more, five loops in all.
            /// </summary>
            private const int MaxSitWaitCount = 4;
            private int _sitCount;
            private CommandState _commandState = CommandState.None;

            private Heading _chaseHeading;
            private Timestep _deflectionTimeStep;
            private Timestep _chaseStartTimeStep;
            /// <summary>
            /// The deadline for reaching the interactor, checked only in the Facing stage.
            /// </summary>
            private Timestep _giveUpTimeout;
            /// <summary>
            /// 20 seconds in timestep units.
            /// </summary>
            private const int GiveUpTimeout = 20 * Timestep.UnitsPerSecond;

            public string Kind()
            {
                return KindCode;
            }

            public void Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                var petLogic = logic as PetEntityLogic;
                if (petLogic == null)
                {
                    if (Debugger.IsAttached) throw new Exception("Using pet behaviours on a non pet is bad!");
                    logic.GoIdleBehaviour();
                    return;
                }
                
                Entity interactEntity;
                // Checked before every stage, so losing the interactor ends the behaviour at any
                // point.
                if (!facade.TryGetEntity(_interactor, out interactEntity)) 
                {
                    logic.GoIdleBehaviour();
                    return;   
                }
                
                switch (_commandState)
                {
                    case CommandState.None:
                        // The null check makes this setup run once; the chase starts on the next
                        // update.
                        if (_state == null)
                        {
                            _state = StartSitUpdate;
                            _commandState = CommandState.Facing;

                            _giveUpTimeout = timestep + GiveUpTimeout;
                        }

                        break;
                    case CommandState.Facing:
                        // With the deadline set at step t, the pet gives up at t plus 20 seconds
                        // if it is still not close.
                        if (timestep >= _giveUpTimeout)
                        {
                            logic.GoIdleBehaviour();
                            return;
                        }

                        Vector3D delta = interactEntity.Physics.Position - entity.Physics.Position;
                        // Within 2.5 the stage becomes Waiting. At or beyond the pet's max follow
                        // distance it goes idle instead.
                        UpdateMovement(logic, entity, timestep, delta, 2.5f, petLogic.MaxFollowDistance(), CommandState.Waiting);
                        break;
                    case CommandState.Waiting:
                        //Check if the player has switched items
                        WhistleTool whistleTool;
                        // Only a whistle in the interactor's active item slot can trigger the
                        // reaction; any other item leaves the pet sitting.
                        if (CanItemActivateBehaviour(interactEntity.Inventory.ActiveItem().Item,out whistleTool))
                        {
                            //If the player is still holding the right tool
                            if (whistleTool.IsWhistleBlown())
                            {
                                logic.SetHeading(logic.Heading().X_());
                                logic.SetLookAt(EntityId.NullEntityId);

                                // Next(3) selects case 0, case 1 or the default: sleep, roll over,
                                // or five happy sounds followed by idle.
                                switch (GameContext.RandomSource.Next(3))
                                {
                                    case 0:
                                        logic.SwitchBehaviour(SleepFarmAnimalEntityBehaviourBuilder.Instance());
                                        return;
                                    case 1:
                                        logic.SwitchBehaviour(RolloverPetEntityBehaviourBuilder.Instance());
                                        return;
                                    default:
                                        DoHappySounds(logic, entity, 5);
                                        logic.GoIdleBehaviour();
                                        return;
                                }
                            }
                        }
                        // One step per update, and its return value is ignored, so a state switch
                        // takes effect on the next update.
                        _state(petLogic, entity, timestep, facade);

                        Vector3D lookDelta = interactEntity.EyesPosition() - entity.EyesPosition();
                        // Beyond 16 units the pet keeps sitting but does not turn to look.
                        if (lookDelta.Length() > 16.0) return;
                        Heading desiredHeading = Heading.Lerp(logic.Heading(), Heading.FromVector(lookDelta), logic.Specification.Template.TurnSmoothingFactor);
                        // The heading is not changed here. The pet looks at the interactor only
                        // once the yaw gap between the current heading and the smoothed target
                        // heading is under π/8 (22.5 degrees).
                        if (Math.Abs((logic.Heading() - desiredHeading).X) < Math.PI / 8.0) logic.SetLookAt(_interactor);

                        break;
                    default:
                        // Not reached with the three defined stages.
                        throw new ArgumentOutOfRangeException();
                }
            }

            /// <summary>
            /// The shared chase step. Within the stop distance it only advances the stage;
            /// otherwise the pet walks this update.
            /// </summary>
            private void UpdateMovement(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep,
                                        Vector3D delta, float stopDistance, CommandState nextState)
            {
                if (delta.Length() < stopDistance)
                {
                    _commandState = nextState;
                }
                else
                {
                    //WalkAction

                    if (timestep - _chaseStartTimeStep >= 500 * TimeUnits.MillisecondsInTimestep)
                    {
                        // Re-aims straight at the target at most every 500 ms; between re-aims the
                        // stored heading only drifts by the deviation.
                        _chaseStartTimeStep = timestep;
                        _chaseHeading = Heading.FromVector(delta);
                    }

                    // Turns gradually toward the chase heading using the template's smoothing
                    // factor.
                    Heading finalHeading = Heading.Lerp(logic.Heading(), _chaseHeading, logic.Specification.Template.TurnSmoothingFactor);
                    logic.SetHeading(finalHeading);

                    logic.WalkTowards(finalHeading);
                    if (logic.IsWalkingDeflected())
                    {
                        // On the first blocked update the pet jumps once and the time is recorded.
                        // Staying blocked for more than one second gives up.
                        if (_deflectionTimeStep.IsNull())
                        {
                            logic.Jump();
                            _deflectionTimeStep = timestep;
                        }

                        if (timestep - _deflectionTimeStep > 1000 * TimeUnits.MillisecondsInTimestep)
                        {

                            logic.GoIdleBehaviour();
                            return;
                        }
                    }
                    else
                    {
                        // Any free update resets the blocked timer, so only continuous blocking
                        // counts.
                        _deflectionTimeStep = Timestep.Null;
                    }

                    // Adds the scaled physics deviation so the path wanders a little.
                    _chaseHeading += entity.Physics.Deviation.X_() * Constants.PetWanderDeviationFactor;
                }
            }

            private void UpdateMovement(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, Vector3D delta, float stopDistance, float giveUpDistance, CommandState nextState)
            {
                // A distance at or beyond giveUpDistance ends the behaviour; only nearer targets
                // reach the chase step.
                if (delta.Length() >= giveUpDistance)
                {
                    logic.GoIdleBehaviour();
                }
                else
                {
                    UpdateMovement(logic, entity, timestep, delta, stopDistance, nextState);
                }
            }

            private bool StartSitUpdate(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                // Starts the ".begin" effects; the timeout is now plus their returned duration.
                _timeout = timestep + logic.DoSittingEffects(".begin");
                _state = SitBegin;
                // Returns true, but the caller runs only one step, so SitBegin first runs on the
                // next update.
                return true;
            }

            private bool SitBegin(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                // After ".begin" runs out, a happy sound plays and the first ".loop" starts.
                if (timestep > _timeout)
                {
                    DoHappySound(logic, entity);
                    _timeout = timestep + logic.DoSittingEffects(".loop");
                    _state = SittingLoop;
                    return true;
                }
                return false;
            }

            private bool SittingLoop(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (timestep > _timeout)
                {
                    // For example, at _sitCount 3 the pet still loops and the count becomes 4; the
                    // next timeout then starts ".end".
                    if (_sitCount < MaxSitWaitCount)
                    {
                        _timeout = timestep + logic.DoSittingEffects(".loop");
                        ++_sitCount;
                        return true;
                    }
                    else
                    {
                        _timeout = timestep + logic.DoSittingEffects(".end");
                        _state = SittingEnd;
                        // Returns false, so SittingEnd first runs on a later update.
                        return false;
                    }
                }

                return false;
            }

            private bool SittingEnd(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                // Goes idle once the time for the ".end" effects has passed; this state never
                // switches to another.
                if (timestep > _timeout)
                {
                    logic.GoIdleBehaviour();
                    return false;
                }
                return false;
            }

            private static void DoHappySound(FarmAnimalEntityLogic logic, Entity entity)
            {
                // A null or empty pick plays nothing.
                string result =  logic.Specification.PickHappySound(GameContext.RandomSource);
                if (!string.IsNullOrEmpty(result))
                    BaseEffects.PlaySound(entity, result);
            }

            private static void DoHappySounds(FarmAnimalEntityLogic logic, Entity entity, int count)
            {
                // Sounds are collected first and played together in one call. Null or empty picks
                // are dropped, so fewer than count may play, and none at all when every pick is
                // empty.
                var sounds = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    string result = logic.Specification.PickHappySound(GameContext.RandomSource);
                    if (!string.IsNullOrEmpty(result))
                        sounds.Add(result);
                }
                if (sounds.Count > 0)
                    BaseEffects.PlaySounds(entity, sounds);
            }

            /// <summary>
            /// Clicks are not handled.
            /// </summary>
            public bool InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade)
            {
                return false;
            }

            public void Store(FarmAnimalEntityLogic logic, Blob blob)
            {
            }

            public void Restore(FarmAnimalEntityLogic logic, Blob blob)
            {
            }

            /// <summary>
            /// Delegates to Store, which writes nothing.
            /// </summary>
            public void StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob)
            {
                Store(logic, blob);
            }

            /// <summary>
            /// Returns true, while the begging behaviour returns false.
            /// </summary>
            public bool IsSwitchable()
            {
                return true;
            }

            /// <summary>
            /// Records only the id, so the interactor is looked up again on each Update.
            /// </summary>
            public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor)
            {
                _interactor = interactor.Id;
            }

            public void Stop(FarmAnimalEntityLogic farmAnimalEntityLogic)
            {
            }
        }
    }
}
