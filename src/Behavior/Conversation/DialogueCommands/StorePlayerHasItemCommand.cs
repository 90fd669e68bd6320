/*
 * Stores in a dialogue variable whether the player's inventory holds any item with a given code.
 * Execute writes the boolean result from HasItemWithCode and yields no timestep. Verify requires
 * two arguments, the second a $-prefixed variable name.
 */
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class StorePlayerHasItemCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "storePlayerHasItem"; } }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var itemCode = bits[1];
            var variable = bits[2];

            // Only the inventory is checked here, not the player's mail.
            api.SetDialogueVariable(variable, new Value(api.PlayerEntity.Inventory.HasItemWithCode(itemCode)),false);

            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new System.Exception("Incorrect number of arguments for storePlayerHasItem. Needs: itemCode, variableName.");
            }

            // The target must be a $ variable so the stored result can be read by the dialogue.
            if (!bits[2].StartsWith("$"))
            {
                throw new System.Exception("The second argument must be a variable (Starts with $). Was: " + bits[2]);
            }
        }
    }
}
