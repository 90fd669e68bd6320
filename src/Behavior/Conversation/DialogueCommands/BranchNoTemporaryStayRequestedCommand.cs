/*
 * Restarts the dialogue at the node in bits[1] unless the player has asked the speaking villager
 * to stay, checked for the current in-game day. The speaker is cast to Villager, so a speaker of
 * another type throws when the command is enumerated.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class BranchNoTemporaryStayRequestedCommand : IDialogueCommandBuilder {

		public string Kind { get { return "branchNoTemporaryStayRequested"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			if (!((Villager)api.Speaker).HasPlayerRequestedTemporaryStay(api.PlayerEntity.PlayerEntityLogic, api.GetFacade().DayNightCycle().Day)) {
				api.RestartDialog(bits[1]);
			}
			yield break;
		}

		/// <summary>
		/// Only checks that a target node is given and exists.
		/// </summary>
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2) {
				throw new Exception("Incorrect number of arguments for branchNoTemporaryStayRequested. Needs: targetNode");
			}
			var node = bits[1];
			if (!dialogue.NodeExists(node)) {
				throw new Exception("Unable to find the dialogue node: " + node);
			}
		}
	}
}
