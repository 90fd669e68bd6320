/*
 * Makes a pet walk up to a nearby creature, play begging effects at it, and then return to idle.
 * Update drives a state machine held in a delegate. StartUpdate finds and approaches a target,
 * BegBegin waits out the ".begin" effects and starts ".end", and BegEnd waits out those before
 * going idle. A state returns true after switching so that the next state runs in the same update,
 * and returns false to end the update. The target, timeouts and headings live in the instance
 * between updates, while the search list is static and shared by all instances.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals.Pets
{
    /// <summary>
    /// Both Instance methods return a fresh behaviour, so pets share no state except the static
    /// search list.
    /// </summary>
    public sealed class BegIdlePetEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        public const string KindCode = "dornenor.petBehaviour.BegIdle";

        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new BegIdlePetEntityBehaviour();
        }

        public static IFarmAnimalEntityBehaviour Instance()
        {
            return new BegIdlePetEntityBehaviour();
        }

        private class BegIdlePetEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            /// <summary>
            /// Static, so every begging pet shares it; it is locked and cleared around each search.
            /// </summary>
            private static Lyst<Entity> _spareEntities = new Lyst<Entity>();

            /// <summary>
            /// The current state step; it stays null until the first Update.
            /// </summary>
            private Func<PetEntityLogic, Entity, Timestep, EntityUniverseFacade, bool> _state;
            private Timestep _timeout;
            private Entity _entity;

            /// <summary>
            /// When walking first became blocked, or Timestep.Null while walking is free.
            /// </summary>
            private Timestep _deflectionTimeStep;

            /// <summary>
            /// When the walk heading was last re-aimed at the target; this limits re-aiming to once
            /// every 500 ms.
            /// </summary>
            private Timestep _actionTimeStep;
            private Heading _heading;

            string IFarmAnimalEntityBehaviour.Kind()
            {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                var petLogic = logic as PetEntityLogic;
                if (petLogic == null)
                {
                    // Under a debugger a non-pet throws; otherwise the animal just goes idle.
                    if (System.Diagnostics.Debugger.IsAttached) throw new Exception("Attempting to call pet behaviour on a non pet!");
                    logic.GoIdleBehaviour();
                    return;
                }

                if (_state == null)
                {
                    _state = StartUpdate;

                    //Check if the pet has begging emotes
                    var emoteData = ((PetSpecification)petLogic.Specification).PickBeggingEmote(GameContext.RandomSource);
                    // With no begging emote, this update ends before any state runs. Because
                    // _state is already set, the next update enters StartUpdate.
                    if (emoteData == null)
                    {
                        return;
                    }
                }
                // Runs states until one returns false, so a switch into BegBegin or BegEnd takes
                // effect in the same update.
                while (_state(petLogic, entity, timestep, facade))
                {
                }
            }

            private bool StartUpdate(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {

                // The target is picked once; later updates skip straight to the approach below.
                if (_entity == null)
                {
                    // A follow entity takes priority. A random nearby creature is picked only when
                    // there is none.
                    if (!logic.TryGetFollowEntity(facade, out _entity))
                    {
                        lock (_spareEntities)
                        {
                            _spareEntities.Clear();
                            // Candidates are entities within the search distance that have player,
                            // villager, merchant or farm animal logic, excluding this animal.
                            facade.FindAllEntitiesInRange(_spareEntities, entity.Physics.Position, Constants.FarmAnimalPlayerSearchDistance, searchEntity => !(searchEntity.PlayerEntityLogic == null && searchEntity.VillagerEntityLogic == null && searchEntity.MerchantEntityLogic == null && searchEntity.FarmAnimalEntityLogic == null) && searchEntity.Id != entity.Id);

                            if (_spareEntities.Count > 0)
                                _entity = GameContext.RandomSource.Pick(_spareEntities);
                            else
                                _entity = null;
                        }
                    }
                    if (_entity == null || _entity.IsDisposed)
                    {
                        logic.GoIdleBehaviour();
                        return false;
                    }

                    Vector3D delta = _entity.Physics.Position - entity.Physics.Position;
                    // A target already within stop distance starts begging at once, with the pet
                    // turned to face it eye to eye.
                    if (delta.Length() < Constants.PetFollowStopDistance)
                    {
                        //BegBegin effect before animation
                        _timeout = timestep + logic.DoBeggingEffects(".begin");
                        // BegBegin waits until the current step plus the duration returned by the
                        // effects call.
                        _state = BegBegin;

                        _heading = Heading.FromVector(_entity.EyesPosition() - entity.EyesPosition());
                        logic.SetHeading(_heading);
                        return true;
                    }
                }

                // The target persists across updates, so it is checked again in case it has been
                // disposed since.
                if (_entity == null || _entity.IsDisposed)
                {
                    logic.GoIdleBehaviour();
                    return false;
                }

                Vector3D toEntityDelta = _entity.Physics.Position - entity.Physics.Position;
                double deltaLength = toEntityDelta.Length();

                if (deltaLength < Constants.PetFollowStopDistance)
                {
                    //BegBegin effect before animation
                    _timeout = timestep + logic.DoBeggingEffects(".begin");

                    // Unlike the first-contact case, the heading is only stored here, not applied.
                    _heading = Heading.FromVector(_entity.EyesPosition() - entity.EyesPosition());
                    _state = BegBegin;
                    return true;
                }

                // If the last aim was at step t, the heading is re-aimed only once step t plus 500
                // ms is reached. In between, the stored heading drifts by the deviation added
                // below.
                if (timestep - _actionTimeStep >= 500 * TimeUnits.MillisecondsInTimestep)
                {
                    _actionTimeStep = timestep;
                    _heading = Heading.FromVector(toEntityDelta);
                }

                // Turning is smoothed toward the stored heading by the template's factor rather
                // than snapping to it.
                Heading finalHeading = Heading.Lerp(logic.Heading(), _heading, logic.Specification.Template.TurnSmoothingFactor);
                logic.SetHeading(finalHeading);

                //Walk the pet
                logic.WalkTowards(finalHeading);

                if (logic.IsWalkingDeflected())
                {
                    // Remembers when walking first became blocked. More than one second of
                    // continuous blocking gives up and goes idle.
                    if (_deflectionTimeStep.IsNull())
                    {
                        _deflectionTimeStep = timestep;
                    }

                    if (timestep - _deflectionTimeStep > 1000 * TimeUnits.MillisecondsInTimestep)
                    {
                        logic.GoIdleBehaviour();
                        return false;
                    }
                }
                else
                {
                    _deflectionTimeStep = Timestep.Null;
                }

                // Adds the scaled physics deviation so the walk wanders slightly between re-aims.
                _heading += entity.Physics.Deviation.X_() * Constants.PetWanderDeviationFactor;
                // Returns false so the walk continues on the next update.
                return false;
            }

            private bool BegBegin(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                // Waits for the ".begin" effects to run out, then starts ".end"; returning true
                // runs BegEnd at once.
                if (timestep > _timeout)
                {
                    //Do the sound effect
                    _timeout = timestep + logic.DoBeggingEffects(".end");
                    _state = BegEnd;
                    return true;
                }
                return false;
            }

            private bool BegEnd(PetEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                if (timestep > _timeout)
                {
                    logic.GoIdleBehaviour();
                    return false;
                }
                // Both paths return false, since this is the last state.
                return false;
            }

            bool IFarmAnimalEntityBehaviour.InteractClick(FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade)
            {
                return false;
            }

            /// <summary>
            /// Store, persistence and Restore write and read nothing.
            /// </summary>
            void IFarmAnimalEntityBehaviour.Store(FarmAnimalEntityLogic logic, Blob blob)
            {
            }

            void IFarmAnimalEntityBehaviour.StorePersistenceData(FarmAnimalEntityLogic logic, Blob blob)
            {
            }

            void IFarmAnimalEntityBehaviour.Restore(FarmAnimalEntityLogic logic, Blob blob)
            {
            }

            /// <summary>
            /// Returns false, while the command behaviour returns true.
            /// </summary>
            public bool IsSwitchable()
            {
                return false;
            }

            /// <summary>
            /// The interactor is ignored; the target comes from the follow entity or the search.
            /// </summary>
            public void Associate(FarmAnimalEntityLogic logic, Entity entity, Entity interactor)
            {
            }

            public void Stop(FarmAnimalEntityLogic farmAnimalEntityLogic)
            {
            }
        }
    }
}
