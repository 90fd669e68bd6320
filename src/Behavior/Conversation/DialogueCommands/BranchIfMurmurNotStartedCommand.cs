/*
 * Dialogue command "branchIfMurmurNotStarted": restarts the dialogue at bits[2] when the player's
 * murmur collection has no entry for the murmur code in bits[1]. It tests HasMurmurDialogue rather
 * than the completion check that branchIfMurmurCompleted uses.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchIfMurmurNotStartedCommand : IDialogueCommandBuilder {

		public string Kind { get { return "branchIfMurmurNotStarted"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			// The test is negated, so the branch is taken only when the collection reports no such
			// murmur.
			if (!api.PlayerEntity.PlayerEntityLogic.MurmurDialogueCollection.HasMurmurDialogue(bits[1])) {
				api.RestartDialog(bits[2]);
			}
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new Exception("Incorrect number of arguments for branchIfMurmurNotStarted. Needs: murmurCode, node.");
			}

			MurmurSpecification spec;
			// Validation matches branchIfMurmurCompleted: the murmur must be defined and the node
			// must exist.
			if (!GameContext.DialogueDatabase.TryGetMurmur(bits[1], out spec)) {
				throw new Exception("The murmur " + bits[1] + " does not exist.");
			}

			if (!dialogue.NodeExists(bits[2])) {
				throw new Exception("Unable to find the dialogue node: " +bits[2]);
			}
			
		}
		
	}
}
