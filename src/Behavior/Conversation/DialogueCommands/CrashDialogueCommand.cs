/*
 * Fails a dialogue on purpose: Execute has no yield, so it is not an iterator and throws as soon
 * as it is called. Verify only logs a warning, so scripts that use it still pass verification.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class CrashDialogueCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "crashDialogue"; }
        }
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            throw new Exception("Dialogue was purposely crashed by dialogue command.");
        }
        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            Logger.WriteLine("Crash Dialogue Command was used. Please only use this command for testing purposes.");
        }
    }
}
