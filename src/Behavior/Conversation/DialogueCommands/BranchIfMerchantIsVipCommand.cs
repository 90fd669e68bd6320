/*
 * Dialogue command that jumps to another node when the speaker is a VIP merchant. Otherwise the
 * dialogue carries on where it is.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

    public class BranchIfMerchantIsVipCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "branchIfMerchantIsVip";
            }
        }

        /// <summary>
        /// bits[1] is the node to restart from. The method yields nothing, so it finishes within
        /// the current step.
        /// </summary>
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            if (api.Speaker.IsVip()) {
                api.RestartDialog(bits[1]);
            }
            yield break;
        }

        /// <summary>
        /// Checks at load time that a target node is given and exists in the dialogue.
        /// </summary>
        public void Verify(string[] bits, Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for " + Kind + ". Needs: successNode");
            }

            if (!dialogue.NodeExists(bits[1])) {
                throw new Exception("Unable to find the dialogue node: " + bits[1]);
            }
        }
    }
}
