/*
 * Dialogue command that restarts the dialogue at the second argument when the player's status
 * manager reports the named status effect as active.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Player;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class branchIfStatusActiveCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "branchIfStatusActive";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            // Parsing here ignores case, but Verify's Enum.TryParse is case-sensitive, so scripts
            // must match the enum casing to pass verification.
            var effect = (PlayerStatusEffects)Enum.Parse(typeof(PlayerStatusEffects), bits[1], true);
            if (api.PlayerEntity.PlayerEntityLogic.StatusManager.HasEffect(effect)) api.RestartDialog(bits[2]);
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) throw new Exception("Incorrect number of arguments for branchIfStatusActiveCommand. Needs: status, node.");

            PlayerStatusEffects foo;
            if (!Enum.TryParse(bits[1], out foo)) throw new Exception("Unable to parse the first argument into a status effect. Was: " + bits[1]);
            if (!dialogue.NodeExists(bits[2])) throw new Exception("Unable to find the dialogue node: " + bits[2]);
        }
    }
}
