/*
 * Restarts the dialogue at bits[2] once the quest with code bits[1] is complete in the player's
 * journal.
 */
namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class BranchQuestCompletedCommand : IDialogueCommandBuilder {

		public string Kind { get { return "branchQuestCompleted"; } }

		public System.Collections.Generic.IEnumerable<Plukit.Base.Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var questCode = bits[1];
			var target = bits[2];
			// Only completion is tested; a quest that is still in progress and one never taken
			// both leave the dialogue where it is.
			if (api.PlayerEntity.PlayerEntityLogic.Journal.IsQuestComplete(questCode)) {
				api.RestartDialog(target);
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new System.Exception("Incorrect number of arguments for branchQuestCompleted. Needs: questCode, targetNode.");
			}
			var node = bits[2];
			if (!dialogue.NodeExists(node)) {
				throw new System.Exception("Unable to find the dialogue node: " + node);
			}
		}
	}
}
