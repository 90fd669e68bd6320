/*
 * Handles the "changeCharacterDesign" player command by overwriting the player's character design
 * from the command's "characterDesign" sub-blob.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Player {
	
	internal class ChangeCharacterDesignCommand : IPlayerExtendedCommand {
		public static string KindCode {
			get { return "changeCharacterDesign"; }
		}
		
		public string Kind() {
			return KindCode;
		}

		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade) {
			// If the payload can't be read, Restore switches to a random design rather than
			// throwing.
			logic.CharacterDesign().Restore(config.FetchBlob("characterDesign"));
		}
	}

}
