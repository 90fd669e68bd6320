/*
 * Implements dontShowQuestRepNotification. It takes no arguments and sets the API's
 * ShowQuestRepNotification flag to false, and Verify accepts any line.
 */
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class DontShowQuestRepNotificationCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "dontShowQuestRepNotification"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            api.ShowQuestRepNotification = false;
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {}
    }
}
