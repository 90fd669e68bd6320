/*
 * Clears whatever the speaker has equipped by equipping Item.NullItem. It reads no arguments, so
 * Verify accepts any.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class UnEquipItemCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "unequipItem"; } }
        
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            api.Speaker.EquipItem(Item.NullItem);            
            yield break;
            
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {}
    }
}
