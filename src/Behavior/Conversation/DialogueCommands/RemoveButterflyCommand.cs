/*
 * Dialogue command that removes matching items from the player's inventory. It uses the same
 * category set as branchIfPlayerFoundButterfly and passes the speaker's name along with the count.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class RemoveButterflyCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "removeButterflyFromInventory";
            }
        }

        private static readonly HashSet<string> Categories = new HashSet<string> { "butterfly", "bug", "gatherable" };

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            var count = 1;

            // The count is read from bits[1] when there are at least two bits; otherwise one item
            // is removed.
            if (bits.Length >= 2) {
                // For example, removeButterflyFromInventory 3 removes three items. int.Parse
                // throws if the value does not parse, and Verify rejects such values.
                count = int.Parse(bits[1]);
            }

            api.PlayerEntity.Inventory.RemoveItemThatMeetsSearch(Categories, null, count, api.Speaker.GetName());

            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            int amount;
            if (bits.Length > 1 && !int.TryParse(bits[1], out amount)) throw new Exception("Unable to parse the second argument as an int. Was: " + bits[1]);
        }
    }
}
