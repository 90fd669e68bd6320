/*
 * Handles "lastItem" by calling the inventory's SwapIndex, but only while the entity's logic
 * allows the active item to change.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player {
	public sealed class InventoryLastItemCommand : IPlayerExtendedCommand {
		public string Kind() {
			return "lastItem";
		}

		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade) {
			if (entity.Logic.CanChangeActiveItem()) {
				entity.Inventory.SwapIndex();
			}
		}
	}
}
