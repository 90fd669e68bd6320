/*
 * Builds a behaviour that holds a farm animal in a looping emote until it is clicked. On its first
 * Update the behaviour picks an emote prefix from the animal's specification, plays the '.begin'
 * emote, passes the X_() of the current heading to SetHeading, and turns on push resistance. Each
 * time the current emote's duration runs out it replays the '.loop' emote. Once a click has been
 * recorded, it plays '.end' instead, and on the next expiry hands the animal back to its idle
 * behaviour. Stop calls StopPushResist, pairing with the PushResist call from the first Update.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals
{
    public class CatatonicFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        // KindCode must match 'farmAnimalBehaviour.Kind'
        public static string KindCode = "dornenor.farmAnimalBehaviour.Catatonic";

        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new CatatonicFarmAnimalEntityBehaviour();
        }

        private class CatatonicFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            /// <summary>
            /// Set by InteractClick, but only read after the current emote's deadline passes, so a
            /// click never cuts a running emote short.
            /// </summary>
            private bool _interacted;
            private bool _initialized;
            private Timestep _timeout;
            private string _emotePrefix;
            /// <summary>
            /// True while the '.end' emote plays; the next expiry then goes idle instead of
            /// choosing another emote.
            /// </summary>
            private bool _stopping;
            private string _emoteLoop;

            string IFarmAnimalEntityBehaviour.Kind() { return KindCode; }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (!_initialized)
                {
                    _initialized = true;
                    _timeout = timestep;

                    _emotePrefix = logic.Specification.PickCatatonicEmote(GameContext.RandomSource);
                    _emoteLoop = _emotePrefix + ".loop";

                    // Emote returns the emote's duration, so the deadline is the current timestep
                    // plus that duration.
                    _timeout = timestep + logic.Emote(_emotePrefix + ".begin");
                    logic.SetHeading(logic.Heading().X_());
                    logic.PushResist();
                }

                // Uses >= so that a zero-length emote moves to the next step on the same update,
                // e.g. '.begin' lasting 0 leads straight into '.loop'.
                if (timestep >= _timeout)
                {
                    if (_stopping)
                    {
                        logic.GoIdleBehaviour();
                    }
                    else
                    {
                        if (_interacted)
                        {
                            _timeout = timestep + logic.Emote(_emotePrefix + ".end");
                            _stopping = true;
                        }
                        else _timeout = timestep + logic.Emote(_emoteLoop);
                    }
                }
            }

            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade)
            {
                _interacted = true;
                // Returns false every time; the click is only recorded.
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
                logic.StopPushResist();
            }
        }
    }
}
