/*
 * Builds a behaviour that leads a farm animal to a nearby feeder and feeds it there, lowering its
 * hunger and raising its poop count. Update loops over step methods held in _state: StartUpdate,
 * WalkToFeeder, EatAtFeeder, EatingBegin, EatingLoop and EatingEnd. A step returning true runs the
 * next step in the same update, and false waits for a later update. Several steps check again that
 * the feeder exists, still holds the animal's feed kind, and that the animal is not well fed, and
 * go idle otherwise. While walking, an animal that stops making progress eats where it stands,
 * unless a nearby player is facing it, in which case it jumps.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.TileStates;

namespace Dornenor.FarmAnimals
{
    public class EatAtFeederFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        // KindCode must match 'farmAnimalBehaviour.Kind'
        public static string KindCode = "dornenor.farmAnimalBehaviour.EatAtFeeder";

        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new EatAtFeederFarmAnimalEntityBehaviour();
        }

        public static IFarmAnimalEntityBehaviour Instance()
        {
            return new EatAtFeederFarmAnimalEntityBehaviour();
        }

        private class EatAtFeederFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            private Func<FarmAnimalEntityLogic, Entity, Timestep, EntityUniverseFacade, bool> _state;
            private bool _interacted;
            private Timestep _timeout;
            private EntityId _feeder;
            private bool _walked;
            private bool _walking;
            /// <summary>
            /// Set in EatingLoop when a hungry animal finds the feeder empty; EatingEnd then plays
            /// the unhappy effects once before idling.
            /// </summary>
            private bool _unhappy;

            /// <summary>
            /// _lastChange is the last position from which the animal moved more than
            /// FarmAnimalStuckDelta. _forceFeedTimer is the timestep when it stopped making such
            /// progress, or Null while it keeps moving.
            /// </summary>
            private Vector3D _lastChange;
            private Timestep _forceFeedTimer;
            private Vector3D _target;

            string IFarmAnimalEntityBehaviour.Kind()
            {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (_state == null) { _state = this.StartUpdate; }
                while(_state(logic, entity, timestep, facade)) { }
            }

            private bool StartUpdate(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                // Set by the first search predicate whenever it meets any feeder, even one without
                // suitable food.
                var options = false;
                var hungry = !logic.Status.IsWellFed();
                var feedKind = logic.FeedKind();

                //find a nearby bowl that holds something to eat
                var feeder = facade.FindNearestEntityInRange(
                    entity.Physics.Position, 10f, p =>
                    {
                        var t = p.Logic as FeederTileStateEntityLogic;
                        if (t == null) { return false; }

                        options = true;
                        if (t.HoldsFood(feedKind)) { return true; }
                        return false;
                    });

                //if nothing to eat, find a nearby bowl
                if (hungry && options && feeder == null)
                {
                    feeder = facade.FindNearestEntityInRange(
                        entity.Physics.Position, 10f,
                        p => p.Logic is FeederTileStateEntityLogic);
                }

                if (feeder == null)
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                _feeder = feeder.Id;
                Entity feederEntity;
                if (!facade.TryGetEntity(_feeder, out feederEntity))
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                // The cast holds because both search predicates accept only entities whose logic
                // is FeederTileStateEntityLogic.
                var feederData = (FeederTileStateEntityLogic)feederEntity.Logic;

                _target = feederData.PickFeederSite(entity.Physics.Position);
                // The walk is limited to 10 seconds' worth of timesteps; after that, WalkToFeeder
                // moves on to eating from wherever the animal is.
                _timeout = timestep + 10L * Constants.TimestepsPerSecond;

                _state = this.WalkToFeeder;

                return true;
            }

            private bool WalkToFeeder(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                Entity feederEntity;
                if (!facade.TryGetEntity(_feeder, out feederEntity))
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                if (_interacted)
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                var feederData = (FeederTileStateEntityLogic)feederEntity.Logic;
                _target = feederData.PickFeederSite(entity.Physics.Position);

                // Checked on every walking update, so an emptied feeder or a fed animal ends the
                // trip before arrival.
                if (!feederData.HoldsFood(logic.FeedKind()) || logic.Status.IsWellFed())
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                if (timestep > _timeout)
                {
                    // On timeout the animal tries to eat at once; EatAtFeeder checks food and
                    // hunger but not distance.
                    _state = this.EatAtFeeder;
                    return true;
                }

                var delta = _target - entity.Physics.Position;
                var bottomDelta = _target - entity.Physics.BottomPosition();

                // d is the smaller of the distances from the centre and from the bottom position,
                // e.g. 1.5 and 1.0 give 1.0, so either point can satisfy the 1.2 arrival check.
                var d = bottomDelta.Length() > delta.Length() ? delta.Length() : bottomDelta.Length();

                if (d > 16.0)
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                var heading = Heading.FromVector(delta);
                var walkingHeading = Heading.Lerp(logic.Heading(), heading, logic.Specification.Template.TurnSmoothingFactor);

                // Walking starts only once the smoothed heading's X differs from the current one
                // by less than PI/8; until then the animal only turns.
                if (Math.Abs((logic.Heading() - walkingHeading).X) < Math.PI / 8)
                {
                    logic.SetLookAt(_feeder);
                    if (!_walked)
                    {
                        _walked = true;
                        _walking = true;
                    }
                }

                if (_walking)
                {
                    logic.WalkTowards(walkingHeading);

                    if (d <= 1.2)
                    {
                        _walking = false;
                        _state = this.EatAtFeeder;
                        return true;
                    }

                    // Moving more than FarmAnimalStuckDelta from the last recorded position counts
                    // as progress and resets the stuck timer; otherwise the timer starts at the
                    // first update without progress.
                    if ((entity.Physics.Position - _lastChange).Length() > Constants.FarmAnimalStuckDelta)
                    {
                        _lastChange = entity.Physics.Position;
                        _forceFeedTimer = Timestep.Null;
                    }
                    else
                    {
                        if (_forceFeedTimer.IsNull()) _forceFeedTimer = timestep;
                    }

                    // After more than FarmAnimalForceFeedTimer seconds without progress, the
                    // animal eats where it stands, unless a player within
                    // PetForceFeedSuppressionRange is facing it. In that case it jumps and the
                    // stuck timer starts over.
                    if (!_forceFeedTimer.IsNull() && timestep - _forceFeedTimer > Constants.FarmAnimalForceFeedTimer * Constants.TimestepsPerSecond)
                    {
                        var players = Allocator.EntityLystAllocator.Allocate();
                        facade.GetPlayers(players);
                        var playerSuppress = false;
                        foreach (var other in players)
                        {
                            // The vector points from the player to the animal, so facing is tested
                            // along the player's heading.
                            var vector = entity.Physics.Position - other.Physics.Position;
                            if (vector.Length() <= Constants.PetForceFeedSuppressionRange &&
                                this.BeingLoockedAt(vector, other.Logic.Heading().ToVector()))
                            {
                                playerSuppress = true;
                            }
                        }

                        if (!playerSuppress)
                        {
                            // The pooled list is cleared and released on both exits from this
                            // block.
                            players.Clear();
                            Allocator.EntityLystAllocator.Release(ref players);
                            _walking = false;
                            _state = this.EatAtFeeder;
                            return true;
                        }

                        logic.Jump();
                        _forceFeedTimer = Timestep.Null;
                        players.Clear();
                        Allocator.EntityLystAllocator.Release(ref players);
                    }
                }
                else
                {
                    // While the animal is only turning, stuck tracking is reset, so turning time
                    // never counts toward force feeding.
                    _lastChange = Vector3D.Zero;
                    _forceFeedTimer = Timestep.Null;
                }

                logic.SetHeading(walkingHeading);
                return false;
            }

            /// <summary>
            /// True when ray points less than 90 degrees from delta, i.e. their dot product is
            /// positive; e.g. ray (1,0,0) and delta (0,0,2) give 0, which is false.
            /// </summary>
            private bool BeingLoockedAt(Vector3D delta, Vector3D ray)
            {
                delta = delta.Normalized();
                return Vector3D.Dot(ray, delta) > 0.0;
            }

            private bool EatAtFeeder(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                Entity feederEntity;
                if (!facade.TryGetEntity(_feeder, out feederEntity))
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                var feederData = feederEntity.Logic as FeederTileStateEntityLogic;
                if (!feederData.HoldsFood(logic.FeedKind()) || logic.Status.IsWellFed())
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                // DoEatingEffects returns a duration, and '.begin' must finish before the loop
                // phase starts.
                _timeout = timestep + logic.DoEatingEffects(".begin");
                _state = this.EatingBegin;
                return true;
            }

            private bool EatingBegin(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                // Waits until '.begin' has strictly run out, then checks the feeder and hunger
                // again before the loop phase.
                if (timestep <= _timeout) { return false; }

                Entity feederEntity;
                if (!facade.TryGetEntity(_feeder, out feederEntity))
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                var feederData = feederEntity.Logic as FeederTileStateEntityLogic;
                if (!feederData.HoldsFood(logic.FeedKind()) || logic.Status.IsWellFed())
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                _timeout = timestep + logic.DoEatingEffects(".loop");
                _state = this.EatingLoop;

                return true;
            }

            private bool EatingLoop(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                // At the end of '.loop' at most one portion is eaten, so each trip through this
                // step changes hunger and poops by one each.
                if (timestep <= _timeout) { return false; }

                Entity feederEntity;
                if(facade.TryGetEntity(_feeder, out feederEntity))
                {
                    var feederData = (FeederTileStateEntityLogic)feederEntity.Logic;

                    // An empty feeder marks the animal unhappy only if it is hungry. Otherwise, if
                    // the animal is not well fed, hunger drops by 1, one food is consumed, and
                    // poops rise by 1.
                    if (!feederData.HoldsFood(logic.FeedKind()))
                    {
                        if(logic.Status.IsHungry()) _unhappy = true;
                    }
                    else
                    {
                        if (!logic.Status.IsWellFed())
                        {
                            logic.Status.AdjustHunger(-1);
                            feederData.ConsumeFood();
                            logic.Status.AdjustPoops(1);
                        }
                    }
                }

                // The '.end' effects play whether or not anything was eaten or the feeder still
                // exists.
                _timeout = timestep + logic.DoEatingEffects(".end");
                _state = this.EatingEnd;

                return true;
            }

            private bool EatingEnd(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (timestep <= _timeout) { return false; }

                // Returns true while keeping EatingEnd as the state, so this step waits out the
                // unhappy effects and, because _unhappy is now false, goes idle on that later
                // expiry.
                if (_unhappy)
                {
                    _timeout = timestep + logic.DoUnhappyEffects();
                    _unhappy = false;
                    return true;
                }

                logic.GoIdleBehaviour();
                return false;
            }

            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade)
            {
                // Returns false every time; the flag ends the walk on WalkToFeeder's next run but
                // does not interrupt eating.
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

            public void Stop(FarmAnimalEntityLogic logic)
            {
                // Clears the look-at target that WalkToFeeder set on the feeder.
                logic.SetLookAt(EntityId.NullEntityId);
            }
        }
    }
}
