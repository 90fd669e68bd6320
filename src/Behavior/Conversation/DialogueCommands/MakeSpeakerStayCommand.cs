/*
 * Dialogue command that sets whether the speaker stays still, taking the value from a boolean
 * argument.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

    public class MakeSpeakerStayCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "makeSpeakerStay";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            // bool.Parse throws on text that is not a boolean; Verify rejects such text when the
            // dialogue loads.
            api.Speaker.SetStayingStill(bool.Parse(bits[1]));
            yield break;
        }

        /// <summary>
        /// Needs one argument that bool.TryParse accepts, such as "true" or "False".
        /// </summary>
        public void Verify(string[] bits, Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of arguments for " + Kind + ". Needs: stay");
            }

            bool result;
            if (!bool.TryParse(bits[1], out result)) {
                throw new Exception("Unable to parse the second argument as a bool. Was: " + bits[1]);
            }
        }
    }
}
