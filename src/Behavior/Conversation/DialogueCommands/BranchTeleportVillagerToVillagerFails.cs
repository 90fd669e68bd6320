/*
 * Dialogue command that teleports one villager next to another. It restarts the dialogue at a
 * fallback node when that cannot be done.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;
using Vector3D = Plukit.Base.Vector3D;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

    public class BranchTeleportVillagerToVillagerFails : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "branchTeleportVillagerToVillagerFails";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var failed = true;
            var village = api.Speaker.GetVillage();

            Villager villager;
            Villager target;
            // Both codes must resolve in the speaker's village; if either is missing, failed stays
            // true.
            if (village.TryGetVillagerByCode(bits[1], out villager) && village.TryGetVillagerByCode(bits[2], out target)) {
                // Neither villager may be expired or marked unavailable for quests; either
                // condition counts as a failure.
                if (!villager.Expired && !villager.UnavailableForQuests && !target.Expired && !target.UnavailableForQuests) {
                    var position = target.EntityLogic.Position();
                    // The target's position is shifted by 0.1 on each axis, so a target at (10, 5,
                    // 3) sends the villager to (10.1, 5.1, 3.1).
                    position += new Vector3D(0.1, 0.1, 0.1);
                    villager.Teleport(position);
                    failed = false;
                }
            }

            if (failed) {
                api.RestartDialog(bits[3]);
            }
            yield break;
        }

        /// <summary>
        /// Only the argument count and the fallback node are checked; both villager codes are
        /// resolved at run time.
        /// </summary>
        public void Verify(string[] bits, Dialogue dialogue) {
            if (bits.Length < 4) {
                throw new Exception("Incorrect number of arguments for " + Kind + ". Needs: villagerCode, targetVillagerCode, targetNode");
            }

            if (!dialogue.NodeExists(bits[3])) {
                throw new Exception("Unable to find the dialogue node: " + bits[3]);
            }
        }
    }
}
