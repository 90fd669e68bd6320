/*
 * Handles "creativeMode" by flipping creative mode. On a local server the world setting is toggled
 * and copied to the player. Otherwise only the player's personal setting flips, and only if the
 * player has the "creative" right.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player {
	internal class PlayerCreativeModeCommand : IPlayerExtendedCommand {
		public static string KindCode {
			get { return "creativeMode"; }
		}
		
		public string Kind() {
			return KindCode;
		}

		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade) {
			if (facade.ServerIsLocal()) {
				var newValue = !facade.IsCreativeModeEnabled();
				facade.SetCreativeMode(newValue);
				logic.SetCreativeMode(newValue);
			} else {
				if (logic.HasRight("creative")) {
					var newValue = !logic.PersonalCreativeModeEnabled();
					logic.SetCreativeMode(newValue);
				}
			}
		}
	}
}
