/*
 * Implements branchNoVillagerWithName. Execute looks up the name in bits[1] in the speaker's
 * village and restarts the dialogue at bits[2] only when no villager has that name. A villager
 * that is found is discarded, and the script continues.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class BranchNoVillagerWithNameCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchNoVillagerWithName"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var target = bits[2];
            var name = bits[1];
            if(!api.Speaker.GetVillage().TryGetVillagerByName(name, out _)) {
                api.RestartDialog(target);
            }

            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {
            if(bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for branchNoVillagerWithName. Needs: villagerName, targetNode.");
            }

            // Verify checks the argument count and that the target node exists; the name is used
            // as written.
            var targetNode = bits[2];
            if (!dialogue.NodeExists(targetNode)) {
                throw new Exception("Unable to find the dialogue node: " + targetNode);
            }
        }
    }
}
