/*
 * Implements branchPlayerWearingItem. The dialogue restarts at the node in bits[2] when the player
 * is wearing clothing with the code in bits[1]. Items that are merely carried in the inventory do
 * not trigger the branch.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class BranchPlayerWearingItemCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchPlayerWearingItem"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) { 
            var target = bits[2];
            var itemCode = bits[1];

            if(api.PlayerEntity.Inventory.IsWearingClothingWithCode(itemCode)) {
                api.RestartDialog(target);
            }

            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {
            if(bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for branchPlayerWearingItem. Needs: itemCode, targetNode.");
            }

            // Verify checks the argument count and the target node; the item code is used as
            // written.
            var targetNode = bits[2];
            if (!dialogue.NodeExists(targetNode)) {
                throw new Exception("Unable to find the dialogue node: " + targetNode);
            }
        }
    }
}
