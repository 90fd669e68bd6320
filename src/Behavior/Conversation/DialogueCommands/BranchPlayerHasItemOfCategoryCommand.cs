/*
 * Implements branchPlayerHasItemOfCategory. The dialogue restarts at the node in bits[2] when the
 * player's inventory reports items of the category in bits[1] for the requested count; otherwise
 * the script continues.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class BranchPlayerHasItemOfCategoryCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchPlayerHasItemOfCategory"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) { 
            var target = bits[2];
            var category = bits[1];
            // The count defaults to 1. For example, 'branchPlayerHasItemOfCategory food Eat 3'
            // passes 3 to HasItemsWithCategory together with the category 'food'.
            var count = 1;
            if (bits.Length >= 4) {
                count = int.Parse(bits[3]);
            }
            if (api.PlayerEntity.Inventory.HasItemsWithCategory(category, count)) {
                api.RestartDialog(target);
            }
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {
            if(bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for branchPlayerHasItemOfCategory. Needs: itemCategory, targetNode, [opt]count");
            }

            var targetNode = bits[2];
            if (!dialogue.NodeExists(targetNode)) {
                throw new Exception("Unable to find the dialogue node: " + targetNode);
            }

            // A fourth argument must parse as an int, so the int.Parse in Execute cannot fail on a
            // line that passed Verify.
            if (bits.Length >= 4) {
                int _;
                if (!int.TryParse(bits[3], out _)) {
                    throw new Exception("Unable to parse the third argument as an int. Was: " + bits[3]);
                }
            }
        }
    }
}
