/*
 * Dialogue command that restarts the dialogue at the node in the second argument when the
 * speaker's facade reports the festival in the first argument as started. Verify only needs three
 * parts and an existing branch node, and it does not check the festival code itself.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class BranchIfQuestFestivalOnCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "branchIfQuestFestivalOn";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            if (api.Speaker.GetFacade().HasQuestFestivalStarted(bits[1])) {
                api.RestartDialog(bits[2]);
            }
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) throw new Exception("Incorrect number of arguments for branchIfQuestFestivalOn. Needs: festivalCode, branchNode.");
            var festivalNode = bits[2];
            if (!dialogue.NodeExists(festivalNode)) {
                throw new Exception("Unable to find the dialogue node: " + festivalNode);
            }
        }
    }
}
