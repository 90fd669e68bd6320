using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    /// <summary>
    /// One Yarn command, found by Loader and keyed by Kind (the first token of the command line).
    /// Verify checks the arguments when the dialogue loads; Execute runs the command and yields
    /// the timesteps to wait for.
    /// </summary>
    public interface IDialogueCommandBuilder {
        string Kind { get; }
        IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api);
        void Verify(string[] bits, Yarn.Dialogue dialogue);
    }
}
