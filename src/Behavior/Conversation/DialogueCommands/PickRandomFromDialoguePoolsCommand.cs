/*
 * Implements pickRandomFromDialoguePools. It sets PickRandomPoolRequested on the commands API and
 * takes no arguments.
 */
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class PickRandomFromDialoguePoolsCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "pickRandomFromDialoguePools"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            api.PickRandomPoolRequested = true;
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {}
    }
}
