/*
 * Handles the autoPickupItems player command by copying the boolean "value" from the command blob
 * into the player logic's auto-pickup setting.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    internal class AutoPickupItemsCommand : IPlayerExtendedCommand
    {
        public static string KindCode { get { return "autoPickupItems"; } }

        public string Kind()
        {
            return KindCode;
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            logic.SetAutoPickupItems(config.GetBool("value"));
        }
    }
}
