/*
 * Implements branchToTarget, an unconditional jump. Execute restarts the dialogue at bits[1],
 * first resolving a $-prefixed argument through the dialogue variables.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class BranchToTargetCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchToTarget"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) { 
            var branchTarget = bits[1];
            // The variable is read as a string when the command runs. For example, $dest holding
            // 'Shop' restarts at Shop, a node Verify never saw.
            if (branchTarget.StartsWith("$")) {
                branchTarget = api.GetDialogueVariable(branchTarget).AsString;
            }

            api.RestartDialog(branchTarget);
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {
            if(bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for branchToTarget. Needs: targetNode.");
            }

            var targetNode = bits[1];
            // Literal names must exist in the dialogue. A variable reference only needs at least
            // one character after the $ once surrounding spaces are trimmed.
            if (!targetNode.StartsWith("$")) {
                if(!dialogue.NodeExists(targetNode)) {
                    throw new Exception("Unable to find the dialogue node: " + targetNode);
                }
            } else if(targetNode.Trim().Length < 2) {
                throw new Exception("Empty dialogue node variable: " + targetNode);
            }
        }
    }
}
