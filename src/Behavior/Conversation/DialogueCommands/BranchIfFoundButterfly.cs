/*
 * Dialogue command that restarts the dialogue at a named node when the player's inventory holds an
 * item matching the shared category set. Execute reads the target node from the first argument.
 * Verify rejects scripts with fewer than three parts or with a target node the dialogue lacks.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class BranchIfFoundButterfly : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "branchIfPlayerFoundButterfly";
            }
        }

        /// <summary>
        /// Category set passed to the inventory search. It is static, so one set serves every
        /// execution.
        /// </summary>
        private static readonly HashSet<string> Categories = new HashSet<string> { "butterfly", "bug", "gatherable" };

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            var target = bits[1];

            if (api.PlayerEntity.Inventory.HasItemThatFulfillsSearch(Categories, null)) {
                api.RestartDialog(target);
            }

            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) throw new Exception("Incorrect number of arguments for branchPlayerHasItemOfCategory. Needs: itemCategory, targetNode.");
            string targetNode = bits[1];

            if (!dialogue.NodeExists(targetNode)) {
                throw new Exception("Unable to find the dialogue node: " + targetNode);
            }
        }
    }
}
