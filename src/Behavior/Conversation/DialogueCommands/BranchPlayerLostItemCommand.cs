/*
 * Implements branchPlayerLostItem. The dialogue restarts at bits[2] only when the item code in
 * bits[1] is neither worn as clothing nor found in the inventory; if either check finds it, the
 * script continues.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class BranchPlayerLostItemCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchPlayerLostItem"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) { 
            var target = bits[2];
            var itemCode = bits[1];

            // Both checks must fail for the branch to be taken, so an item the player is wearing
            // still counts as not lost.
            if (!api.PlayerEntity.Inventory.IsWearingClothingWithCode(itemCode) && !api.PlayerEntity.Inventory.HasItemWithCode(itemCode)) {
                api.RestartDialog(target);
            }

            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {
            if(bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for branchPlayerWearingItem. Needs: itemCode, targetNode.");
            }

            var targetNode = bits[2];
            if (!dialogue.NodeExists(targetNode)) {
                throw new Exception("Unable to find the dialogue node: " + targetNode);
            }
        }
    }
}
