/*
 * Implements branchPlayerNotWearingItem. The dialogue restarts at the node in bits[2] when the
 * player is not wearing clothing with the code in bits[1]. It is the inverse of
 * branchPlayerWearingItem, and only worn clothing is checked, not the inventory.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class BranchPlayerNotWearingItemCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchPlayerNotWearingItem"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) { 
            var target = bits[2];
            var itemCode = bits[1];

            if (!api.PlayerEntity.Inventory.IsWearingClothingWithCode(itemCode)) {
                api.RestartDialog(target);
            }

            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {
            if(bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for branchPlayerNotWearingItem. Needs: itemCode, targetNode.");
            }

            // Only the target node is checked ahead of time; the item code is not.
            var targetNode = bits[2];
            if (!dialogue.NodeExists(targetNode)) {
                throw new Exception("Unable to find the dialogue node: " + targetNode);
            }
        }
    }
}
