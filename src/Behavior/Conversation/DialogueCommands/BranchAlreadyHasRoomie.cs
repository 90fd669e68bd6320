/*
 * Dialogue command "branchAlreadyHasRoomie": restarts the dialogue at the node named in its one
 * argument when the speaking villager already has a roomie. Otherwise the dialogue continues.
 * Verify checks that the argument is present and names an existing node.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchAlreadyHasRoomie : IDialogueCommandBuilder {
		public string Kind { get { return "branchAlreadyHasRoomie"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var target = bits[1];
			
			if (api.Speaker.HasRoomie()) {
				api.RestartDialog(target);
			}
			// Nothing is yielded on either path, so the branch is only the RestartDialog side
			// effect.
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2) {
				throw new Exception("Incorrect number of arguments for branchAlreadyHasRoomie. Needs: targetNode");
			}

			if (!dialogue.NodeExists(bits[1])) {
				throw new Exception("Unable to find the dialogue node: " + bits[1]);
			}
		}
	}
}
