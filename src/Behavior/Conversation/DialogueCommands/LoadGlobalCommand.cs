/*
 * Dialogue command that copies a village global into a Yarn variable, storing false when the
 * village has no global by that name. Verify requires the variable argument to start with $.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class LoadGlobalCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "loadGlobal";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            bool val;
            if (!api.Speaker.GetVillage().Globals.TryGetValue(bits[1], out val)) {
                val = false;
            }

            // The variable name comes from the second argument, so loadGlobal flagName $v writes
            // the flag's value, or false, into $v.
            api.SetDialogueVariable(bits[2], new Value(val), true);
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for branchIfGlobal. Needs: globalName, variable");
            }

            if (!bits[2].StartsWith("$")) throw new Exception("The second argument must be a variable (Starts with $). Was: " + bits[2]);
        }
    }
}
