/*
 * Implements evaluateAndBranchIfNewCollectables. It has the player's collections register new
 * collectables and count their points. When there are any, it writes the new count, the new points
 * and an updated running total into the three named dialogue variables, then restarts at the
 * target node.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class EvaluateAndBranchIfNewCollectablesCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "evaluateAndBranchIfNewCollectables"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var target = bits[1];
            var newCountVar = bits[2];
            var pointsVar = bits[3];
            var totalPointsVar = bits[4];

            int newCount;
            int newPoints;
            api.PlayerEntity.Collections.RegisterCollectablesAndCalculatePoints(out newCount, out newPoints);

            // With no new collectables nothing is written and the script continues, so the three
            // variables keep their old values.
            if(newCount == 0) {
                yield break;
            }

            // The running total is read as a number and increased. For example, a stored total of
            // 40 plus 5 new points becomes 45. Only this write passes true to SetDialogueVariable.
            var points = (int)api.GetDialogueVariable(totalPointsVar).AsNumber;
            points += newPoints;

            api.SetDialogueVariable(newCountVar, new Value(newCount));
            api.SetDialogueVariable(pointsVar, new Value(newPoints));
            api.SetDialogueVariable(totalPointsVar, new Value(points), true);

            api.RestartDialog(target);
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {
            if(bits.Length < 5) {
                throw new Exception("Incorrect number of arguments for evaluateAndBranchIfNewCollectables. Needs: targetNode, newCountVariable, pointsVariable, totalPointsVariable.");
            }

            // Only the node is checked; the three variable names are used as written.
            var targetNode = bits[1];
            if(!dialogue.NodeExists(targetNode)) {
                throw new Exception("Unable to find the dialogue node: " + targetNode);
            }
        }
    }
}
