/*
 * Handles changeClothing, which moves an item from an inventory slot into a clothing slot, both
 * read as integer indices from the command blob.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.Player
{
    public sealed class ChangeClothingCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "changeClothing";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var itemSlot = (int)config.GetLong("itemSlot");
            var clothingSlot = (int)config.GetLong("clothingSlot");

            // Only item slots below the hotbar size can be equipped from; any higher index shows
            // the player a wardrobe notification and equips nothing.
            if (itemSlot >= Constants.InventoryHotbarSize)
            {
                var notif = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.wardrobe.CantEquip",
                timestep, NotificationParams.EmptyParams);
                logic.ShowNotification(notif);
            } 
            else if (entity.Logic.CanChangeActiveItem())
            {
                // The achievement is registered only when the inventory reports that the equip
                // succeeded; when the logic refuses an active-item change the command is dropped
                // without a message.
                if (entity.Inventory.EquipClothingIntoSlot(clothingSlot, itemSlot)) entity.Achievements.RegisterMiscAchievement("changeClothing");
            }
        }
    }
}
