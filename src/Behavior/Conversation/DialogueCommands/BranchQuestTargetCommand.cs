/*
 * Jumps to a node when the quest the player's log ties to this speaker's ID also has that ID as
 * its definition's Target. Without such a quest, or with a different target, nothing happens.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Activities;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchQuestTargetCommand : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "branchQuestTarget";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var id = api.Speaker.GetID();

			Quest questInst;
			if(!api.PlayerEntity.PlayerEntityLogic.QuestLog.TryGetQuestForVillager(id, out questInst)) {
				yield break;
			}
			QuestDefinition quest = questInst.GetDefintion();
			// Compares the definition's Target with the speaker's own ID, so the branch fires only
			// when this speaker is the target.
			if(quest.Target != id) {
				yield break;
			}
			var target = bits[1];
			api.RestartDialog(target);

			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			// Needs bits[1] to name a node that exists in the dialogue.
			if (bits.Length < 2)
			{
				throw new System.Exception("Incorrect number of arguments for branchQuestTarget. Needs: targetNode");
			}

			var targetNode = bits[1];
			if (!dialogue.NodeExists(targetNode)) {
				throw new System.Exception("Unable to find the dialogue node: " + targetNode);
			}
		}
	}
}
