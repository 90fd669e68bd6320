/*
 * Restarts the dialogue at bits[3] when the player carries fewer items with code bits[1] than the
 * count in bits[2]. Verify checks that the count parses as an int, because Execute uses int.Parse
 * and would throw otherwise.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class BranchPlayerDoesntHaveEnoughOfItemCommand : IDialogueCommandBuilder {

		public string Kind { get { return "branchPlayerDoesntHaveEnoughOfItem"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var target = bits[3];
			var itemCode = bits[1];
			var count = int.Parse(bits[2]);

			var actualCount = api.PlayerEntity.Inventory.CountItemsWithCode(itemCode);
			// The comparison is strictly less: with count 3 and 3 items held, the dialogue carries
			// on; with 2 held, it branches.
			if (actualCount < count) {
				api.RestartDialog(target);
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 4) {
				throw new Exception("Incorrect number of arguments for branchPlayerDoesntHaveEnoughOfItem. Needs: itemCode, quantity, targetNode.");
			}
			var node = bits[3];
			if (!dialogue.NodeExists(node)) {
				throw new Exception("Unable to find the dialogue node: " + node);
			}
			int i;
			if (!int.TryParse(bits[2], out i)) {
				throw new Exception("Unable to parse the second argument as an int. Was: " + bits[2]);
			}
		}
	}
}
