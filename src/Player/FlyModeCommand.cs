/*
 * Handles the "flyMode" command by setting fly mode to the "value" boolean. This happens only when
 * the player has the "fly" right; otherwise the command is ignored.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player {
	internal class FlyModeCommand : IPlayerExtendedCommand {
		public static string KindCode {
			get { return "flyMode"; }
		}
		
		public string Kind() {
			return KindCode;
		}

		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade) {
			if (logic.HasRight("fly")) {
				logic.SetFlyMode(config.GetBool("value"));
			}
		}
	}
}
