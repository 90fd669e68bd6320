/*
 * Implements branchIfItemIsNotUnlocked. When the speaker's village unlock database reports the
 * item code in bits[1] as not unlocked, the dialogue restarts at the node named in bits[2];
 * otherwise the script carries on.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class BranchIfItemIsNotUnlockedCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchIfItemIsNotUnlocked"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            if(!api.Speaker.GetVillage().UnlockDatabase.IsItemUnlocked(bits[1])) {
                api.RestartDialog(bits[2]);
            }

            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {
            if(bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for branchIfItemIsNotUnlocked. Needs: itemCode, target.");
            }

            // Only the target node is checked ahead of time; the item code is not looked at until
            // Execute runs.
            var targetNode = bits[2];
            if (!dialogue.NodeExists(targetNode)) {
                throw new Exception("Unable to find the dialogue node: " + targetNode);
            }
        }
    }
}
