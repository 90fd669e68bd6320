/*
 * Implements transitionToNew. It takes no arguments and sets TransitionToNewRequested on the
 * commands API.
 */
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class TransitionToNewCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "transitionToNew"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            api.TransitionToNewRequested = true;
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {}
    }
}
