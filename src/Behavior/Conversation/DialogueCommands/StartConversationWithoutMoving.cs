/*
 * Dialogue command that waits one second and reserves a named villager for a conversation,
 * retrying each step. It then starts the conversation without the participants walking to each
 * other, optionally including the player.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

    public class StartConversationWithoutMoving : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "startConversationWithoutMoving";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            //Wait 1 second for npc to go back to work, and wait for the all the other commands to play out
            yield return api.Speaker.GetStep() + Constants.TimestepsPerSecond;
            Villager v;
            if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out v)) {
                var includePlayer = true;
                if (bits.Length >= 4) {
                    includePlayer = bool.Parse(bits[3]);
                }

                // The loop tries to reserve the villager once per step. Each failure yields one
                // step and increments tries, and the loop stops once tries reaches 16. That allows
                // up to 16 attempts after the first failure.
                var tries = 0;
                while (!api.Speaker.ReserveOtherVillagerForConversation(v)) {
                    yield return api.Speaker.GetStep() + 1;
                    tries++;
                    if (tries > 15) {
                        break;
                    }
                }

                // The conversation starts whether or not the reservation loop succeeded or ran out
                // of tries.
                if (includePlayer) api.Speaker.StartConversationWithoutMoving(v, bits[2], api.PlayerEntity); else api.Speaker.StartConversationWithoutMoving(v, bits[2], null);
            }
        }

        /// <summary>
        /// Verify is the same as for startConversation: two codes plus an optional boolean, which
        /// is checked if present.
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
