/*
 * Handles the "noClipMode" command by setting no-clip mode to the "value" boolean. This happens
 * only when the player has the "noclip" right; otherwise the command is ignored.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player {
	internal class NoClipModeCommand : IPlayerExtendedCommand {
		public static string KindCode {
			get { return "noClipMode"; }
		}
		
		public string Kind() {
			return KindCode;
		}

		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade) {
			if (logic.HasRight("noclip")) {
				logic.SetNoClipMode(config.GetBool("value"));
			}
		}
	}
}
