/*
 * Dialogue command that asks the player entity logic to apply a transformation outfit, with an
 * optional design and an optional forced flag. Verify checks that the outfit and any given design
 * exist in the character design database and that the flag parses.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class SetTransformationCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "setTransformation";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            // Without a design argument an empty design string is passed. Without a fourth
            // argument forced defaults to true, so setTransformation outfitCode sends outfitCode,
            // an empty string and true.
            var design = "";
            if (bits.Length > 2) design = bits[2];

            var forced = true;
            if (bits.Length > 3) forced = bool.Parse(bits[3]);

            api.PlayerEntity.PlayerEntityLogic.TrySetTransformation(bits[1], design, forced);
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 2) throw new Exception("Incorrect number of arguments for setTransformation. Needs: characterOutfit, [opt] characterDesign, [opt] forced.");

            var outfit = GameContext.CharacterDesignDatabase.GetCharacterOutfitOrReturnNull(bits[1]);
            if (outfit == null) throw new Exception("Unable to find an outfit for the code: " + bits[1]);

            if (bits.Length > 2) {
                Dornenor.Player.CharacterDesign design;
                if (!GameContext.CharacterDesignDatabase.TryGetCharacterDesign(bits[2], out design)) throw new Exception("Unable to find an design for the code: " + bits[2]);
            }

            if (bits.Length > 3) {
                bool forced;
                if (!bool.TryParse(bits[3], out forced)) throw new Exception("Unable to parse the third argument as a bool. Was: " + bits[3]);
            }
        }
    }
}
