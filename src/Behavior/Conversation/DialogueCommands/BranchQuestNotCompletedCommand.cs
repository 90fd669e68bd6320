/*
 * Branches to bits[2] when the quest bits[1] is not complete, and can optionally also require that
 * the quest is in the journal.
 */
namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class BranchQuestNotCompletedCommand : IDialogueCommandBuilder {

		public string Kind { get { return "branchQuestNotCompleted"; } }

		public System.Collections.Generic.IEnumerable<Plukit.Base.Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var questCode = bits[1];
			var target = bits[2];
			// Defaults to false, so without the fourth element any uncompleted quest branches,
			// including one never taken.
			var mustHaveQuest = false;

			if (bits.Length > 3) {
				mustHaveQuest = bool.Parse(bits[3]);
			}

			if (!api.PlayerEntity.PlayerEntityLogic.Journal.IsQuestComplete(questCode)) {
				// With mustHaveQuest true and the quest absent from the journal, no branch
				// happens; with the quest present and incomplete, it does.
				if (!mustHaveQuest || api.PlayerEntity.PlayerEntityLogic.Journal.HasQuest(questCode)) {
					api.RestartDialog(target);
				}
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new System.Exception("Incorrect number of arguments for branchQuestNotCompleted. Needs: questCode, targetNode, [opt]mustHaveQuest.");
			}
			var node = bits[2];
			if (!dialogue.NodeExists(node)) {
				throw new System.Exception("Unable to find the dialogue node: " + node);
			}
			// The optional flag must parse as a bool, to match bool.Parse in Execute.
			if (bits.Length > 3) {
				bool b;
				if (!bool.TryParse(bits[3], out b)) {
					throw new System.Exception("Unable to parse the third argument as a bool. Was: " + bits[3]);
				}
			}
		}
	}
}
