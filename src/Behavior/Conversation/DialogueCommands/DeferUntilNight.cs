/*
 * Dialogue command registered as defer that passes a rewritten argument array to the speaker's
 * village for later use.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class DeferUntilNight : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "defer";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            var playerId = api.PlayerEntity.PlayerEntityLogic.Uid();
            // The new array keeps the original length. The command word is dropped, the deferred
            // command name moves to index 0 and the player uid takes index 1, so defer cmd a b
            // becomes cmd, uid, a, b.
            var pbits = new String[bits.Length];
            pbits[0] = bits[1];
            pbits[1] = playerId;
            if (bits.Length > 2) {
                Array.ConstrainedCopy(bits, 2, pbits, 2, bits.Length - 2);
            }

            api.Speaker.GetVillage().AddDeferred(pbits);

            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for defer. Needs: commandToDefer and bits");
            }
        }
    }
}
