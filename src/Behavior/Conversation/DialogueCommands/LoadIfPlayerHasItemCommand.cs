/*
 * Writes into the dialogue variable bits[2] whether the player holds an item with code bits[1].
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class LoadIfPlayerHasItemCommand : IDialogueCommandBuilder {

		public string Kind { get { return "loadIfPlayerHasItem"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var itemCode = bits[1];
			api.SetDialogueVariable(bits[2], new Yarn.Value(api.PlayerEntity.Inventory.HasItemWithCode(itemCode)), true);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new Exception("Incorrect number of arguments for loadIfPlayerHasItem. Needs: itemCode, variable.");
			}
			// Only the "$" prefix is checked; the item code is passed through without validation.
			if (!bits[2].StartsWith("$")) {
				throw new Exception("The second argument must be a variable (Starts with $). Was: " + bits[2]);
			}
		}
	}
}
