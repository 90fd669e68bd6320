/*
 * Makes the player a farm licence owner once. On the first call, the items listed under "items" in
 * licensedFarmerItems.config are given to the inventory and then the flag is set. Later calls do
 * nothing, so the items are never handed out twice.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public class SetLicenseOwnerCommand : IPlayerExtendedCommand
    {
        public static string KindCode
        {
            get
            {
                return "setLicenseOwner";
            }
        }

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            if (!logic.IsFarmLicenseOwner)
            {
                var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, "licensedFarmerItems.config");
                foreach (var entry in blob.FetchList("items"))
                {
                    entity.Inventory.GiveItem(GameContext.ItemDatabase.SpawnItemStack(entry.Blob(), null), false);
                }
                logic.SetFarmLicenseOwner();
            }
        }
    }
}
