/*
 * Handles "selectByIndex" by making the "index" slot the active inventory item, unless the
 * entity's logic currently forbids changing the active item.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player {
	public sealed class InventoryByIndexCommand : IPlayerExtendedCommand {
		public string Kind() {
			return "selectByIndex";
		}

		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade) {
			var index = config.GetLong("index");

			if (entity.Logic.CanChangeActiveItem()) entity.Inventory.SwapActiveIndex((int)index);
		}
	}
}
