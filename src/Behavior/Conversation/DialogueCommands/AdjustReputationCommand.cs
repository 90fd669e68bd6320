/*
 * Implements the adjustReputation dialogue command. Verify checks a script line's arguments ahead
 * of time, and Execute parses the same arguments and passes them to the commands API to change
 * reputation without waiting.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Reputation;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class AdjustReputationCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "adjustReputation"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var amount = int.Parse(bits[1]);
            var source = (ReputationSource)Enum.Parse(typeof(ReputationSource), bits[2]);
            // The notification flag is optional and defaults to true. For example,
            // 'adjustReputation 5 Quest' shows the notification, while 'adjustReputation 5 Quest
            // false' does not.
            var showQuestRepNotification = true;
            if(bits.Length > 3) {
                showQuestRepNotification = bool.Parse(bits[3]);
            }

            api.AdjustReputation(amount, source, showQuestRepNotification);
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of args for adjustReputation. Needs: amount, source, [opt]ShowQuestRepNotifIfTooHighRep.");
            }

            if (!int.TryParse(bits[1], out _)) {
                throw new Exception("Unable to parse the first argument as an int. Was: " + bits[1]);
            }

            try {
                // Enum.Parse with these arguments is case-sensitive, so 'quest' fails while
                // 'Quest' passes. The matching call in Execute throws on any value Verify rejects.
                Enum.Parse(typeof(ReputationSource), bits[2]);
            } catch(Exception) {
                throw new Exception("Error parsing reputation source in adjustReputation: " + bits[2] + ", valid options: Quest, Conversation, Gift.");
            }

            if (bits.Length > 3 && !bool.TryParse(bits[3], out _)) {
                throw new Exception("Unable to parse the third argument as an bool. Was: " + bits[3]);
            }
        }
    }
}
