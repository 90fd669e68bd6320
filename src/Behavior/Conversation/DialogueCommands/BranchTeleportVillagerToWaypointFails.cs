/*
 * Dialogue command that teleports a named villager to a waypoint of a given kind. If the villager
 * is not found or the teleport fails, the dialogue restarts at a fallback node.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;
using Vector3D = Plukit.Base.Vector3D;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

    public class BranchTeleportVillagerToWaypointFails : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "branchTeleportVillagerToWaypointFails";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            Villager v;
            // A failed villager lookup and a refused teleport both go to bits[3], through two
            // separate branches.
            if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out v)) {
                if (!api.Speaker.GetVillage().TryTeleportVillagerToWaypoint(v, bits[2])) {
                    api.RestartDialog(bits[3]);
                }
            }
            else {
                api.RestartDialog(bits[3]);
            }
            yield break;
        }

        /// <summary>
        /// Arguments are villagerCode, waypointKind and targetNode. The waypoint kind must be known
        /// to the waypoint database, and the node must exist.
        /// </summary>
        public void Verify(string[] bits, Dialogue dialogue) {
            if (bits.Length < 4) {
                throw new Exception("Incorrect number of arguments for " + Kind + ". Needs: villagerCode, waypointKind, targetNode");
            }

            WaypointKind waypointKind;
            if (!GameContext.WaypointDatabase.TryGet(bits[2], out waypointKind)) {
                throw new Exception("Waypoint kind not found: " + bits[2]);
            }

            if (!dialogue.NodeExists(bits[3])) {
                throw new Exception("Unable to find the dialogue node: " + bits[3]);
            }
        }
    }
}
