/*
 * Runs one egg-laying episode for a farm animal as a chain of state functions. Update keeps
 * calling the current state while it returns true, so a finished step can hand over to the next
 * one within the same tick. With no egg, the animal goes idle at once. Otherwise it plays a begin
 * emote, drops an egg behind itself unless it was clicked, plays an end emote and returns to its
 * idle behaviour. The builder creates a fresh behaviour under the shared kind code.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Entities;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals
{
    public class EggLayingFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        /// <summary>
        /// Used by both the builder and the behaviour's Kind, so both report the same key for
        /// registration.
        /// </summary>
        public static string KindCode = "dornenor.farmAnimalBehaviour.EggLaying";

        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new EggLayingFarmAnimalEntityBehaviour();
        }

        public static IFarmAnimalEntityBehaviour Instance()
        {
            return new EggLayingFarmAnimalEntityBehaviour();
        }

        private class EggLayingFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            /// <summary>
            /// The current step, which is null until the first Update starts at StartUpdate. A step
            /// returns true to run the next step at once, or false to wait for a later Update.
            /// </summary>
            private Func<FarmAnimalEntityLogic, Entity, Timestep, EntityUniverseFacade, bool> _state;
            /// <summary>
            /// Set by InteractClick and never reset here; once it is set, EggLayingBegin skips
            /// dropping the egg.
            /// </summary>
            private bool _interacted;
            /// <summary>
            /// The timestep after which the current emote counts as done: the update's timestep
            /// plus what Emote returns.
            /// </summary>
            private Timestep _timeout;

            string IFarmAnimalEntityBehaviour.Kind()
            {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (_state == null)
                {
                    _state = StartUpdate;
                }

                // The body is empty because the steps do the work. For example, StartUpdate
                // returns true, so EggLayingBegin runs on the same timestep, finds timestep <=
                // _timeout and returns false, which ends this Update.
                while (_state(logic, entity, timestep, facade))
                {
                }
            }

            private bool StartUpdate(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (!logic.HasEgg())
                {
                    logic.GoIdleBehaviour();
                    return false;
                }
                _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.EggLaying.begin");
                _state = EggLayingBegin;
                return true;
            }

            private bool EggLayingBegin(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (timestep <= _timeout)
                {
                    return false;
                }
                if (!_interacted)
                {
                    if (logic.HasEgg())
                    {
                        var item = logic.ExpelEgg();
                        // ExpelEgg can yield Item.NullItem. Only a real item is spawned, as a
                        // stack of one at the animal's rear and heading away from it.
                        if (item != Item.NullItem)
                        {
                            ItemEntityBuilder.SpawnDroppedItem(entity, facade,
                                new ItemStack(item, 1), entity.ButtLocation(),
                                Vector3D.Zero, entity.ButtHeading().ToVector(),
                                SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AchievementValid);
                        }
                    }
                }
                _timeout = timestep + logic.Emote("dornenor.emote.farmAnimals.EggLaying.end");
                _state = EggLayingEnd;
                return true;
            }

            private bool EggLayingEnd(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (timestep <= _timeout)
                {
                    return false;
                }
                // _state stays on EggLayingEnd, so any later Update on this instance goes straight
                // back to idle.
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

            public void Stop(FarmAnimalEntityLogic farmAnimalEntityLogic)
            {
            }
        }
    }
}
