/*
 * Builds a behaviour that sends a farm animal to the nearest feeder within 10 units that holds
 * water, walks it there, and plays drinking effects that consume water from the feeder. Update
 * drives a small state machine in which _state holds the current step method. Each step either
 * switches _state and returns true so the same update runs the next step at once, or returns false
 * to wait for a later update. The steps run StartUpdate, WalkToFeeder, DrinkAtFeeder,
 * DrinkingBegin and DrinkingEnd. A missing feeder, a click, a timeout or a failed distance check
 * sends the animal idle instead, and Store and Restore keep no state.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.TileStates;

namespace Dornenor.FarmAnimals
{
    public class DrinkWaterFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        // KindCode must match 'farmAnimalBehaviour.Kind'
        public static string KindCode = "dornenor.FarmAnimalBehaviour.DrinkWater";

        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new DrinkWaterFarmAnimalEntityBehaviour();
        }

        /// <summary>
        /// Static counterpart of the interface Instance; each call returns a new behaviour with its
        /// own fresh state.
        /// </summary>
        public static IFarmAnimalEntityBehaviour Instance()
        {
            return new DrinkWaterFarmAnimalEntityBehaviour();
        }

        private class DrinkWaterFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            /// <summary>
            /// Null until the first Update. Each step here that returns true has already assigned a
            /// different step, which is what lets the while loop in Update end.
            /// </summary>
            private Func<FarmAnimalEntityLogic, Entity, Timestep, EntityUniverseFacade, bool> _state;
            private bool _interacted;
            private Timestep _timeout;
            private EntityId _feeder;
            /// <summary>
            /// _walked latches the first time the animal faces close enough to the site; _walking
            /// then stays true until arrival or deflection and is never set again.
            /// </summary>
            private bool _walked;
            private bool _walking;
            private Vector3D _target;

            string IFarmAnimalEntityBehaviour.Kind()
            {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if(_state == null) { _state = this.StartUpdate; }
                // Runs steps back to back until one returns false, so several transitions can
                // happen within one timestep.
                while(_state(logic, entity, timestep, facade)) { }
            }

            private bool StartUpdate(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                var feedKind = "water";

                //find a nearby water bowl that holds something to drink
                var feeder = facade.FindNearestEntityInRange(
                    entity.Physics.Position, 10f, p =>
                    {
                        var t = p.Logic as FeederTileStateEntityLogic;
                        if (t == null) { return false; }
                        if (t.HoldsFood(feedKind)) { return true; }
                        return false;
                    });

                // No water-holding feeder within 10 units, so the behaviour ends at once.
                if (feeder == null)
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                _feeder = feeder.Id;
                Entity feederEntity;
                // The found entity is fetched again by id; the cast below relies on the search
                // predicate having matched only FeederTileStateEntityLogic.
                if (!facade.TryGetEntity(_feeder, out feederEntity))
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                var feederData = (FeederTileStateEntityLogic)feederEntity.Logic;

                _target = feederData.PickFeederSite(entity.Physics.Position);
                // A random time limit between the two bounds; WalkToFeeder gives up once the
                // timestep passes it.
                _timeout = timestep + GameContext.RandomSource.Next(2000000, 10000000);

                _state = this.WalkToFeeder;

                return true;
            }

            private bool WalkToFeeder(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (_interacted || timestep > _timeout)
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                Entity feederEntity;
                if (!facade.TryGetEntity(_feeder, out feederEntity))
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                var delta = _target - entity.Physics.Position;

                // A site more than 16 units away ends the trip, e.g. a delta of length 20 goes
                // idle.
                if (delta.Length() > 16.0)
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                var heading = Heading.FromVector(delta);
                // The heading is blended toward the site by TurnSmoothingFactor on each update
                // rather than snapped to it.
                var walkingHeading = Heading.Lerp(logic.Heading(), heading, logic.Specification.Template.TurnSmoothingFactor);
                var feederData = (FeederTileStateEntityLogic)feederEntity.Logic;

                // The site is picked again after delta was computed, so this update steers at the
                // previous site and the next update uses the new one.
                _target = feederData.PickFeederSite(entity.Physics.Position);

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

                    // Arrival is either being deflected or the centre coming within 1 unit of the
                    // site. After that, the nearest collision point must also lie within 1 unit,
                    // or the attempt ends idle.
                    if (logic.IsWalkingDeflected() || delta.Length() <= 1.0)
                    {
                        _walking = false;
                        delta = _target - entity.Physics.NearestCollisionPointTo(_target);
                        if (delta.Length() > 1.0)
                        {
                            logic.GoIdleBehaviour();
                            return false;
                        }

                        // Returns true so that drinking begins on this same update.
                        _state = this.DrinkAtFeeder;

                        return true;
                    }
                }

                logic.SetHeading(walkingHeading);
                // Returns false to keep WalkToFeeder as the state for the next update.
                return false;
            }

            private bool DrinkAtFeeder(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                Entity feederEntity;
                if (!facade.TryGetEntity(_feeder, out feederEntity))
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                // DoEatingEffects returns a duration, and '.begin' must finish before water is
                // consumed.
                _timeout = timestep + logic.DoEatingEffects(".begin");
                _state = this.DrinkingBegin;
                return true;
            }

            private bool DrinkingBegin(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                // Waits until the '.begin' effects have strictly run out.
                if (timestep <= _timeout) { return false; }

                Entity feederEntity;
                if(facade.TryGetEntity(_feeder, out feederEntity))
                {
                    var feederData = (FeederTileStateEntityLogic)feederEntity.Logic;

                    // Water is consumed only if the feeder still exists and still holds some; the
                    // '.end' effects play either way.
                    if (feederData.HoldsFood("water"))
                    {
                        feederData.ConsumeFood();
                    }
                }
                _timeout = timestep + logic.DoEatingEffects(".end");
                _state = this.DrinkingEnd;
                return true;
            }

            private bool DrinkingEnd(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (timestep <= _timeout) { return false; }

                logic.GoIdleBehaviour();
                return false;
            }

            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade)
            {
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
