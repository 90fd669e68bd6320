/*
 * Marks a festival quest code as completed in the server statistics. Verify checks only that a
 * code is given, not that it exists.
 */
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class CompleteFestivalQuestCommand : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "completeFestivalQuest";
			}
		}

		public System.Collections.Generic.IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var questCode = bits[1];
			// The code is passed to the statistics exactly as written in bits[1].
			ServerContext.Statistics.SetQuestCompleted(questCode);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2)
			{
				throw new System.Exception("Incorrect number of arguments for completeFestivalQuest. Needs: questCode.");
			}
		}
	}
}
