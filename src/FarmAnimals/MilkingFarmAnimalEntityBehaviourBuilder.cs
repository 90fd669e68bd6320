/*
 * Keeps a farm animal standing side-on to the entity milking it while a milking emote plays, then
 * returns it to idle. Associate must store the milker's id before Update runs. Each Update looks
 * that id up again and goes idle if it no longer resolves or the milker is more than 16 units from
 * the animal's eyes. The first successful Update picks a side, starts the emote and a sound, and
 * sets the timeout from the value Emote returns. Store, StorePersistenceData and Restore do
 * nothing, so none of this state is saved.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals {
    public class MilkingFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder {

        public static string KindCode = "dornenor.farmAnimalBehaviour.Milking";

        string IFarmAnimalEntityBehaviourBuilder.Kind() {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance() {
            return new MilkingFarmAnimalEntityBehaviour();
        }

        private class MilkingFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour {
            private bool _initialized;

            /// <summary>
            /// Only the id is kept, and it is looked up again on every update.
            /// </summary>
            private EntityId _milker;
            private float _rotation;
            private Timestep _timeout;

            string IFarmAnimalEntityBehaviour.Kind() {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                Entity milker;

                if (!facade.TryGetEntity(_milker, out milker)) {
                    logic.GoIdleBehaviour();
                    return;
                }

                if (!_initialized) {
                    _initialized = true;
                    // Either -PI/2 or +PI/2, chosen at random, so the animal turns one flank, left
                    // or right, toward the milker.
                    _rotation = (float)((GameContext.RandomSource.NextBool() ? -1 : 1) * System.Math.PI * 0.5);
                    // The value Emote returns, added to the current timestep, marks when the
                    // behaviour ends.
                    _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.Milking");
                    logic.PlaySound(-1);
                }


                Vector3D direction = milker.EyesPosition() - entity.EyesPosition();
                if (direction.Length() > 16.0) {
                    logic.GoIdleBehaviour();
                    return;
                }

                Heading targetHeading = Heading.FromVector(direction).RotateX(_rotation);
                // Uses a fixed smoothing of 0.3 rather than the template's TurnSmoothingFactor.
                Heading heading = Heading.Lerp(logic.Heading(), targetHeading, 0.3f);

                // Clears the look-at target on every update, so the animal does not look straight
                // at the milker while it stands sideways.
                logic.SetLookAt(EntityId.NullEntityId);
                logic.SetHeading(heading);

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

            public bool IsSwitchable() {
                // Returns false, unlike the look-at behaviour.
                return false;
            }

            public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor) {
                _milker = interactor.Id;
            }

            public void Stop(FarmAnimalEntityLogic farmAnimalEntityLogic) {
            }
        }
    }
}
