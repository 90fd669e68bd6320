/*
 * Decides what a farm animal does next after it has rested for a random spell. At night it
 * despawns or lies down. Otherwise it takes the next kind code from the logic's behaviour queue,
 * refills and shuffles that queue when it runs dry, and switches to the matching behaviour from
 * the behaviour database. A click while idle hands the animal to hand-feeding when it is hungry
 * and the interactor holds an item it eats, or else to petting, and the same click is forwarded to
 * that new behaviour.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.FarmAnimals
{
    public class IdleFarmAnimalEntityBehaviourBuilder : IFarmAnimalEntityBehaviourBuilder
    {
        /// <summary>
        /// Kind code returned by both the builder and each behaviour instance. The queue stores
        /// these codes, and the behaviour database turns them back into instances.
        /// </summary>
        public static string KindCode = "dornenor.farmAnimalBehaviour.Idle";

        string IFarmAnimalEntityBehaviourBuilder.Kind()
        {
            return KindCode;
        }

        IFarmAnimalEntityBehaviour IFarmAnimalEntityBehaviourBuilder.Instance()
        {
            return new IdleFarmAnimalEntityBehaviour();
        }

        private class IdleFarmAnimalEntityBehaviour : IFarmAnimalEntityBehaviour
        {
            /// <summary>
            /// Moment when idling ends. It starts null and is set on the first Update, so each new
            /// idle instance rests afresh.
            /// </summary>
            private Timestep _idleTimer;

            string IFarmAnimalEntityBehaviour.Kind()
            {
                return KindCode;
            }

            void IFarmAnimalEntityBehaviour.Update(FarmAnimalEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade)
            {
                // Only on the first update: the rest lasts a random 300,000 to 3,000,000 timestep
                // units from now.
                if (_idleTimer.IsNull())
                    _idleTimer = timestep + GameContext.RandomSource.Next(300 * 1000, 3000 * 1000);

                if (_idleTimer > timestep)
                    return;

                // Night overrides the queue. Despawnable animals leave through the despawn
                // behaviour, the rest switch straight to a fresh sleep behaviour, and this update
                // ends there.
                if (FarmAnimalEntityLogic.IsNight(facade.DayNightCycle()))
                {
                    if (logic.IsDespawnable())
                        logic.GoDespawnBehaviour();
                    else
                        logic.SwitchBehaviour(SleepFarmAnimalEntityBehaviourBuilder.Instance());
                    return;
                }

                // When the logic still reports the sleep kind, the sleeping face is replaced with
                // the normal mood before the animal moves on.
                if (logic.GetBehaviourKind() == SleepFarmAnimalEntityBehaviourBuilder.KindCode)
                {
                    logic.SetFaceExpression(GameContext.RandomSource, Expressions.Moods.Normal);
                }

                string nextBehaviour;
                // An empty queue is refilled. An animal that can follow gets only the follow
                // behaviour. Otherwise it gets look-at-player, feeder eating and two wander
                // entries, plus grazing, pooping and egg laying when its template or specification
                // allows, and the queue is shuffled so they come in random order.
                if (!logic.TryGetNextBehaviour(out nextBehaviour))
                {
                    if (FollowFarmAnimalEntityBehaviourBuilder.CanActivateBehaviour(logic, entity, facade))
                    {
                        logic.EnqueueBehaviour(FollowFarmAnimalEntityBehaviourBuilder.KindCode);
                    }
                    else
                    {
                        if (logic.Specification.Template.Grazes)
                            logic.EnqueueBehaviour(GrazingFarmAnimalEntityBehaviourBuilder.KindCode);

                        logic.EnqueueBehaviour(LookAtPlayerFarmAnimalEntityBehaviourBuilder.KindCode);

                        if (logic.Specification.Poops())
                            logic.EnqueueBehaviour(PoopingFarmAnimalEntityBehaviourBuilder.KindCode);

                        if (logic.Specification.LaysEggs())
                            logic.EnqueueBehaviour(EggLayingFarmAnimalEntityBehaviourBuilder.KindCode);

                        logic.EnqueueBehaviour(EatAtFeederFarmAnimalEntityBehaviourBuilder.KindCode);

                        logic.EnqueueBehaviour(WanderFarmAnimalEntityBehaviourBuilder.KindCode);
                        logic.EnqueueBehaviour(WanderFarmAnimalEntityBehaviourBuilder.KindCode);

                        logic.ShuffleBehaviourQueue();
                    }
                    // The queue was just filled, so finding it empty here means the enqueue calls
                    // added nothing, and that is treated as an error.
                    if (!logic.TryGetNextBehaviour(out nextBehaviour))
                        throw new Exception();
                }

                logic.SwitchBehaviour(GameContext.FarmAnimalBehaviourDatabase.Instance(nextBehaviour));
                // When a random draw from 0 up to FarmAnimalSoundChance lands on zero, the switch
                // also plays a sound, passing 0.5.
                if (GameContext.RandomSource.NextLong(0, Constants.FarmAnimalSoundChance) == 0)
                {
                    logic.PlaySound(0.5);
                }
            }

            bool IFarmAnimalEntityBehaviour.InteractClick(
                FarmAnimalEntityLogic logic, Entity entity, Entity interactor, Timestep step, EntityUniverseFacade facade)
            {
                IFarmAnimalEntityBehaviour next = null;
                var eating = false;

                var stack = interactor.Inventory.ActiveItem();

                if (!stack.IsNull())
                {
                    if (logic.Status.IsHungry())
                    {
                        // Each entry of the template's eat list is spawned as an item and compared
                        // with the held one. The first match picks feeding and stops the search.
                        foreach (var blob in logic.Specification.Template.EatsItems)
                        {
                            var item = GameContext.ItemDatabase.SpawnItem(blob, null);
                            if (!item.Same(stack.Item)) continue;
                            next = EatFromHandFarmAnimalEntityBehaviourBuilder.Instance();
                            BaseEffects.Emote(interactor, GameContext.EmoteDatabase.Get("dornenor.emote.FeedPet"));
                            eating = true;
                            break;
                        }
                    }
                }

                // Empty hands, a full animal or an item it does not eat all end here in petting.
                if (!eating)
                {
                    next = PettingFarmAnimalEntityBehaviourBuilder.Instance();
                    var emote = GameContext.EmoteDatabase.Get("dornenor.emote.Petting");
                    BaseEffects.Emote(interactor, emote);
                    var duration = interactor.Logic.AnimationFacade.BoneDefinition().AnimationDuration(emote.Animation);
                    // The petting wait is set to the length of the interactor's petting emote
                    // animation, so the animal's part lasts as long as the gesture.
                    logic.SetPettingDelayLength(duration);
                }

                // next is set on both paths above. It is associated with the interactor before it
                // becomes the current behaviour, and the original click is passed on so the new
                // behaviour handles it and its result is returned.
                next.Associate(logic, entity, interactor);
                logic.SwitchBehaviour(next);

                return next.InteractClick(logic, entity, interactor, step, facade);
            }

            /// <summary>
            /// Idle persists nothing; its timer is held only in memory.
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
            /// Returns true, like wander; sleep, spawn and unhappy return false.
            /// </summary>
            public bool IsSwitchable()
            {
                return true;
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
