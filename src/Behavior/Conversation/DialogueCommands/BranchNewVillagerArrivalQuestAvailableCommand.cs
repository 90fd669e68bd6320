/*
 * Starts a new villager arrival quest from dialogue when the speaker's village has none active and
 * one is available. It then turns on dialogue storing under "<quest>.quest" and jumps to the given
 * node. Verify only checks that the target node exists.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchNewVillagerArrivalQuestAvailableCommand : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "branchNewVillagerArrivalQuestAvailable";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			// An arrival quest that is already active ends the command without branching, so a
			// second one is never picked over it.
			if (!api.Speaker.GetVillage().ActiveVillagerArrivalQuest.IsNullOrEmpty()) {
				yield break;
			}

			var target = bits[1];
			if (api.Speaker.GetVillage().NewVillagerArrivalQuestAvailable()) {
				// If no quest can be set, the error is logged and the dialogue stays on its
				// current node.
				if(!api.Speaker.GetVillage().TrySetNextVillagerArrivalQuest()) {
					Logger.WriteLine("Error: No available villager arrival quests!");
					yield break;
				}

				// ActiveVillagerArrivalQuest is read after TrySetNextVillagerArrivalQuest, so the
				// storage key names the quest just set; for example, "x" gives "x.quest".
				api.SetStoringOfDialogue(true, api.Speaker.GetVillage().ActiveVillagerArrivalQuest + ".quest");
				api.RestartDialog(target);
			}
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) { 
			if (bits.Length < 2)
			{
				throw new System.Exception("Incorrect number of arguments for branchNewVillagerArrivalQuestAvailable. Needs: targetNode.");
			}
			var targetNode = bits[1];
			if (!dialogue.NodeExists(targetNode)) {
				throw new System.Exception("Unable to find the dialogue node: " + targetNode);
			}
		}
	}
}
