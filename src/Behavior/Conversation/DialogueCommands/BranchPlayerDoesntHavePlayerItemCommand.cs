/*
 * Branches to bits[2] when the player holds no item with code bits[1]. It is the negated
 * counterpart of BranchPlayerHasItemCommand and takes the same arguments.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class BranchPlayerDoesntHavePlayerItemCommand : IDialogueCommandBuilder {

		public string Kind { get { return "branchPlayerDoesntHavePlayerItem"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var target = bits[2];
			var itemCode = bits[1];
			if (!api.PlayerEntity.Inventory.HasItemWithCode(itemCode)) {
				api.RestartDialog(target);
			}
			yield break;
		}

		/// <summary>
		/// The item code is not checked against any database; only the count and the target node
		/// are checked.
		/// </summary>
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new Exception("Incorrect number of arguments for branchPlayerDoesntHavePlayerItem. Needs: itemCode, targetNode");
			}
			var node = bits[2];
			if (!dialogue.NodeExists(node)) {
				throw new Exception("Unable to find the dialogue node: " + node);
			}
		}
	}
}
