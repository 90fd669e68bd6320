/*
 * Writes an item's buy price, optionally scaled by a premium, into a dialogue variable. Execute
 * resolves the item, reads the price for the player through the api facade, and applies a
 * multiplier from bits[5] if given. It then stores the result as a number in the variable named by
 * bits[4]. Verify checks the argument count, resolves the item and checks that the premium parses.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Items.Pricing;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class LoadItemBuyPriceCommand : IDialogueCommandBuilder
    {
        public string Kind { get { return "loadItemBuyPrice"; } }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var item = DialogueCommandsManager.SpawnItem(bits, false);

            // bits[3] sits in the quantity slot and is not read.
            string targetVar = bits[4];

            int val = api.GetFacade().GetItemBuyPrice(api.PlayerEntity.PlayerEntityLogic, item);

            // Example: price 120 with premium "1.5" gives 180f, which
            // PricingManager.ConvertToFourSigLeadingDigits turns back into an int.
            if (bits.Length > 5)
            {
                var premium = bits[5];
                var newVal = val * float.Parse(premium);
                val = PricingManager.ConvertToFourSigLeadingDigits(newVal);
            }
            api.SetDialogueVariable(targetVar, new Yarn.Value(val),false);

            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue)
        {
            if (bits.Length < 5)
            {
                throw new Exception("Incorrect number of arguments for loadItemBuyPrice. Needs: itemType, itemCode, [not used]quantity, targetVariable, [opt]premiumMultiplier.");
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
