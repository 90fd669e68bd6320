/*
 * Handles hotSwapRow by reading a row index and a command id from the blob and hot-swapping that
 * inventory row.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class InventoryHotSwapRowCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "hotSwapRow";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var row = (int)config.GetLong("row");
            var commandId = (int)config.GetLong("commandId");
            // When the logic refuses an active-item change, the same id goes to CancelCommand
            // instead, so every command id reaches the inventory either way.
            if (entity.Logic.CanChangeActiveItem()) entity.Inventory.HotSwapRow(row, commandId);
            else entity.Inventory.CancelCommand(commandId);
        }
    }
}
