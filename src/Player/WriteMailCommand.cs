/*
 * Handles writeMail by charging the sender's petals, writing the sender name into the blob,
 * building a mail item from it and giving the player one physical mail item.
 */
using System;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Mail;

namespace Dornenor.Player
{
    public sealed class WriteMailCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "writeMail";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            // A blob without a uid is ignored, since the physical item is built from that uid.
            if (!config.Contains("uid")) return;

            var petals = (int)config.GetLong("petals");

            // With backupPetals only the difference is charged, so petals 50 and backupPetals 20
            // take 30; without it, zero or negative amounts are never charged.
            if (config.Contains("backupPetals"))
            {
                petals -= (int)config.GetLong("backupPetals");
                logic.Inventory().AdjustMoney(-petals, true);
            }
            else
            {
                if (petals > 0) logic.Inventory().AdjustMoney(-petals, true);
            }
            // The sender name goes into the blob before Restore, so the mail item is built with
            // it.
            config.SetString("sender", logic.DisplayName());

            var mailItem = new PlayerMailItem();
            mailItem.Restore(null, config);

            Item mail = PhysicalMailItemBuilder.FromMail(mailItem, config.GetString("uid"));
            logic.GiveItem(new ItemStack(mail, 1), facade);
        }
    }
}
