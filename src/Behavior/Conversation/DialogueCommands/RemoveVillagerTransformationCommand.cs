/*
 * Dialogue command that clears the transformation of the village villager whose code is the first
 * argument. An unknown code does nothing, and Verify only checks that a code is given.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class RemoveVillagerTransformationCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "removeVillagerTransformation";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            var villager = bits[1];
            Villager v;
            if (api.Speaker.GetVillage().TryGetVillagerByCode(villager, out v)) v.EntityLogic.RemoveTransformation();
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 2) throw new Exception("Incorrect number of arguments for removeVillagerTransformation. Needs: villagerCode.");
        }
    }
}
