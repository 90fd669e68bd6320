/*
 * Sends the player back home for a fee, and refuses while they are in a quest location. Loading
 * screen, teleport bounds, conditions and off-map flag are all reset before the teleport. Then
 * Constants.PetalLossOnReturnHome of the carried money is deducted and reported in a notification.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.Player
{
    class ReturnHomeCommand : IPlayerExtendedCommand
    {
        public static string KindCode
        {
            get
            {
                return "returnHome";
            }
        }

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            if (logic.IsInQuestLocation) return;

            entity.PlayerEntityLogic.RequestLoadingScreen();
            entity.PlayerEntityLogic.ResetTeleportBounds();
            entity.PlayerEntityLogic.SetTeleportConditions(false, false);
            entity.PlayerEntityLogic.IsOffMap = false;
            logic.UndockAndTeleport(logic.GetHome());
            // The int cast truncates toward zero, so any fractional part of the loss is dropped.
            var loss = (int)(logic.Inventory().GetMoney() * Constants.PetalLossOnReturnHome);
            logic.Inventory().AdjustMoney(-loss, false);
            logic.ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode(Constants.ReturnedHomeNotification, entity.Step, NotificationParams.CreateFromInt(loss)));
        }
    }
}
