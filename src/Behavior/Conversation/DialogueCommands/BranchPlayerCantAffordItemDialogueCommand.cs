/*
 * Jumps to a target node when the player cannot pay the buy price of an item built from the
 * arguments, optionally scaled by a premium factor. Execute resolves a "$" variable in the
 * item-code slot, spawns the item, prices it through the facade and tests the inventory. Verify
 * checks the arguments that can be checked without a running dialogue.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Items.Pricing;
using Dornenor.Logic;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class BranchPlayerCantAffordItemDialogueCommand : IDialogueCommandBuilder {

		public string Kind { get { return "branchPlayerCantAffordItem"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			// A variable name is replaced by its string value in place, so SpawnItem, which takes
			// the whole array, sees an item code; the caller's array keeps the resolved value.
			if (bits[2].StartsWith("$")) {
				bits[2] = api.GetDialogueVariable(bits[2]).AsString;
			}
			Item item = DialogueCommandsManager.SpawnItem(bits, true);
			var target = bits[4];
			var amount = api.GetFacade().GetItemBuyPrice(api.PlayerEntity.PlayerEntityLogic, item);
			// An optional sixth element multiplies the price; for example, a price of 200 with
			// premium "1.5" gives 300 before ConvertToFourSigLeadingDigits.
			if(bits.Length > 5) {
				string premium = bits[5];
				float newVal = amount * float.Parse(premium);
				amount = PricingManager.ConvertToFourSigLeadingDigits(newVal);
			}
			if(!api.PlayerEntity.Inventory.CanAfford(amount)) {
				api.RestartDialog(target);
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 5) {
				throw new Exception("Incorrect number of arguments for branchPlayerCantAffordItem. Needs: itemType, itemCode/variable, targetNode, [opt]pricePremium");
			}

			// A variable's value is only known at run time, so the item can only be test-spawned
			// for a literal code.
			if (!bits[2].StartsWith("$")) {
				DialogueCommandsManager.SpawnItem(bits, true);
			}

			var node = bits[4];
			if (!dialogue.NodeExists(node)) {
				throw new Exception("Unable to find the dialogue node: " + node);
			}
			float f;
			if (bits.Length > 5 && !float.TryParse(bits[5], out f)) {
				throw new Exception("Unable to parse the fifth argument as an float. Was: " + bits[5]);
			}
		}
	}
}
