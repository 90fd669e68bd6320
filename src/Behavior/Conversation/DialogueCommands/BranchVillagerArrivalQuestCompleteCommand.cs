/*
 * Jumps to a node when the village's active arrival quest code names a totem type the village has
 * a valid totem of. It turns on dialogue storing under "<code>.quest" first. With no active quest,
 * nothing happens.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchVillagerArrivalQuestCompleteCommand : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "branchVillagerArrivalQuestComplete";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			// The active arrival quest value is used directly as a totem type; the quest counts as
			// done here once HasValidTotemOfType accepts it.
			var arrivalTotem = api.Speaker.GetVillage().ActiveVillagerArrivalQuest;
			if (arrivalTotem.IsNullOrEmpty()) {
				yield break;
			}

			var target = bits[1];
			if(api.Speaker.GetVillage().HasValidTotemOfType(arrivalTotem)) {
				// Storing is switched on before RestartDialog, with the same key format
				// branchNewVillagerArrivalQuestAvailable uses; for example, "x" gives "x.quest".
				api.SetStoringOfDialogue(true, arrivalTotem + ".quest");
				api.RestartDialog(target);
			}
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2)
			{
				throw new System.Exception("Incorrect number of arguments for branchVillagerArrivalQuestComplete. Needs: targetNode.");
			}
			var targetNode = bits[1];
			if (!dialogue.NodeExists(targetNode)) {
				throw new System.Exception("Unable to find the dialogue node: " + targetNode);
			}
		}
	}
}
