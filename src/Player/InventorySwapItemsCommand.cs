/*
 * Handles "swapOrCombineItems" by moving or merging items between the "from" and "to" slots using
 * the given multiplier and count.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player {
	public sealed class InventorySwapItemsCommand : IPlayerExtendedCommand {
		public string Kind() {
			return "swapOrCombineItems";
		}

		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade) {
			var from = (int)config.GetLong("from");
			var to = (int)config.GetLong("to");
			var multiplier = config.GetDouble("multiplier");
			var count = (int)config.GetLong("count", 0);
			var commandId = (int)config.GetLong("commandId", -1);

			// When the active item can't change, the command id is passed to CancelCommand instead
			// of being carried out.
			if (entity.Logic.CanChangeActiveItem()) entity.Inventory.SwapOrCombineItems(from, to, multiplier, count, commandId);
			else entity.Inventory.CancelCommand(commandId);
		}
	}
}
