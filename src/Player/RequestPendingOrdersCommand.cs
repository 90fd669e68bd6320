/*
 * Handles "requestPendingOrders" by asking the universe facade for the entity's pending orders.
 * The config blob is not used.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player {
	public sealed class RequestPendingOrdersCommand : IPlayerExtendedCommand {
		public string Kind() {
			return "requestPendingOrders";
		}

		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade) {
			facade.RequestPendingOrdersFor(entity);
		}
	}
}
