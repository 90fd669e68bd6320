/*
 * Dialogue command that makes a named villager in the speaker's village prepare to leave town and
 * clears its home totem.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

    public class SetVillagerToLeave : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "setVillagerToLeave";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var target = bits[1];

            Villager v;
            // The lookup's result is not checked; a null villager is what skips the leave steps.
            api.Speaker.GetVillage().TryGetVillagerByCode(target, out v);
            if (v != null) {
                v.PrepareToLeaveTown();
                v.ClearHomeTotem();
            }
            yield break;
        }

        /// <summary>
        /// Only the argument count is checked; an unknown villager code just does nothing at run
        /// time.
        /// </summary>
        public void Verify(string[] bits, Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for " + Kind + ". Needs: villagerCode");
            }
        }
    }
}
