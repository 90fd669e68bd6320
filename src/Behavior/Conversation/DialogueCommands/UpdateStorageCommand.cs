/*
 * Implements updateStorage, which takes no arguments and sets RequestUpdateStorage on the commands
 * API.
 */
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class UpdateStorageCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "updateStorage"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            api.RequestUpdateStorage = true;
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {}
    }
}
