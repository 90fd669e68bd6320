/*
 * Dialogue command that sets a transformation outfit on another villager in the speaker's village.
 * The arguments are the outfit code, the villager code and an optional design code. An unknown
 * villager code does nothing.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class SetVillagerTransformationCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "setVillagerTransformation";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            var outfit = bits[1];
            var villager = bits[2];

            Villager v;
            if (api.Speaker.GetVillage().TryGetVillagerByCode(villager, out v)) {
                Dornenor.Player.CharacterDesign design;
                // Without a design code, the villager keeps its current character design under the
                // new outfit.
                if (bits.Length > 3) design = GameContext.CharacterDesignDatabase.GetCharacterDesign(bits[3]);
                else design = v.EntityLogic.CharacterDesign();
                v.EntityLogic.SetTransformation(outfit, design);
            }
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) throw new Exception("Incorrect number of arguments for setVillagerTransformation. Needs: characterOutfit villagerCode [opt]characterDesignCode.");

            var outfit = GameContext.CharacterDesignDatabase.GetCharacterOutfitOrReturnNull(bits[1]);
            if (outfit == null) throw new Exception("Unable to find an outfit for the code: " + bits[1]);

            if (bits.Length > 3) {
                // The looked-up design is discarded, so only what the lookup itself does on an
                // unknown code affects verification.
                GameContext.CharacterDesignDatabase.GetCharacterDesign(bits[3]);
            }
        }
    }
}
