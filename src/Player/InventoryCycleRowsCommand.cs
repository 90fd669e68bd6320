/*
 * Handles cycleRows by reading a command id and a direction from the blob and cycling the
 * inventory rows in that direction.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player
{
    public sealed class InventoryCycleRowsCommand : IPlayerExtendedCommand
    {
        public string Kind()
        {
            return "cycleRows";
        }

        public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade)
        {
            var commandId = (int)config.GetLong("commandId");
            var direction = (int)config.GetLong("dir");

            // When the logic refuses an active-item change, the same id goes to CancelCommand
            // instead, so every command id reaches the inventory either way.
            if (entity.Logic.CanChangeActiveItem()) entity.Inventory.CycleRows(direction, commandId);
            else entity.Inventory.CancelCommand(commandId);
        }
    }
}
