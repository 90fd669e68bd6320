/*
 * Runs a farm animal's lie-down, rest and sleep cycle as a small state machine whose current step
 * is a delegate. Update calls that delegate repeatedly. A step returns true when it has moved to a
 * new step, which then runs at once, and false when it is waiting for its emote to end, which ends
 * the update. Each step starts an emote and stores the timestep at which it ends in _timeout. A
 * recorded click, or for pets a follow target that has moved too far away, breaks the rest and
 * leads through StandUp back to idle behaviour.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Expressions;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals
{
    public class SleepFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        public static string KindCode = "dornenor.farmAnimalBehaviour.Sleep";

        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new SleepFarmAnimalEntityBehaviour();
        }

        public static IFarmAnimalEntityBehaviour Instance()
        {
            return new SleepFarmAnimalEntityBehaviour();
        }

        private class SleepFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            /// <summary>
            /// Current step, null until the first Update starts it at StartUpdate. Each step has
            /// the same signature as Update and returns whether it changed step.
            /// </summary>
            private Func<FarmAnimalEntityLogic, Entity, Timestep, EntityUniverseFacade, bool> _state;
            /// <summary>
            /// Timestep at which the running emote ends, computed as the current timestep plus the
            /// value logic.Emote returns.
            /// </summary>
            private Timestep _timeout;
            /// <summary>
            /// Id of whoever clicked while the animal was resting. A non-null id makes the rest
            /// steps wake the animal, and StandUp passes the click on to the idle behaviour.
            /// </summary>
            private EntityId _interactor;
            /// <summary>
            /// Rest loops left before the animal considers sleeping, drawn using MinIdleLoops and
            /// MaxIdleLoops on entering the rest.
            /// </summary>
            private float _loopsBeforeAsleep;

            private const int MinIdleLoops = 3;
            private const int MaxIdleLoops = 8;

            string IFarmAnimalEntityBehaviour.Kind()
            {
                return KindCode;
            }

            /// <summary>
            /// Entry step: starts the lie-down emote, sets the heading and turns on push
            /// resistance, which Stop turns off again.
            /// </summary>
            private bool StartUpdate(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.LayDown");
                _state = this.LayDownDone;
                logic.SetHeading(logic.Heading().X_());
                logic.PushResist();
                return true;
            }

            private bool LayDownDone(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                // Each waiting step returns false until its emote has finished, so no timeout is
                // passed early.
                if (timestep <= _timeout) return false;

                _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.LayDownIdle");
                _loopsBeforeAsleep = GameContext.RandomSource.Next(MinIdleLoops, MaxIdleLoops);
                _state = this.Idleing;
                return true;
            }

            private bool StandUp(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (timestep <= _timeout) return false;

                logic.SetFaceExpression(GameContext.RandomSource, Moods.Normal);

                // Goes back to idle behaviour. With a recorded interactor that still exists, the
                // idle behaviour is associated, made current and given the click, so a click that
                // woke the animal still leads to petting or feeding. Always returns false, since
                // this step ends the cycle.
                var next = logic.GoIdleBehaviour();
                if (_interactor.IsNull())
                    return false;

                Entity other;
                if (!facade.TryGetEntity(_interactor, out other))
                    return false;

                next.Associate(logic, entity, other);
                logic.SwitchBehaviour(next);
                next.InteractClick(logic, entity, other, timestep, facade);

                return false;
            }

            private bool Idleing(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                // A pet whose follow target is farther than PetFollowMinFollowDistance stands up
                // at once, even before the current rest emote has run out.
                var pet = logic as FarmAnimals.Pets.PetEntityLogic;

                if (pet != null)
                {
                    Entity followEntity;
                    if (pet.TryGetFollowEntity(facade, out followEntity))
                    {
                        if ((followEntity.Physics.Position - entity.Physics.Position).Length() > Constants.PetFollowMinFollowDistance)
                        {
                            _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.StandUp");
                            _state = this.StandUp;
                            return true;
                        }
                    }
                    
                }

                // A click also stands the animal up without waiting out the emote.
                if (!_interactor.IsNull())
                {
                    _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.StandUp");
                    _state = this.StandUp;
                    return true;
                }
                if (timestep <= _timeout) return false;

                int action;

                // When the counter is used up, the animal sleeps at night, and by day a non-sleepy
                // animal stands up. A sleepy one draws v from Next(10): below 3 resets the counter
                // and keeps resting, below 6 sleeps, and anything else stands up.
                if (_loopsBeforeAsleep <= 0)
                {
                    var isNight = FarmAnimalEntityLogic.IsNight(facade.DayNightCycle());

                    if (!isNight && logic.Specification.Template.IsSleepy)
                    {
                        var v = GameContext.RandomSource.Next(10);
                        if (v < 3)
                        {
                            _loopsBeforeAsleep = GameContext.RandomSource.Next(MinIdleLoops, MaxIdleLoops);
                            action = 1;
                        }
                        else action = v < 6 ? 2 : 0;
                    }
                    else action = isNight ? 2 : 0;
                }
                else
                {
                    // Otherwise one loop is spent on another idle emote. Starting from 3, the
                    // animal rests through three more idle emotes before the counter reaches 0 and
                    // a decision is made.
                    _loopsBeforeAsleep--;
                    action = 1;
                }

                switch (action)
                {
                    case 0: // Stand Up and go
                        _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.StandUp");
                        _state = this.StandUp;
                        return true;
                    case 1: // Idle
                        _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.LayDownIdle");
                        _state = this.Idleing;
                        return true;
                    case 2: // Sleep
                        _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.Sleeping.begin");
                        _state = this.StartSleeping;
                        return true;
                }
                return true;
            }

            private bool StartSleeping(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (timestep <= _timeout)
                {
                    return false;
                }

                // The sleeping face is set once the begin emote ends, together with the first loop
                // of the sleeping emote.
                _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.Sleeping.loop");
                logic.SetFaceExpression(GameContext.RandomSource, Moods.Sleeping);
                _state = this.Sleeping;
                return true;
            }

            private bool Sleeping(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                // These are the same wake checks as in Idleing, but the animal leaves through the
                // sleep-end emote first.
                var pet = logic as FarmAnimals.Pets.PetEntityLogic;

                if (pet != null)
                {
                    Entity followEntity;
                    if (pet.TryGetFollowEntity(facade, out followEntity))
                    {
                        if ((followEntity.Physics.Position - entity.Physics.Position).Length() > Constants.PetFollowMinFollowDistance)
                        {
                            _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.Sleeping.end");
                            _state = this.EndSleeping;
                            return true;
                        }
                    }
                }

                if (!_interactor.IsNull())
                {
                    _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.Sleeping.end");
                    _state = this.EndSleeping;
                    return true;
                }
                if (timestep <= _timeout) return false;

                int action;
                // By day, a draw of 0 ends the sleep and any other value continues it; sleepy
                // animals draw from Next(8) and others from Next(3). At night sleep always
                // continues.
                if (!FarmAnimalEntityLogic.IsNight(facade.DayNightCycle()))
                {
                    var v = GameContext.RandomSource.Next(logic.Specification.Template.IsSleepy ? 8 : 3);
                    action = v > 0 ? 2 : 0;
                }
                else action = 2;

                if (action == 2) // Sleep
                {
                    _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.Sleeping.loop");
                    _state = this.Sleeping;
                    return true;
                }

                _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.Sleeping.end");
                _state = this.EndSleeping;
                return true;
            }

            private bool EndSleeping(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (timestep <= _timeout) return false;

                var pet = logic as FarmAnimals.Pets.PetEntityLogic;

                // Here the wake checks come after the timeout, so the sleep-end emote is allowed
                // to finish first.
                if (pet != null)
                {
                    Entity followEntity;
                    if (pet.TryGetFollowEntity(facade, out followEntity))
                    {
                        if ((followEntity.Physics.Position - entity.Physics.Position).Length() > Constants.PetFollowMinFollowDistance)
                        {
                            _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.StandUp");
                            _state = this.StandUp;
                            return true;
                        }
                    }

                }

                if (!_interactor.IsNull())
                {
                    _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.StandUp");
                    _state = this.StandUp;
                    return true;
                }

                // Awake again with a normal face, the animal either stands up or lies back into
                // resting, by a random bool. _loopsBeforeAsleep is still at or below 0 from before
                // sleeping, so back in Idleing the next timeout leads straight to a new decision.
                logic.SetFaceExpression(GameContext.RandomSource, Moods.Normal);
                if (GameContext.RandomSource.NextBool())
                {
                   _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.StandUp");
                    _state = this.StandUp;
                    return true;
                }

                _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.LayDownIdle");
                _state = this.Idleing;
                return true;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (_state == null)
                    _state = this.StartUpdate;

                // Runs steps until one waits. Because each transition returns true, several steps
                // can pass in one update; for example, EndSleeping hands over to StandUp, which
                // then waits for its own emote.
                while (_state(logic, entity, timestep, facade)) { }
            }

            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade)
            {
                // Only records the clicker; the running step notices it on the next Update.
                // Returns false.
                _interactor = interactor.Id;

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

            public void Stop(FarmAnimalEntityLogic logic)
            {
                // Stopping from outside still plays the stand-up emote and turns off the push
                // resistance started in StartUpdate.
                logic.Emote("dornenor.emote.farmAnimals.StandUp");
                logic.StopPushResist();
            }
        }
    }
}
