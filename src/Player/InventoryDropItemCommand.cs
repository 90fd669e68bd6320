/*
 * Handles "dropItem" by having the player logic drop items from an inventory slot onto the ground.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player {
	public sealed class InventoryDropItemCommand : IPlayerExtendedCommand {
		public string Kind() {
			return "dropItem";
		}

		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade) {
			// The slot defaults to the active one. The quantity defaults to that slot's whole
			// stack, and commandId defaults to -1.
			var index = entity.Inventory.ActiveItemIndex();
			if (config.Contains("index")) {
				index = (int)config.GetLong("index");
			}

			var quantity = (int)config.GetLong("quantity", entity.Inventory.GetItemStack(index).Count);
			var commandId = (int)config.GetLong("commandId", -1);
			logic.DropItemFromInventoryOnGround(index, quantity, commandId, facade, false);
		}
	}
}
