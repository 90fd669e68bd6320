/*
 * Runs a milking action. On start, it checks that the player holds a MilkerTool and looks at a
 * farm animal that can be milked. It then remembers that animal's id in the milkTarget action
 * cookie and starts milking with an emote. When the emote finishes, End looks the animal up again
 * from the cookie and spawns the milk. Every failure path ends the action chain with NoNextAction,
 * most of them after an item-use failure notice.
 */
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.FarmAnimals;
using Dornenor.Items;
using Dornenor.Items.FarmAnimals;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Rendering;

namespace Dornenor.EntityActions
{
    internal class MilkerEntityAction : EntityActionDriver
    {
        public MilkerEntityAction()
        {
            RegisterState("Start", Start, true, null);
            RegisterState("End", End, true, null);
            RegisterState("Stop", Stop, true, null);
        }

        public static string KindCode() => "dornenor.entityAction.Milker";
        public override string Kind() => KindCode();

        /// <summary>
        /// Cancels the action as a side effect when the active item is not a MilkerTool; callers
        /// still end the chain themselves.
        /// </summary>
        private bool TryGetMilker(Entity entity, out MilkerTool milkerTool)
        {
            milkerTool = entity.Inventory.ActiveItem().Item as MilkerTool;
            if (milkerTool != null)
                return true;
            Cancel(entity);
            return false;
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            MilkerTool milkerTool;
            if (!TryGetMilker(entity, out milkerTool))
            {
                entity.Logic.ActionFacade.NoNextAction();
                return;
            }
            EntityId lookingAt;
            // Each step of the lookup (looked-at id, live entity, farm animal logic) fails with
            // the same not-milkable-animal notice.
            if (!entity.Logic.ItemFacade.LookingAtEntity(out lookingAt))
            {
                BaseEffects.ItemUseFail(entity, "dornenor.notifications.milker.NotLookingAtMilkableAnimal", NotificationParams.EmptyParams);
                entity.Logic.ActionFacade.NoNextAction();
                return;
            }

            Entity target;
            if (!facade.TryGetEntity(lookingAt, out target))
            {
                BaseEffects.ItemUseFail(entity, "dornenor.notifications.milker.NotLookingAtMilkableAnimal", NotificationParams.EmptyParams);
                entity.Logic.ActionFacade.NoNextAction();
                return;
            }

            var targetLogic = target.FarmAnimalEntityLogic;
            if (targetLogic == null)
            {
                BaseEffects.ItemUseFail(entity, "dornenor.notifications.milker.NotLookingAtMilkableAnimal", NotificationParams.EmptyParams);
                entity.Logic.ActionFacade.NoNextAction();
                return;
            }

            // An animal that cannot be milked now gets its own notice, filled with its display
            // name, plus a fail emote if it is idle.
            if (!targetLogic.IsMilkable())
            {
                BaseEffects.ItemUseFail(entity, targetLogic.GetNotMilkableNotification(), NotificationParams.CreateFromString(targetLogic.DisplayName()));
                targetLogic.FailEmoteIfIdle(entity);
                entity.Logic.ActionFacade.NoNextAction();
                return;
            }

            // The target id is stored so End can find the same animal after the emote, without
            // checking where the player is looking.
            entity.PlayerEntityLogic.ActionFacade.SetActionCookie("milkTarget", lookingAt.Id);
            targetLogic.StartMilking(entity);
            RunAnimation(entity, "dornenor.emote.Milking", "End");
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            // A missing cookie yields the null entity id, which ends the chain without spawning
            // milk.
            var targetLogicCookie = entity.PlayerEntityLogic.ActionFacade.GetActionCookie("milkTarget", EntityId.NullEntityId.Id);
            if (targetLogicCookie == EntityId.NullEntityId.Id)
            {
                entity.Logic.ActionFacade.NoNextAction();
                return;
            }
            MilkerTool milkerTool;
            if (!TryGetMilker(entity, out milkerTool))
            {
                entity.Logic.ActionFacade.NoNextAction();
                return;
            }
            Entity target;
            // The animal is looked up again from the stored id, since the lookup can fail by the
            // time the emote ends.
            if (!facade.TryGetEntity((EntityId)targetLogicCookie, out target))
            {
                BaseEffects.ItemUseFail(entity, "dornenor.notifications.milker.NotLookingAtMilkableAnimal", NotificationParams.EmptyParams);
                entity.Logic.ActionFacade.NoNextAction();
                return;
            }

            var targetLogic = target.FarmAnimalEntityLogic;
            if (targetLogic == null)
            {
                BaseEffects.ItemUseFail(entity, "dornenor.notifications.milker.NotLookingAtMilkableAnimal", NotificationParams.EmptyParams);
                entity.Logic.ActionFacade.NoNextAction();
                return;
            }
            // Milk is spawned only here, after the emote, and the chain then ends.
            targetLogic.SpawnMilk(entity, facade);

            entity.Logic.ActionFacade.NoNextAction();
        }

        public void Stop(Entity entity, EntityUniverseFacade facade)
        {
            entity.Logic.ActionFacade.NoNextAction();
        }

    }
}
