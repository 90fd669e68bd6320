/*
 * Plays a two-part pooping emote and drops one poop item between the parts. It runs as a small
 * state machine held in a delegate field. Update keeps calling the current state while it returns
 * true, so a state that has finished hands straight to the next one in the same update. A state
 * that returns false waits for the next update. The order is StartUpdate, PoopingBegin,
 * PoopingEnd, then idle. A click before PoopingBegin passes its timeout stops the drop but not the
 * emotes.
 */
using System;
using Plukit.Base;
using Dornenor.Entities;
using Dornenor.Items;
using Dornenor.Logic;


namespace Dornenor.FarmAnimals {
    public class PoopingFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder {

        public static string KindCode = "dornenor.farmAnimalBehaviour.Pooping";

        string IFarmAnimalEntityBehaviourBuilder.Kind() {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance() {
            return new PoopingFarmAnimalEntityBehaviour();
        }


        public static IFarmAnimalEntityBehaviour Instance() {
            return new PoopingFarmAnimalEntityBehaviour();

        }
        private class PoopingFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour {
            /// <summary>
            /// The current state. It is null until the first Update sets it to StartUpdate.
            /// </summary>
            private Func<FarmAnimalEntityLogic, Entity, Timestep, EntityUniverseFacade, bool> _state;
            private bool _interacted;
            private Timestep _timeout;

            string IFarmAnimalEntityBehaviour.Kind() {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                if (_state == null) _state = StartUpdate;
                // For example, on the first update StartUpdate returns true, PoopingBegin runs at
                // once and returns false because its timeout has not passed, and the loop stops.
                while (_state(logic, entity, timestep, facade)) { }
            }

            private bool StartUpdate(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                // An animal with no poop goes idle without playing any emote.
                if (!logic.HasPoop()) {
                    logic.GoIdleBehaviour();
                    return false;
                }

                _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.Pooping.begin");

                _state = PoopingBegin;
                return true;
            }

            private bool PoopingBegin(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                // Waits until the timestep is strictly past the begin emote's timeout.
                if (timestep <= _timeout) return false;

                // HasPoop is checked again before expelling. Only an item other than NullItem is
                // spawned: one item at the butt location, thrown along the butt heading with
                // jitter.
                if (!_interacted) {
                    if (logic.HasPoop()) {
                        Item poop = logic.ExpelPoop();

                        if (poop != Item.NullItem) ItemEntityBuilder.SpawnDroppedItem(entity, facade, new ItemStack(poop, 1), entity.ButtLocation(), Vector3D.Zero, entity.ButtHeading().ToVector(), SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter);
                    }
                }

                // The end emote is timed from now whether or not an item was dropped.
                _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.Pooping.end");

                _state = PoopingEnd;
                return true;
            }

            private bool PoopingEnd(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
                if (timestep <= _timeout) return false;

                logic.GoIdleBehaviour();
                return false;
            }

            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade) {
                // Only records the click. It affects the drop only if it comes before PoopingBegin
                // passes its timeout.
                _interacted = true;
                return false;
            }

            void IFarmAnimalEntityBehaviour.Store(FarmAnimalEntityLogic logic, Blob blob) {
            }

            void IFarmAnimalEntityBehaviour.StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob) {
            }

            void IFarmAnimalEntityBehaviour.Restore(FarmAnimalEntityLogic logic, Blob blob) {
            }

            public bool IsSwitchable() {
                return false;
            }

            public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor) {
            }

            public void Stop(FarmAnimalEntityLogic farmAnimalEntityLogic) {
            }
        }
    }
}
