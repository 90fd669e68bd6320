/*
 * Implements branchToRandomTarget2, which restarts the dialogue at one of two targets chosen at
 * random. Either target may be a literal node name or a $-prefixed dialogue variable that holds a
 * node name.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class BranchToRandomTarget2Command : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchToRandomTarget2"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            // The random offset is added to 1 so that bits[0], the command name, is never picked
            // as a target.
            var branchTarget = bits[1 + GameContext.RandomSource.Next(2)];
            // A target starting with $ names a dialogue variable, and the variable's string value
            // becomes the node. For example, $next holding 'Farewell' restarts at Farewell. Verify
            // does not check such a node.
            if (branchTarget.StartsWith("$")) {
                branchTarget = api.GetDialogueVariable(branchTarget).AsString;
            }

            api.RestartDialog(branchTarget);
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {
            if(bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for branchPlayerHasItem. Needs: targetNode1 targetNode2.");
            }

            var targetNode1 = bits[1];
            var targetNode2 = bits[2];

            if (!targetNode1.StartsWith("$")) {
                if(!dialogue.NodeExists(targetNode1)) {
                    throw new Exception("Unable to find the dialogue node: " + targetNode1);
                }
            } else if(targetNode1.Trim().Length < 2) {
                throw new Exception("Empty dialogue node variable: " + targetNode1);
            }

            if (!targetNode2.StartsWith("$")) {
                if(!dialogue.NodeExists(targetNode2)) {
                    throw new Exception("Unable to find the dialogue node: " + targetNode2);
                }
            } else if(targetNode2.Trim().Length < 2) {
                throw new Exception("Empty dialogue node variable: " + targetNode2);
            }
        }
    }
}
