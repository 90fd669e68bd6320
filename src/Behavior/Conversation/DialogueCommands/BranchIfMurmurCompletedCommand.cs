/*
 * Dialogue command "branchIfMurmurCompleted": restarts the dialogue at bits[2] when the player's
 * murmur collection reports the murmur code in bits[1] as completed. Verify confirms that both
 * arguments exist, that the murmur is defined in the dialogue database and that the node exists.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchIfMurmurCompletedCommand : IDialogueCommandBuilder {

		public string Kind { get { return "branchIfMurmurCompleted"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			// Precondition: bits has at least three entries, as Verify enforces, because they are
			// indexed here without a length check.
			if (api.PlayerEntity.PlayerEntityLogic.MurmurDialogueCollection.HasCompletedMurmurDialogue(bits[1])) {
				api.RestartDialog(bits[2]);
			}
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new Exception("Incorrect number of arguments for branchIfMurmurCompleted. Needs: murmurCode, node.");
			}

			MurmurSpecification spec;
			// Only the murmur's existence matters here; the spec it returns is discarded.
			if (!GameContext.DialogueDatabase.TryGetMurmur(bits[1], out spec)) {
				throw new Exception("The murmur " + bits[1] + " does not exist.");
			}

			if (!dialogue.NodeExists(bits[2])) {
				throw new Exception("Unable to find the dialogue node: " +bits[2]);
			}
		}
	}
}
