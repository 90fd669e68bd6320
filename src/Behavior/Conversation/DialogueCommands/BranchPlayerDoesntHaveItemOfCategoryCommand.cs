/*
 * Branches to bits[2] when the player's inventory has no item in the category bits[1].
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class BranchPlayerDoesntHaveItemOfCategoryCommand : IDialogueCommandBuilder {

		public string Kind { get { return "branchPlayerDoesntHaveItemOfCategory"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var target = bits[2];
			var category = bits[1];
			// HasItemsWithCategory is called with 1 as the amount asked for; a true result skips
			// the branch.
			if (!api.PlayerEntity.Inventory.HasItemsWithCategory(category, 1)) {
				api.RestartDialog(target);
			}
			yield break;
		}

		/// <summary>
		/// Checks only the argument count and the target node; the category itself is not
		/// validated.
		/// </summary>
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new Exception("Incorrect number of arguments for branchPlayerDoesntHaveItemOfCategory. Needs: itemCat, targetNode.");
			}
			var node = bits[2];
			if (!dialogue.NodeExists(node)) {
				throw new Exception("Unable to find the dialogue node: " + node);
			}
		}
	}
}
