/*
 * Dialogue command that, after a one-second delay, starts a conversation between the speaker and a
 * named villager. The player is included unless an optional fourth argument says otherwise.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

    public class StartConversation : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "startConversation";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            //Wait 1 second for npc to go back to work, and wait for the all the other commands to play out
            yield return api.Speaker.GetStep() + Constants.TimestepsPerSecond;
            Villager v;
            if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out v)) {
                var includePlayer = true;
                // includePlayer defaults to true, so three arguments start a conversation that
                // includes the player.
                if (bits.Length >= 4) {
                    includePlayer = bool.Parse(bits[3]);
                }

                // Passing null instead of the player entity starts the conversation without the
                // player.
                if (includePlayer) api.Speaker.StartConversation(v, bits[2], api.PlayerEntity); else api.Speaker.StartConversation(v, bits[2], null);
            }
        }

        /// <summary>
        /// Needs villagerCode and conversationCode; a fourth argument, if given, must parse as a
        /// bool. Neither code is looked up here.
        /// </summary>
        public void Verify(string[] bits, Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for " + Kind + ". Needs: villagerCode, conversationCode, [opt]includePlayer");
            }

            if (bits.Length >= 4) {
                bool result;
                if (!bool.TryParse(bits[3], out result)) {
                    throw new Exception("Unable to parse the third argument as a bool. Was: " + bits[3]);
                }
            }
        }
    }
}
