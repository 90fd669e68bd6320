/*
 * Dialogue command that tries to teleport a named villager to a valid totem of a given type.
 * Unlike the branching version, it takes no fallback node.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.TileStates.Totems;
using Vector3D = Plukit.Base.Vector3D;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

    public class TeleportVillagerToTotem : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "teleportVillagerToTotem";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            Villager v;
            if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out v)) {
                Totem totem;
                if (api.Speaker.GetVillage().TryGetValidTotemOfType(bits[2], out totem)) {
                    // The result is ignored, so a failed lookup or teleport leaves the dialogue
                    // running as normal.
                    api.Speaker.GetVillage().TryTeleportVillagerToTotem(totem, v);
                }
            }
            yield break;
        }

        /// <summary>
        /// Needs villagerCode and totemCode, and the totem code must be known to the totem
        /// database.
        /// </summary>
        public void Verify(string[] bits, Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for " + Kind + ". Needs: villagerCode, totemCode");
            }

            TotemConfiguration config;
            if (!GameContext.TotemDatabase.TryGetTotemConfiguration(bits[2], out config)) {
                throw new Exception("Totem code not found: " + bits[2]);
            }
        }
    }
}
