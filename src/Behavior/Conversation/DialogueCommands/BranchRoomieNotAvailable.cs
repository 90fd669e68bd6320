/*
 * Dialogue command "branchRoomieNotAvailable": restarts the dialogue at bits[1] when the player's
 * reputation data says the speaking villager cannot be their roomie. Verify requires the node
 * argument and checks that the node exists.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class BranchRoomieNotAvailable : IDialogueCommandBuilder {
		public string Kind { get { return "branchRoomieNotAvailable"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var target = bits[1];
			
			var player = api.PlayerEntity.PlayerEntityLogic;

			// The check runs on the player's side, keyed by the villager's name code, whereas
			// branchAlreadyHasRoomie asks the speaker itself.
			if (!player.Reputation.CanBeRoomie(api.Speaker.GetNameCode())) {
				api.RestartDialog(target);
			}
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2) {
				throw new Exception("Incorrect number of arguments for branchRoomieNotAvailable. Needs: targetNode");
			}

			if (!dialogue.NodeExists(bits[1])) {
				throw new Exception("Unable to find the dialogue node: " + bits[1]);
			}
		}
	}
}
