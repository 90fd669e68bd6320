/*
 * Makes a farm animal turn toward a nearby player, villager, merchant or other farm animal, look
 * at it, and sometimes walk up to it, until a random timeout passes or the target is lost. Each
 * Instance call returns a new behaviour object, so each animal keeps its own target, timeout and
 * walk flags. Only the search list is static and shared between them. Update runs each tick in a
 * fixed order: find a target, check it, turn toward it, maybe walk, check the timeout. It hands
 * control back through GoIdleBehaviour when any check fails. Associate can set the target before
 * the first Update, which skips the search.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals {
    public class LookAtPlayerFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder {

        /// <summary>
        /// Both the builder's and the behaviour's Kind return this field, so they report the same
        /// code while it is left unchanged.
        /// </summary>
        public static string KindCode = "dornenor.farmAnimalBehaviour.LookAtPlayer";

        string IFarmAnimalEntityBehaviourBuilder.Kind() {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance() {
            return new LookAtPlayerFarmAnimalEntityBehaviour();
        }

        /// <summary>
        /// Static shortcut that returns the same kind of new behaviour as the interface method, for
        /// callers that have no builder object.
        /// </summary>
        public static IFarmAnimalEntityBehaviour Instance() {
            return new LookAtPlayerFarmAnimalEntityBehaviour();
        }

        private class LookAtPlayerFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour {
            private Timestep _timeout;
            private Entity _player;
            private bool _canWalk;
            private bool _walked;
            private bool _walking;
            private bool _initialized;
            /// <summary>
            /// Scratch list reused by every instance to collect search results. It is only used
            /// inside a lock on itself, so two animals updating at once cannot fill and read it at
            /// the same time.
            /// </summary>
            private static Lyst<Entity> _spareEntities = new Lyst<Entity>();
            string IFarmAnimalEntityBehaviour.Kind() {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                // The search runs only while no target is set. Once a target is chosen, or
                // supplied by Associate, it is kept for the life of this behaviour.
                if (_player == null) {
                    lock (_spareEntities) {
                        _spareEntities.Clear();
                        // The filter keeps players, villagers, merchants and farm animals and
                        // drops this animal by comparing Ids. For example, with a player and this
                        // animal in range, the list ends up holding only the player.
                        facade.FindAllEntitiesInRange(_spareEntities, entity.Physics.Position, Constants.FarmAnimalPlayerSearchDistance, searchEntity => {
                            if (searchEntity.PlayerEntityLogic == null && searchEntity.VillagerEntityLogic == null && searchEntity.MerchantEntityLogic == null &&
                                searchEntity.FarmAnimalEntityLogic == null) {
                                return false;
                            }

                            return searchEntity.Id != entity.Id;
                        });

                        // Picks one candidate at random. With no match, _player stays null and the
                        // next check sends the animal to idle.
                        if (_spareEntities.Count > 0) {
                            _player = GameContext.RandomSource.Pick(_spareEntities);
                        } else {
                            _player = null;
                        }
                    }
                }

                // Also catches a target that was disposed after it was picked or associated.
                if (_player == null || _player.IsDisposed) {
                    logic.GoIdleBehaviour();
                    return;
                }

                // Set up once, after a target is confirmed. The timeout is the current timestep
                // plus a random value from 2000000 to 10000000, and walking is allowed when
                // NextDouble is at most 0.3.
                if (!_initialized) {
                    _initialized = true;
                    _timeout = timestep + GameContext.RandomSource.Next(2000000, 10000000);
                    _canWalk = GameContext.RandomSource.NextDouble() <= 0.3;
                }

                // A pet whose follow entity is farther away than PetFollowMinFollowDistance stops
                // looking and goes idle.
                var petLogic = logic as FarmAnimals.Pets.PetEntityLogic;
                if (petLogic != null) {
                    Entity followEntity;
                    if (petLogic.TryGetFollowEntity(facade, out followEntity)) {
                        if ((followEntity.Physics.Position - entity.Physics.Position).Length() > Constants.PetFollowMinFollowDistance) {
                            logic.GoIdleBehaviour();
                            return;
                        }
                    }
                }

                Vector3D direction = _player.EyesPosition() - entity.EyesPosition();
                if (direction.Length() > 16.0) {
                    logic.GoIdleBehaviour();
                    return;
                }

                Heading targetHeading = Heading.FromVector(direction);
                // The heading moves only part of the way toward the target each update, by the
                // template's TurnSmoothingFactor.
                Heading heading = Heading.Lerp(logic.Heading(), targetHeading, logic.Specification.Template.TurnSmoothingFactor);

                // Look-at starts once the X change in heading for this update is under PI/8.
                if (System.Math.Abs((logic.Heading() - heading).X) < System.Math.PI / 8.0) {
                    logic.SetLookAt(_player.Id);

                    // _walked limits each behaviour instance to one walk.
                    if (_canWalk && !_walked) {
                        _walked = true;
                        _walking = true;
                    }
                }

                // The walk stops within 3 units of the target or when walking is deflected, and
                // never restarts. The distance is measured before this update's move.
                if (_walking) {
                    logic.WalkTowards(heading);
                    if (direction.Length() < 3.0) _walking = false;

                    if (logic.IsWalkingDeflected()) {
                        _walking = false;
                    }
                }

                logic.SetHeading(heading);
                // The timeout ends the behaviour even in the middle of a walk.
                if (timestep > _timeout) logic.GoIdleBehaviour();
            }

            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade) {
                return false;
            }

            void IFarmAnimalEntityBehaviour.Store(FarmAnimalEntityLogic logic, Blob blob) {
            }

            void IFarmAnimalEntityBehaviour.StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob) {
            }

            void IFarmAnimalEntityBehaviour.Restore(FarmAnimalEntityLogic logic, Blob blob) {
            }

            /// <summary>
            /// Returns true, unlike the other behaviours shown, which return false.
            /// </summary>
            public bool IsSwitchable() {
                return true;
            }

            public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor) {
                // A non-null target here means the first Update skips the range search.
                _player = interactor;
            }

            public void Stop(FarmAnimalEntityLogic logic) {
                // Clears the look-at target so the animal no longer tracks the entity after the
                // behaviour ends.
                logic.SetLookAt(EntityId.NullEntityId);
            }
        }
    }
}
