/*
 * Defines the grazing behaviour. A hungry animal standing with a grazable tile under its mouth
 * turns to face that tile, plays begin, loop and end eating effects, and may consume the grass.
 * The behaviour is a state machine: _state holds the current step, and Update keeps calling it
 * while it returns true. A step that hands over at once therefore runs its successor in the same
 * tick, while a step that returns false waits for a later tick. _timeout holds the time the
 * current effect finishes. A click sets _interacted, which sends the begin or first loop step
 * straight to the end. A failed start, or reaching the end, returns the animal to its idle
 * behaviour.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.FarmAnimals;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.FarmAnimals {
    public class GrazingFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder {
        /// <summary>
        /// The key returned by both Kind methods.
        /// </summary>
        public static string KindCode = "dornenor.farmAnimalBehaviour.Grazing";

        string IFarmAnimalEntityBehaviourBuilder.Kind() {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance() {
            return new GrazingFarmAnimalEntityBehaviour();
        }

        /// <summary>
        /// Gives the same result as the interface method, for callers that do not go through a
        /// builder instance.
        /// </summary>
        public static IFarmAnimalEntityBehaviour Instance() {
            return new GrazingFarmAnimalEntityBehaviour();
        }

        class GrazingFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour {
            /// <summary>
            /// Starts as null; the first Update call points it at StartUpdate.
            /// </summary>
            Func<FarmAnimalEntityLogic, Entity, Timestep, EntityUniverseFacade, bool> _state;
            bool _interacted;
            Timestep _timeout;

            string IFarmAnimalEntityBehaviour.Kind() {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                if (_state == null) {
                    _state = StartUpdate;
                }

                // Runs steps until one returns false. Steps return false while _timeout has not
                // passed, after going idle, and when switching to EatingEnd so the end effect
                // starts waiting on the next tick.
                while (_state(logic, entity, timestep, facade)) {
                }
            }

            /// <summary>
            /// Fails unless the animal is hungry and standing. The tile checked is the floored
            /// mouth position with Y replaced by the standing Y, so it is the tile at foot level
            /// under the mouth. That tile must be readable, carry a GrazableComponent, and pass
            /// CheckGrazable.
            /// </summary>
            bool PickFeedLocation(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade, out Vector3I feedLocation, out Tile feedTile) {
                if(!logic.Status.IsHungry()) {
                    feedLocation = Vector3I.Zero;
                    feedTile = default(Tile);
                    return false;
                }

                if (!entity.Physics.StandingPosition.HasValue) {
                    feedLocation = Vector3I.Zero;
                    feedTile = default(Tile);
                    return false;
                }

                feedLocation = Vector3I.QhFloor(entity.MouthLocation());
                feedLocation.Y = entity.Physics.StandingPosition.Value.Y;

                if (!facade.ReadTile(feedLocation, TileAccessFlags.None, ChunkFetchKind.NonPlayerEntityAction, EntityId.NullEntityId, out feedTile)) {
                    return false;
                }

                var grazable = feedTile.Configuration.Components.GetOrDefault<GrazableComponent>();
                if (grazable == null || !grazable.CheckGrazable(facade, feedLocation)) {
                    return false;
                }

                return true;
            }


            /// <summary>
            /// On failure, goes straight to idle. On success, faces the tile's top centre and waits
            /// for the length of the ".begin" effect, as returned by DoEatingEffects.
            /// </summary>
            bool StartUpdate(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                Vector3I feedLocation;
                Tile feedTile;
                if (!PickFeedLocation(logic, entity, timestep, facade, out feedLocation, out feedTile)) {
                    logic.GoIdleBehaviour();
                    return false;
                }

                logic.SetHeading(Heading.FromVector(feedTile.Configuration.TileCenterTop(feedLocation, feedTile) - entity.Physics.Position));
                _timeout = timestep + logic.DoEatingEffects(".begin");
                _state = EatingBegin;
                return true;
            }

            /// <summary>
            /// Once the begin effect is over, a click ends the meal early. Otherwise the first loop
            /// starts at once in the same tick.
            /// </summary>
            bool EatingBegin(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                if (timestep <= _timeout) return false;

                if (_interacted) {
                    _timeout = timestep + logic.DoEatingEffects(".end");
                    _state = EatingEnd;
                    return false;
                }

                _timeout = timestep + logic.DoEatingEffects(".loop");
                _state = EatingLoop1;
                return true;
            }

            /// <summary>
            /// Picks the location again because the animal or the tile may have changed during the
            /// begin effect; if that fails, the meal ends.
            /// </summary>
            bool EatingLoop1(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                if (timestep <= _timeout) return false;

                if (_interacted) {
                    _timeout = timestep + logic.DoEatingEffects(".end");
                    _state = EatingEnd;
                    return false;
                }

                Vector3I feedLocation;
                Tile feedTile;
                if (!PickFeedLocation(logic, entity, timestep, facade, out feedLocation, out feedTile)) {
                    _timeout = timestep + logic.DoEatingEffects(".end");
                    _state = EatingEnd;
                    return false;
                }

                logic.SetHeading(Heading.FromVector(feedTile.Configuration.TileCenterTop(feedLocation, feedTile) - entity.Physics.Position));

                // Cannot be null here, because PickFeedLocation has just checked this same tile.
                var grazable = feedTile.Configuration.Components.GetOrDefault<GrazableComponent>();
                // Only animals with EatsGrass change anything. Each pass lowers hunger by 1,
                // consumes the tile and adds 1 poop; other grazers only play the effects.
                if (logic.Specification.Template.EatsGrass) {
                    logic.Status.AdjustHunger(-1);
                    grazable.Consume(entity, facade, feedLocation);
                    logic.Status.AdjustPoops(1);
                }

                _timeout = timestep + logic.DoEatingEffects(".loop");
                _state = EatingLoop2;
                return true;
            }

            /// <summary>
            /// Plays one more loop and then ends. No click or location check is made here, so one
            /// run of the behaviour feeds at most once.
            /// </summary>
            bool EatingLoop2(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                if (timestep <= _timeout) return false;

                _timeout = timestep + logic.DoEatingEffects(".end");
                _state = EatingEnd;
                return true;
            }

            /// <summary>
            /// Once the end effect is over, control goes back to the idle behaviour.
            /// </summary>
            bool EatingEnd(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                if (timestep <= _timeout) return false;

                logic.GoIdleBehaviour();
                return false;
            }


            /// <summary>
            /// Only records the click. EatingBegin and EatingLoop1 read the flag.
            /// </summary>
            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade) {
                _interacted = true;
                return false;
            }

            /// <summary>
            /// Nothing of the state machine (_state, _timeout, _interacted) is written to or read
            /// from the blob.
            /// </summary>
            void IFarmAnimalEntityBehaviour.Store(FarmAnimalEntityLogic logic, Blob blob) {

            }

            void IFarmAnimalEntityBehaviour.StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob) {
            }

            void IFarmAnimalEntityBehaviour.Restore(FarmAnimalEntityLogic logic, Blob blob) {

            }

            /// <summary>
            /// Reports false for every instance.
            /// </summary>
            public bool IsSwitchable() {
                return false;
            }

            public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor) {
            }

            public void Stop(FarmAnimalEntityLogic farmAnimalEntityLogic) { }
        }
    }
}
