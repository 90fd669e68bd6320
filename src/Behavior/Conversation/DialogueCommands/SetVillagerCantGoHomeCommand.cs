/*
 * Sets the speaker's refuse-night-teleport flag; setVillagerCanGoHome clears it again. The command
 * takes no arguments, so Verify is empty.
 */
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class SetVillagerCantGoHomeCommand : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "setVillagerCantGoHome";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            api.Speaker.SetRefuseNightTeleport();
            yield break;
        }
        
        public void Verify(string[] bits, Dialogue dialogue)
        {
        }
    }
}
