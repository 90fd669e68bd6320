/*
 * Handles "openMap" by toggling the player's map mode. The "mode" boolean is passed when present,
 * and null is passed when it is absent.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player {
	public sealed class PlayerCameraMapExtendedCommand : IPlayerExtendedCommand {
		public string Kind() {
			return "openMap";
		}

		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob extendedActionBlob, Timestep timestep, EntityUniverseFacade facade) {
			if(extendedActionBlob.Contains("mode"))
				logic.ToggleMapMode(extendedActionBlob.GetBool("mode"));
			else 
				logic.ToggleMapMode(null);
		}
	}
}
