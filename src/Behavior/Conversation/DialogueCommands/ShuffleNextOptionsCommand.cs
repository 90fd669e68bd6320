/*
 * Implements shuffleNextOptions, which takes no arguments and sets ShuffleNextOptions on the
 * commands API.
 */
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class ShuffleNextOptionsCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "shuffleNextOptions"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            api.ShuffleNextOptions = true;
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {}
    }
}
