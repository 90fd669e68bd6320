/*
 * Dialogue command that removes the player status effect named by its first argument.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Player;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class RemovePlayerStatusCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "removePlayerStatus";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            // Parsing here ignores case, while Verify's Enum.TryParse is case-sensitive, so a
            // script passes verification only with the exact enum casing.
            var effect = (PlayerStatusEffects)Enum.Parse(typeof(PlayerStatusEffects), bits[1], true);
            api.PlayerEntity.PlayerEntityLogic.StatusManager.RemoveStatus(effect);
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 2) throw new Exception("Incorrect number of arguments for removePlayerStatus. Needs: status.");

            PlayerStatusEffects foo;
            if (!Enum.TryParse(bits[1], out foo)) throw new Exception("Unable to parse the first argument into a status effect. Was: " + bits[1]);
        }
    }
}
