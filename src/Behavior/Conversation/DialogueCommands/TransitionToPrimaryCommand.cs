/*
 * Implements transitionToPrimary. It sets the same TransitionToNewRequested flag as
 * transitionToNew and also sets RequestPrimaryPersonalityDialogue.
 */
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class TransitionToPrimaryCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "transitionToPrimary"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            api.TransitionToNewRequested = true;
            api.RequestPrimaryPersonalityDialogue = true;
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {}
    }
}
