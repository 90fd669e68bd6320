/*
 * Resolves an item from itemType and itemCode and stores it in the item variable named by bits[4],
 * finishing without any timestep. bits[3] is a placeholder that is not read. Verify checks that at
 * least five arguments exist and that the item resolves.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class LoadItemIntoVarCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "loadItemIntoVar"; } }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var item = DialogueCommandsManager.SpawnItem(bits, false);

            // The item is stored without an item-registered check, so an unresolved item is stored
            // as returned.
            api.SetItemVariable(bits[4], item,false);

            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 5)
            {
                throw new Exception("Incorrect number of arguments for loadItemBuyPrice. Needs: itemType, itemCode, [not used]quantity, targetVariable.");
            }

            DialogueCommandsManager.SpawnItem(bits, true);

            float premium;
            if (bits.Length > 5 && !float.TryParse(bits[5], out premium))
            {
                throw new Exception("Unable to parse the fifth argument as a float. Was: " + bits[5]);
            }

        }
    }
}
