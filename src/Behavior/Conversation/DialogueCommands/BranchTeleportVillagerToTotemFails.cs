/*
 * Dialogue command that tries to teleport a named villager to a valid totem of a given type. It
 * restarts the dialogue at a fallback node if any step fails.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.TileStates.Totems;
using Vector3D = Plukit.Base.Vector3D;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

    public class BranchTeleportVillagerToTotemFails : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "branchTeleportVillagerToTotemFails";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            // The flag starts as true, so a missing villager, a missing valid totem or a refused
            // teleport each lead to the fallback node.
            var failed = true;
            Villager v;
            if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out v)) {
                Totem totem;
                if (api.Speaker.GetVillage().TryGetValidTotemOfType(bits[2], out totem)) {
                    // The flag becomes false only when TryTeleportVillagerToTotem reports success.
                    failed = !api.Speaker.GetVillage().TryTeleportVillagerToTotem(totem, v);
                }
            }

            if (failed) {
                api.RestartDialog(bits[3]);
            }
            yield break;
        }

        /// <summary>
        /// Arguments are villagerCode, totemCode and targetNode. The totem code and the node are
        /// checked here, but the villager code is only looked up at run time.
        /// </summary>
        public void Verify(string[] bits, Dialogue dialogue) {
            if (bits.Length < 4) {
                throw new Exception("Incorrect number of arguments for " + Kind + ". Needs: villagerCode, totemCode, targetNode");
            }

            TotemConfiguration config;
            if (!GameContext.TotemDatabase.TryGetTotemConfiguration(bits[2], out config)) {
                throw new Exception("Totem code not found: " + bits[2]);
            }

            if (!dialogue.NodeExists(bits[3])) {
                throw new Exception("Unable to find the dialogue node: " + bits[3]);
            }
        }
    }
}
