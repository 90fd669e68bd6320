/*
 * Handles the "changeLeftHandedness" command by setting the left-handed flag on the player's
 * character design from the "leftHanded" boolean.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player {
	
	internal class ChangeCharacterHandednessCommand : IPlayerExtendedCommand {
		public static string KindCode {
			get { return "changeLeftHandedness"; }
		}
		
		public string Kind() {
			return KindCode;
		}

		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade) {
			var leftHanded = config.GetBool("leftHanded");

			// Only the flag changes here, and the design's Revision is left as it was.
			var design = logic.CharacterDesign();
			design.LeftHanded = leftHanded;
		}
	}

}
