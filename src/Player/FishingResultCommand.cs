/*
 * Handles the "fishingResult" command by passing the "result" boolean to the rod in the player's
 * active inventory slot.
 */
using Plukit.Base;
using Dornenor.Items.Gathering.Rod;
using Dornenor.Logic;

namespace Dornenor.Player {
	public class FishingResultCommand : IPlayerExtendedCommand {
		public static string KindCode {
			get { return "fishingResult"; }
		}
		
		public string Kind() {
			return KindCode;
		}

		public void Invoke(PlayerEntityLogic logic, Entity entity, Blob config, Timestep timestep, EntityUniverseFacade facade) {
			var rod = logic.PlayerEntity.Inventory.ActiveItem().Item as RodTool;
			// If the active item is not a RodTool, the command is ignored.
			if (rod != null) rod.SetFishingResult(entity, config.GetBool("result"));
		}
	}
}
