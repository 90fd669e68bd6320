/*
 * Clears the speaker's refuse-night-teleport flag, undoing what setVillagerCantGoHome sets. The
 * command takes no arguments, so Verify is empty.
 */
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class SetVillagerCanGoHomeCommand : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "setVillagerCanGoHome";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            api.Speaker.ClearRefuseNightTeleport();
            yield break;
        }
        
        public void Verify(string[] bits, Dialogue dialogue)
        {
        }
    }
}
