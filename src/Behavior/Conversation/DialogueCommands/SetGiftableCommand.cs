/*
 * Dialogue command that sets whether the speaker can be given gifts, taking the value from a
 * boolean argument.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;
using Dornenor.TileStates.Totems;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

    public class SetGiftableCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "setGiftable";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            // bool.Parse accepts "true" or "false" in any case; Verify has already rejected
            // anything else.
            api.Speaker.SetCanBeGiftedTo(bool.Parse(bits[1]));
            yield break;
        }

        /// <summary>
        /// Verify performs the same count and parse checks that Execute relies on, so a bad value
        /// fails at load time rather than mid-dialogue.
        /// </summary>
        public void Verify(string[] bits, Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for " + Kind + ". Needs: giftable");
            }

            bool result;
            if (!bool.TryParse(bits[1], out result)) {
                throw new Exception("Unable to parse the second argument as a bool. Was: " + bits[1]);
            }
        }
    }
}
