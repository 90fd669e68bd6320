/*
 * Jumps to a dialogue node when a journal quest is not finished. Execute reads a quest code, a
 * target node and an optional "must exist" flag. Verify checks the same arguments against the
 * journal quest database and the dialogue.
 */
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchIfMainQuestNotCompletedCommand : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "branchIfMainQuestNotCompleted";
			}
		}

		public System.Collections.Generic.IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var quest = bits[1];
			// Defaults to false, so a quest the journal does not hold counts as not completed and
			// takes the branch.
			var needsToExist = false;

			if (bits.Length > 3) {
				needsToExist = bool.Parse(bits[3]);
			}

			// Outcomes: quest held and incomplete branches; held and complete does not. An absent
			// quest branches only when needsToExist is false, so a flag of "true" with a missing
			// quest leaves the dialogue on its current node.
			if (api.PlayerEntity.PlayerEntityLogic.Journal.HasQuest(quest)) {
				if (!api.PlayerEntity.PlayerEntityLogic.Journal.IsQuestComplete(quest)) {
					api.RestartDialog(bits[2]);
				}
			}
			else if (!needsToExist) {
				api.RestartDialog(bits[2]);
			}

			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			// Needs bits[1] as the quest code and bits[2] as the node. The optional bits[3] must
			// pass bool.TryParse here, which keeps bool.Parse in Execute from failing.
			if (bits.Length < 3)
			{
				throw new System.Exception("Incorrect number of arguments for branchIfMainQuestNotCompleted. Needs: questCode, node, [opt]exists.");
			}

			var questCode = bits[1];
			Dornenor.Journal.JournalQuestDefinition def;
			if (!GameContext.JournalQuestDatabase.TryGetQuestDefinition(questCode, out def))
			{
				throw new System.Exception("Unable to get the quest: " + questCode);
			}

			var nodeCode = bits[2];
			if (!dialogue.NodeExists(nodeCode)) {
				throw new System.Exception("Unable to find the dialogue node: " + nodeCode);
			}

			if (bits.Length > 3)
			{
				var arg = bits[3];
				bool r;
				if (!bool.TryParse(arg, out r))
				{
					throw new System.Exception("Unable to parse the second argument as an bool. Was: " + arg);
				}
			}

		}
	}
}
