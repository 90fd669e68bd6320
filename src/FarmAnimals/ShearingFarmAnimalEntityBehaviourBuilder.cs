/*
 * Keeps a farm animal turned side-on to whoever is shearing it while a shearing emote plays, then
 * sends it back to idle. Associate has to store the shearer's id first. Update resolves that id
 * each call and goes idle if the lookup fails or the shearer is more than 16 units from the
 * animal's eyes. On the first successful Update it picks a side at random, starts the shearing
 * emote and a sound, and derives the timeout from what Emote returns. The Store,
 * StorePersistenceData and Restore methods are empty, so nothing is persisted.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals {
    public class ShearingFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder {

        public static string KindCode = "dornenor.farmAnimalBehaviour.Shearing";

        string IFarmAnimalEntityBehaviourBuilder.Kind() {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance() {
            return new ShearingFarmAnimalEntityBehaviour();
        }

        private class ShearingFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour {
            private bool _initialized;

            /// <summary>
            /// Stored as an id and resolved through the facade on every update.
            /// </summary>
            private EntityId _shearer;
            private float _rotation;
            private Timestep _timeout;

            string IFarmAnimalEntityBehaviour.Kind() {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                Entity shearer;

                if (!facade.TryGetEntity(_shearer, out shearer)) {
                    logic.GoIdleBehaviour();
                    return;
                }

                if (!_initialized) {
                    _initialized = true;
                    // A random choice of -PI/2 or +PI/2 that decides which flank faces the
                    // shearer.
                    _rotation = (float)((GameContext.RandomSource.NextBool() ? -1 : 1) * System.Math.PI * 0.5);
                    // The emote's returned value, added to the current timestep, gives the end
                    // time.
                    _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.Shearing");
                    logic.PlaySound(-1);
                }


                Vector3D direction = shearer.EyesPosition() - entity.EyesPosition();
                if (direction.Length() > 16.0) {
                    logic.GoIdleBehaviour();
                    return;
                }

                Heading targetHeading = Heading.FromVector(direction).RotateX(_rotation);
                // Turns with a fixed 0.3 smoothing factor instead of the template's.
                Heading heading = Heading.Lerp(logic.Heading(), targetHeading, 0.3f);

                // Clears any look-at target each update, so the head follows the sideways body
                // heading.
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
                _shearer = interactor.Id;
            }

            public void Stop(FarmAnimalEntityLogic farmAnimalEntityLogic) {
            }
        }
    }
}
