/*
 * Calls Flush on the talking player's storage when the dialogue runs the command; it takes no
 * arguments and Verify accepts anything.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class FlushStorageCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "flushStorage"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            api.PlayerEntity.PlayerEntityLogic.Storage.Flush();
            yield break;
        }
        public void Verify(string[] bits, Yarn.Dialogue dialogue) {}
    }
}
