/*
 * Dialogue command that restarts the dialogue at the third argument when the village global named
 * by the first argument equals the boolean given in the second.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class BranchIfGlobal : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "branchIfGlobal";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            var target = bits[3];
            var desired = Boolean.Parse(bits[2]);
            bool val;
            // An unknown global counts as false, so with the arguments flagName false node and no
            // such global, the branch is taken.
            if (!api.Speaker.GetVillage().Globals.TryGetValue(bits[1], out val)) {
                val = false;
            }

            if (desired == val) {
                api.RestartDialog(target);
            }
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 4) {
                throw new Exception("Incorrect number of arguments for branchIfGlobal. Needs: globalName, globalValue, target");
            }

            bool res;
            if (!Boolean.TryParse(bits[2], out res)) {
                throw new Exception("second arg must be true or false");
            }
        }
    }
}
