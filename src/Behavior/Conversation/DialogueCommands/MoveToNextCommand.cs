/*
 * Implements moveToNext, which takes no arguments and sets MoveImmediatelyToNext on the commands
 * API.
 */
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class MoveToNextCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "moveToNext"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            api.MoveImmediatelyToNext = true;
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {}
    }
}
