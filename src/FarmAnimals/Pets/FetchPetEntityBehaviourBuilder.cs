/*
 * Runs a pet's fetch game as a state machine that advances one step per tick: find a throwable toy
 * that can be picked up, run to it, take its item stack, carry it back to the interacting entity
 * and drop it there. Update switches on _fetchState to handle movement and phase changes. The
 * _state delegate chain plays timed sit and pick-up effects: each step sets _timeout from the
 * duration the effect returns, then replaces _state with the next step. Both paths share
 * _giveUpTimeout, _pickingUp and _stack. Failed lookups and timeouts end in GoToIdle, whose Stop
 * drops any carried stack using the facade cached by the last Update.
 */
using System;
using System.Diagnostics;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Plukit.Base;

namespace Dornenor.FarmAnimals.Pets
{
    /// <summary>
    /// Hands out fetch behaviours, either unbound or bound to an interactor, and decides which
    /// items can start a game of fetch.
    /// </summary>
    public class FetchPetEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder, IPetPlayable
    {
        /// <summary>
        /// Returned by both the builder's Kind and the behaviour's Kind, so the two always report
        /// the same kind.
        /// </summary>
        public const string KindCode = "dornenor.petBehaviour.Fetch";

        private class FetchPetEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            /// <summary>
            /// The normal order is Facing, Waiting, Chasing, PickUp, Returning, Drop, but None and
            /// Waiting can jump straight to Chasing when a toy is found. None is the scanning entry
            /// state and is also the state Stop resets to.
            /// </summary>
            private enum FetchState
            {
                Facing,
                Waiting,
                Chasing,
                PickUp,
                Returning,
                Drop,
                None
            }

            private FetchState _fetchState = FetchState.None;

            /// <summary>
            /// The current animation step. In the pick-up chain a false return means the sequence
            /// has finished; the Waiting case ignores the return value. Null means no animation has
            /// been started.
            /// </summary>
            private Func<PetEntityLogic, Entity, Timestep, EntityUniverseFacade, bool> _state;
            /// <summary>
            /// Cached on every Update because Stop receives no facade; it stays null until the
            /// first Update, so a Stop before then drops nothing.
            /// </summary>
            private EntityUniverseFacade _facade;
            /// <summary>
            /// The entity the pet faces, waits beside and returns the toy to; it is set by the
            /// interactor constructor or by Associate.
            /// </summary>
            private EntityId _interactor;

            /// <summary>
            /// Shared by both animation chains; each step sets it to now plus the duration its
            /// effect returns.
            /// </summary>
            private Timestep _timeout;

            /// <summary>
            /// Counts extra sit loops. SitBegin starts the first loop, and SittingLoop replays it
            /// while the count is below MaxSitWaitCount, so the pet plays four loops in total
            /// before the end effect.
            /// </summary>
            private int _sitCount;
            private const int MaxSitWaitCount = 3;

            /// <summary>
            /// Target heading for steering, recalculated from the delta at most once every
            /// PickUpGrace timesteps and nudged by deviation on each tick between recalculations.
            /// </summary>
            private Heading _chaseHeading;
            /// <summary>
            /// Time when walking first became deflected; Null while the pet is not blocked.
            /// </summary>
            private Timestep _deflectionTimeStep;
            private Timestep _chaseStartTimeStep;
            /// <summary>
            /// Deadline for the current phase; the timer restarts when the pet enters Chasing and
            /// again when it enters Returning.
            /// </summary>
            private Timestep _giveUpTimeout;
            private const int GiveUpTimeout = 20000000;

            /// <summary>
            /// Null while no happy sound is scheduled; otherwise the time the next one plays, set
            /// randomly between X and Y of the range below.
            /// </summary>
            private Timestep _happySoundTimeout;
            private Vector2I _happySoundTimeoutRange = new Vector2I(500000, 1000000);

            private EntityId _toyEntity;
            /// <summary>
            /// Makes PickUp and Drop do their setup only on their first tick and then wait
            /// PickUpGrace timesteps before running the animation chain.
            /// </summary>
            private bool _pickingUp;
            private Timestep _pickUpTimeout;
            private const int PickUpGrace = 500000;
            /// <summary>
            /// The item stack the pet carries. It is taken from the toy in PickUp and put back into
            /// the world by Stop.
            /// </summary>
            private ItemStack _stack;

            /// <summary>
            /// The parameterless constructor below leaves _interactor at its default until
            /// Associate assigns it.
            /// </summary>
            public FetchPetEntityBehaviour(Entity interactor)
            {
                _interactor = interactor.Id;
            }

            public FetchPetEntityBehaviour() { }

            public string Kind()
            {
                return KindCode;
            }

            public void Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {

                var petLogic = logic as PetEntityLogic;

                if (petLogic == null)
                {
                    // A non-pet logic throws only when a debugger is attached; otherwise the
                    // behaviour quietly hands over to idle.
                    if (Debugger.IsAttached)
                    {
                        throw new Exception("Using pet behaviours on a non pet is bad!");
                    }
                    else
                    {
                        GoToIdle(logic);
                    }
                    return;
                }

                _facade = facade;

                switch (_fetchState)
                {
                    // Scans ThrowSearchDistance around the pet for dropped fetchable toys. If one
                    // is found, the pet chases a randomly chosen one straight away. Otherwise,
                    // only when no animation has started yet, it begins sitting and walks to face
                    // the interactor.
                    case FetchState.None:
                        var toys = Allocator.EntityLystAllocator.Allocate();
                        facade.FindAllEntitiesInRange(toys, entity.Physics.Position, Constants.ThrowSearchDistance, IsDroppedToy);
                        if (toys.Count > 0)
                        {
                            var position = toys[GameContext.RandomSource.Next(toys.Count)];
                            _toyEntity = position.Id;
                            _fetchState = FetchState.Chasing;
                            // Any non-null step will do here, because Chasing never calls _state;
                            // what matters is that _state is no longer null.
                            _state = SittingEnd;
                            _giveUpTimeout = timestep + GiveUpTimeout;
                            toys.Clear();
                        }
                        else if (_state == null)
                        {
                            _state = StartSitUpdate;
                            _fetchState = FetchState.Facing;
                            _giveUpTimeout = timestep + GiveUpTimeout;
                        }
                        Allocator.EntityLystAllocator.Release(ref toys);
                        break;

                    // Walks toward the interactor. It switches to Waiting within 2.5 units and
                    // idles when the interactor is at or beyond MaxFollowDistance or the give-up
                    // time passes.
                    case FetchState.Facing:
                        if (timestep >= _giveUpTimeout)
                        {
                            GoToIdle(logic);
                            break;
                        }
                        Entity interactor;
                        if (!facade.TryGetEntity(_interactor, out interactor))
                        {
                            GoToIdle(logic);
                            break;
                        }
                        var toInteractor = interactor.Physics.Position - entity.Physics.Position;
                        UpdateMovement(logic, entity, timestep, toInteractor, 2.5f, petLogic.MaxFollowDistance(), FetchState.Waiting);
                        break;

                    // This state has no give-up check of its own. It ends when a toy appears after
                    // the interactor drops an item, or when the sit chain reaches SittingEnd and
                    // idles.
                    case FetchState.Waiting:
                        Entity inter;
                        if (!facade.TryGetEntity(_interactor, out inter))
                        {
                            GoToIdle(logic);
                            break;
                        }

                        // The search radius here is MaxFollowDistance, not ThrowSearchDistance as
                        // in None.
                        if (!inter.Inventory.ItemDroppedTimestamp.IsNull())
                        {
                            var lyst = Allocator.EntityLystAllocator.Allocate();
                            facade.FindAllEntitiesInRange(lyst, entity.Physics.Position, petLogic.MaxFollowDistance(), IsDroppedToy);
                            if (lyst.Count > 0)
                            {
                                var toy = lyst[GameContext.RandomSource.Next(lyst.Count)];
                                _toyEntity = toy.Id;
                                _fetchState = FetchState.Chasing;
                                // Because _fetchState is now Chasing, the call below to SittingEnd
                                // only returns false and never idles.
                                _state = SittingEnd;
                                _giveUpTimeout = timestep + GiveUpTimeout;
                                lyst.Clear();
                            }
                            Allocator.EntityLystAllocator.Release(ref lyst);
                        }

                        // Restore does not rebuild _state, so a pet restored into Waiting arrives
                        // here with null and goes idle.
                        if (_state == null)
                        {
                            GoToIdle(logic);
                            break;
                        }

                        _state(petLogic, entity, timestep, facade);
                        var toward = inter.EyesPosition() - entity.EyesPosition();
                        // The pet turns to look at the interactor only within 16 units, and only
                        // once the smoothed heading change is under 0.3927 in X.
                        if (toward.Length() > 16d)
                        {
                            break;
                        }
                        var difference = Heading.Lerp(logic.Heading(), Heading.FromVector(toward), logic.Specification.Template.TurnSmoothingFactor);

                        if (Math.Abs((logic.Heading() - difference).X) < 0.39269908169872414)
                        {
                            logic.SetLookAt(_interactor);
                        }
                        break;

                    // Runs to the toy and moves to PickUp within 1 unit. While chasing, it plays a
                    // happy sound after a random delay, clears the timer, and schedules a new one
                    // on the next tick.
                    case FetchState.Chasing:
                        Entity ovj;
                        if (!facade.TryGetEntity(_toyEntity, out ovj))
                        {
                            GoToIdle(logic);
                            break;
                        }
                        if (timestep >= _giveUpTimeout)
                        {
                            GoToIdle(logic);
                            break;
                        }
                        var delta = ovj.Physics.Position - entity.Physics.Position;
                        UpdateMovement(logic, entity, timestep, delta, 1f, FetchState.PickUp);
                        if (_happySoundTimeout.IsNull())
                        {
                            _happySoundTimeout = timestep + GameContext.RandomSource.Next(_happySoundTimeoutRange.X,
                                _happySoundTimeoutRange.Y);
                        }
                        if (timestep >= _happySoundTimeout)
                        {
                            DoHappySound(logic, entity);
                            _happySoundTimeout = Timestep.Null;
                        }
                        break;

                    // First tick: takes the stack from the toy entity and queues StartPickUp.
                    // Later ticks: after PickUpGrace, runs the chain every tick until PickUpEnd
                    // returns false, then moves to Returning with a fresh give-up deadline.
                    case FetchState.PickUp:
                        if (!_pickingUp)
                        {
                            _pickingUp = true;
                            _pickUpTimeout = timestep + PickUpGrace;

                            Entity itemEntity;
                            if (!facade.TryGetEntity(_toyEntity, out itemEntity))
                            {
                                GoToIdle(logic);
                                break;
                            }

                            var component = itemEntity.ItemEntityLogic;

                            if (component == null || !component.CanBePickedUp())
                            {
                                GoToIdle(logic);
                                break;
                            }
                            // The stack is saved before Take hands the toy to the pet; Stop or
                            // Store later reads it from _stack.
                            _stack = component.Stack;
                            component.Take(entity);
                            _state = StartPickUp;
                        }
                        else if (timestep >= _pickUpTimeout)
                        {
                            if (_state == null)
                            {
                                GoToIdle(logic);
                                break;
                            }
                            if (!_state(petLogic, entity, timestep, facade))
                            {
                                _pickingUp = false;
                                _fetchState = FetchState.Returning;
                                _giveUpTimeout = timestep + GiveUpTimeout;
                                break;
                            }
                        }
                        break;

                    // Carries the stack back and moves to Drop within 3 units of the interactor.
                    case FetchState.Returning:
                        Entity itr;
                        if (!facade.TryGetEntity(_interactor, out itr))
                        {
                            GoToIdle(logic);
                            break;
                        }
                        if (timestep >= _giveUpTimeout)
                        {
                            GoToIdle(logic);
                            break;
                        }
                        var back = itr.Physics.Position - entity.Physics.Position;
                        UpdateMovement(logic, entity, timestep, back, 3f, FetchState.Drop);
                        break;

                    // Replays the pick-up animation as the drop. Once it finishes, the pet is
                    // marked petted today, and GoToIdle's Stop actually puts _stack back into the
                    // world.
                    case FetchState.Drop:
                        if (!_pickingUp)
                        {
                            _pickingUp = true;
                            _pickUpTimeout = timestep + PickUpGrace;
                            _state = StartPickUp;
                        }
                        else if (timestep >= _pickUpTimeout)
                        {
                            if (_state == null)
                            {
                                GoToIdle(logic);
                                break;
                            }
                            if (!_state(petLogic, entity, timestep, facade))
                            {
                                _pickingUp = false;
                                logic.SetPettedToday(entity);
                                GoToIdle(logic);
                                break;
                            }
                        }
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                    }
                }

            /// <summary>
            /// Within stopDistance the state only changes and the pet does not move that tick.
            /// Otherwise it turns smoothly toward _chaseHeading and walks. On the first deflected
            /// tick it jumps, and if it stays blocked for more than 1000000 timesteps it idles.
            /// </summary>
            private void UpdateMovement(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, Vector3D delta, float stopDistance, FetchState nextState)
            {
                if (delta.Length() < stopDistance)
                {
                    _fetchState = nextState;
                }
                else
                {
                    // Recalculates the target heading only once at least PickUpGrace timesteps
                    // have passed since the last recalculation, so steering does not jitter on
                    // every tick.
                    if (!(timestep - _chaseStartTimeStep < PickUpGrace))
                    {
                        _chaseStartTimeStep = timestep;
                        _chaseHeading = Heading.FromVector(delta);
                    }
                    var heading = Heading.Lerp(logic.Heading(), _chaseHeading, logic.Specification.Template.TurnSmoothingFactor);

                    logic.SetHeading(heading);
                    logic.WalkTowards(heading);

                    if (logic.IsWalkingDeflected())
                    {
                        if (_deflectionTimeStep.IsNull())
                        {
                            logic.Jump();
                            _deflectionTimeStep = timestep;
                        }
                        if (timestep - _deflectionTimeStep > 1000000L)
                        {
                            GoToIdle(logic);
                            return;
                        }
                    }
                    else
                    {
                        _deflectionTimeStep = Timestep.Null;
                    }

                    // Deviation builds up on the target between recalculations, which gives the
                    // chase a wandering path.
                    _chaseHeading += entity.Physics.Deviation.X_()*Constants.PetWanderDeviationFactor;
                }
            }

            /// <summary>
            /// Adds a give-up distance check before moving; only Facing uses this overload.
            /// </summary>
            private void UpdateMovement(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, Vector3D delta, float stopDistance, float giveUpDistance, FetchState nextState)
            {
                if (delta.Length() >= giveUpDistance)
                {
                    GoToIdle(logic);
                    return;
                }
                UpdateMovement(logic, entity, timestep, delta, stopDistance, nextState);
            }

            /// <summary>
            /// The specification may return no sound code, in which case nothing plays.
            /// </summary>
            private static void DoHappySound(FarmAnimalEntityLogic logic, Entity entity)
            {
                var soundCode = logic.Specification.PickHappySound(GameContext.RandomSource);
                if (!string.IsNullOrEmpty(soundCode))
                {
                    BaseEffects.PlaySound(entity, soundCode, -1.0d);
                }
            }

            /// <summary>
            /// Filter for both toy searches: the entity must carry item logic whose stack can be
            /// picked up and whose item passes CanItemActivateBehaviour.
            /// </summary>
            private static bool IsDroppedToy(Entity entity)
            {
                var component = entity.ItemEntityLogic;
                if (component == null)
                {
                    return false;
                }
                return component.CanBePickedUp() && CanItemActivateBehaviour(component.Stack.Item);
            }

            /// <summary>
            /// Example: at t = 100 with a 300-timestep ".begin" effect, PickUpBegin waits until
            /// after t = 400, then plays ".end" and PickUpEnd returns false once that effect's
            /// duration has passed.
            /// </summary>
            private bool StartPickUp(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                _timeout = timestep + logic.DoPickUpEffects(".begin");
                _state = PickUpBegin;
                return true;
            }

            private bool PickUpBegin(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (timestep <= _timeout)
                {
                    return true;
                }
                _timeout = timestep + logic.DoPickUpEffects(".end");
                _state = PickUpEnd;
                return true;
            }

            private bool PickUpEnd(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                return timestep <= _timeout;
            }

            private bool StartSitUpdate(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                _timeout = timestep + logic.DoSittingEffects(".begin");
                _state = SitBegin;
                return true;
            }

            /// <summary>
            /// While the begin effect plays it returns false. If the pet has left Waiting, it skips
            /// the loops and plays the end effect.
            /// </summary>
            private bool SitBegin(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (timestep <= _timeout)
                {
                    return false;
                }
                if (_fetchState != FetchState.Waiting)
                {
                    _timeout = timestep + logic.DoSittingEffects(".end");
                    _state = SittingEnd;
                    return false;
                }
                DoHappySound(logic, entity);
                _timeout = timestep + logic.DoSittingEffects(".loop");
                _state = SittingLoop;
                return true;
            }

            private bool SittingLoop(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (timestep <= _timeout)
                {
                    return false;
                }
                if (_fetchState != FetchState.Waiting || _sitCount >= MaxSitWaitCount)
                {
                    _timeout = timestep + logic.DoSittingEffects(".end");
                    _state = SittingEnd;
                    return false;
                }
                _timeout = timestep + logic.DoSittingEffects(".loop");
                _sitCount++;
                return true;
            }

            /// <summary>
            /// Idles only if the pet is still Waiting after the end effect, which is how an
            /// unanswered wait finishes.
            /// </summary>
            private bool SittingEnd(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (timestep <= _timeout)
                {
                    return false;
                }
                if (_fetchState != FetchState.Waiting)
                {
                    return false;
                }
                GoToIdle(logic);
                return false;
            }

            /// <summary>
            /// Clicks are not consumed while fetching.
            /// </summary>
            public bool InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade)
            {
                return false;
            }

            /// <summary>
            /// Saves the state name. Only PickUp, Returning and Drop save the carried stack (when
            /// it has an item) and _pickingUp. Timers, _interactor, _toyEntity and _state are not
            /// saved.
            /// </summary>
            public void Store(FarmAnimalEntityLogic logic, Blob blob)
            {
                blob.SetString("fetchState", ToString(_fetchState));

                switch (_fetchState)
                {
                    case FetchState.Facing:
                    case FetchState.Waiting:
                    case FetchState.None:
                    case FetchState.Chasing:
                        break;
                    case FetchState.PickUp:
                    case FetchState.Returning:
                    case FetchState.Drop:
                        if (_stack.Item != null)
                        {
                            var stackBlob = blob.FetchBlob("stack");
                            stackBlob.SetLong("count", _stack.Count);
                            _stack.Item.Store(stackBlob.FetchBlob("item"));
                        }
                        blob.SetBool("pickingUp", _pickingUp);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            public void Restore(FarmAnimalEntityLogic logic, Blob blob)
            {
                // A missing entry reads as "none", so the pet starts by scanning again.
                _fetchState = FromString(blob.GetString("fetchState", "none"));

                switch (_fetchState)
                {
                    case FetchState.Facing:
                    case FetchState.Waiting:
                    case FetchState.None:
                    case FetchState.Chasing:
                        break;
                    case FetchState.PickUp:
                    case FetchState.Returning:
                    case FetchState.Drop:
                        if (blob.Contains("stack"))
                        {
                            var stackBlob = blob.GetBlob("stack");
                            // The count is stored as a long and narrowed back to int here.
                            var count = (int)stackBlob.GetLong("count", 0);
                            var item = GameContext.ItemDatabase.SpawnItem(stackBlob.GetBlob("item"), null);
                            _stack = new ItemStack(item, count);
                        }
                        // Defaults to true, so the setup step does not run again and the
                        // previously taken stack is not taken a second time.
                        _pickingUp = blob.GetBool("pickingUp", true);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            public void StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob)
            {
                Store(logic, blob);
            }

            public bool IsSwitchable()
            {
                return true;
            }

            public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor)
            {
                _interactor = interactor.Id;
            }

            /// <summary>
            /// Stop runs first so the carried stack is dropped and the state reset before the logic
            /// moves to its idle behaviour.
            /// </summary>
            private void GoToIdle(FarmAnimalEntityLogic logic)
            {
                Stop(logic);
                logic.GoIdleBehaviour();
            }

            /// <summary>
            /// Resets to None. When a stack is held and a facade is cached, it drops the stack in
            /// the direction the pet faces and then empties _stack.
            /// </summary>
            public void Stop(FarmAnimalEntityLogic logic)
            {
                _fetchState = FetchState.None;

                if (_stack.Count <= 0 || _facade == null)
                {
                    return;
                }

                var petLogic = logic as PetEntityLogic;

                if (petLogic != null)
                {
                    petLogic.DropItem(_stack, _facade, petLogic.Heading().ToVector());
                }

                _stack = new ItemStack(Item.NullItem, 0);
            }

            /// <summary>
            /// Accepts both lowercase and capitalised names; any other text throws.
            /// </summary>
            private static FetchState FromString(string state)
            {
                switch (state)
                {
                    case "facing":
                    case "Facing":
                        return FetchState.Facing;
                    case "waiting":
                    case "Waiting":
                        return FetchState.Waiting;
                    case "chasing":
                    case "Chasing":
                        return FetchState.Chasing;
                    case "pickUp":
                    case "PickUp":
                        return FetchState.PickUp;
                    case "returning":
                    case "Returning":
                        return FetchState.Returning;
                    case "drop":
                    case "Drop":
                        return FetchState.Drop;
                    case "none":
                    case "None":
                        return FetchState.None;
                    default:
                        throw new ArgumentOutOfRangeException("state",state,null);
                }
            }

            /// <summary>
            /// Writes the lowercase form that FromString reads back.
            /// </summary>
            private static string ToString(FetchState state)
            {
                switch (state)
                {
                    case FetchState.Facing:
                        return "facing";
                    case FetchState.Waiting:
                        return "waiting";
                    case FetchState.Chasing:
                        return "chasing";
                    case FetchState.PickUp:
                        return "pickUp";
                    case FetchState.Returning:
                        return "returning";
                    case FetchState.Drop:
                        return "drop";
                    case FetchState.None:
                        return "none";
                    default:
                        throw new ArgumentOutOfRangeException("state",state,null);
                }
            }
        }

        public bool CanActivateBehaviour(Item item)
        {
            return CanItemActivateBehaviour(item);
        }

        /// <summary>
        /// The item needs a ThrowableComponent that reports WillPetFetch.
        /// </summary>
        internal static bool CanItemActivateBehaviour(Item item)
        {
            return item.Configuration.Components.Contains<ThrowableComponent>() && item.Configuration.Components.Get<ThrowableComponent>().WillPetFetch();
        }

        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new FetchPetEntityBehaviour();
        }

        public static IFarmAnimalEntityBehaviour Instance()
        {
            return new FetchPetEntityBehaviour();
        }

        /// <summary>
        /// Binds the new behaviour to the given interactor, which it faces, waits for and returns
        /// to.
        /// </summary>
        public static IFarmAnimalEntityBehaviour InteractorInstance(Entity Interactor)
        {
            return new FetchPetEntityBehaviour(Interactor);
        }
    }
}
